/*
 * Holds one ASTM frame split into text, checksum and sequence, next to the raw frame and a
 * validity flag.
 */
namespace ZalneVo.Core.Models;

public class AstmFrame
{
    public string FrameText { get; set; } = string.Empty;

    public string Checksum { get; set; } = string.Empty;

    public string Sequence { get; set; } = string.Empty;

    public bool IsValid { get; set; }

    public string RawFrame { get; set; } = string.Empty;
}
