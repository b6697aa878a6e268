namespace ZalneVo.Core.Enums;

/// <summary>Analyzer message type enumeration — protocol layer</summary>
public enum AnalyzerMessageType
{
    /// <summary>
    /// Unknown is the fallback for messages that match none of the other types.
    /// </summary>
    PatientResult,
    QualityControl,
    Query,
    Acknowledgement,
    Unknown
}
