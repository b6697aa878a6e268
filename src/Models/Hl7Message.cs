/*
 * Models an HL7 message as raw text plus segments that each keep their type, fields and original
 * line. The lookup helpers select segments by an exact type string.
 */
using ZalneVo.Core.Enums;

namespace ZalneVo.Core.Models;

public class Hl7Segment
{
    public string            SegmentType { get; set; } = string.Empty;
    public List<string>      Fields      { get; set; } = new();
    public string            RawLine     { get; set; } = string.Empty;
}

public class Hl7Message
{
    public string             RawMessage    { get; set; } = string.Empty;
    public string             AnalyzerAlias { get; set; } = string.Empty;
    public List<Hl7Segment>   Segments      { get; set; } = new();
    public DateTime           ReceivedAt    { get; set; } = DateTime.Now;
    public AnalyzerMessageType MessageType  { get; set; }
    public bool               IsValid       { get; set; }

    /// <summary>
    /// Returns the first segment whose type matches by case-sensitive ordinal equality, or null
    /// when no segment matches.
    /// </summary>
    public Hl7Segment? GetSegment(string segmentType)
        => Segments.FirstOrDefault(s => s.SegmentType == segmentType);

    /// <summary>
    /// Returns every matching segment in message order as a new list, which is empty when none
    /// match.
    /// </summary>
    public List<Hl7Segment> GetSegments(string segmentType)
        => Segments.Where(s => s.SegmentType == segmentType).ToList();
}
