namespace ZalneVo.Core.Protocols.HL7;

public static class Hl7FramingChars
{
    /// <summary>
    /// Start and end markers wrap each HL7 message on the wire.
    /// </summary>
    public const char VT = '\x0B';  // Vertical Tab — start of data block (MLLP)
    public const char FS = '\x1C';  // File Separator — end of data block (MLLP)
    public const char CR = '\r';    // Carriage Return
    public const char LF = '\n';    // Line Feed
}
