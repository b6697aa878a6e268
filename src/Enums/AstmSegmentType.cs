namespace ZalneVo.Core.Enums;

/// <summary>ASTM E1394 segment type enumeration — protocol layer</summary>
public enum AstmSegmentType
{
    /// <summary>
    /// The letter beside each member is the record type character that starts an ASTM E1394 record.
    /// </summary>
    Header,        // H
    Patient,       // P
    Order,         // O
    Result,        // R
    Comment,       // C
    Query,         // Q
    Manufacturer,  // M
    Terminator,    // L
    Unknown
}
