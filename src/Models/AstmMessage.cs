/*
 * Holds one received ASTM message: its raw text and frames, source alias and port, parsed
 * segments, classification and validity. VitrosDriver stores RawFrames when it is non-blank and
 * RawMessage otherwise.
 */
using ZalneVo.Core.Enums;

namespace ZalneVo.Core.Models;

public class AstmMessage
{
    public string           RawMessage   { get; set; } = string.Empty;
    public string           RawFrames    { get; set; } = string.Empty;
    public string           AnalyzerAlias{ get; set; } = string.Empty;
    public string           PortName     { get; set; } = string.Empty;
    public List<AstmSegment> Segments    { get; set; } = new();
    /// <summary>
    /// Defaults to the local time at which the object is constructed.
    /// </summary>
    public DateTime          ReceivedAt  { get; set; } = DateTime.Now;
    public AnalyzerMessageType MessageType { get; set; }
    public bool              IsValid     { get; set; }
}
