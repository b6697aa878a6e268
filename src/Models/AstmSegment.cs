/*
 * Holds one parsed ASTM record: its type, its field list and the original line.
 */
using ZalneVo.Core.Enums;

namespace ZalneVo.Core.Models;

public class AstmSegment
{
    public AstmSegmentType SegmentType { get; set; }
    public List<string>    Fields      { get; set; } = new();
    public string          RawLine     { get; set; } = string.Empty;
}
