/*
 * Joins the texts of a session's frames with CR and splits them into records, dropping empty ones.
 * Each record is classified by its first character and keeps its '|'-separated fields. A message
 * is valid when at least one record remains.
 */
using ZalneVo.Core.Enums;
using ZalneVo.Core.Models;

namespace ZalneVo.Core.Protocols.ASTM.Services;

/// <summary>
/// Arma el AstmMessage con los registros E1394 de los frames recibidos.
/// Fields[0] es la letra del registro: O|1|MUESTRA → Fields[2] = "MUESTRA".
/// </summary>
public class AstmRecordParser
{
    public AstmMessage Parse(IEnumerable<AstmFrame> frames, string portName)
    {
        var frameList = frames.ToList();
        // Example: a frame text "O|1|S1" followed by a frame text "L|1" CR joins to "O|1|S1" CR
        // "L|1" CR, giving two records. The trailing empty piece is dropped.
        var records = string.Join("\r", frameList.Select(f => f.FrameText))
            .Split('\r', StringSplitOptions.RemoveEmptyEntries);

        return new AstmMessage
        {
            RawFrames = string.Concat(frameList.Select(f => f.RawFrame)),
            RawMessage = string.Join("\r", records),
            PortName = portName,
            Segments = records.Select(ParseRecord).ToList(),
            IsValid = records.Length > 0
        };
    }

    public static AstmSegment ParseRecord(string record) => new()
    {
        SegmentType = record.Length == 0 ? AstmSegmentType.Unknown : record[0] switch
        {
            'H' => AstmSegmentType.Header,
            'P' => AstmSegmentType.Patient,
            'O' => AstmSegmentType.Order,
            'R' => AstmSegmentType.Result,
            'C' => AstmSegmentType.Comment,
            'Q' => AstmSegmentType.Query,
            'M' => AstmSegmentType.Manufacturer,
            'L' => AstmSegmentType.Terminator,
            _ => AstmSegmentType.Unknown
        },
        Fields = record.Split('|').ToList(),
        RawLine = record
    };
}
