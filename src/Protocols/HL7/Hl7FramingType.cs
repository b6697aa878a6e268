namespace ZalneVo.Core.Protocols.HL7;

/// <summary>
/// The two framings differ only in the trailing LF after FS CR.
/// </summary>
public enum Hl7FramingType
{
    /// <summary>Standard MLLP: &lt;VT&gt;...&lt;FS&gt;&lt;CR&gt;</summary>
    Alinity,

    /// <summary>Extended MLLP: &lt;VT&gt;...&lt;FS&gt;&lt;CR&gt;&lt;LF&gt;</summary>
    Cobas5800
}
