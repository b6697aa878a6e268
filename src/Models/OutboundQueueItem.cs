/*
 * Describes one queued outbound order for an analyzer, with its retry count and status. It carries
 * the payload as ASTM frames, a raw frame or HL7 message text.
 */
namespace ZalneVo.Core.Models;

public class OutboundQueueItem
{
    public long    IdQueue        {
        get; set;
    }

    public int     RetryCount     {
        get; set;
    }

    public int     LisTestId      {
        get; set;
    }

    public string  AnalyzerType   { get; set; } = string.Empty;
    public string  AnalyzerAlias  { get; set; } = string.Empty;
    public string  SampleId       { get; set; } = string.Empty;
    public string  TestCode       { get; set; } = string.Empty;
    public string  RawFrame       { get; set; } = string.Empty;
    /// <summary>
    /// A new item starts as PENDING unless the caller sets another status.
    /// </summary>
    public string  QueueStatus    { get; set; } = "PENDING";
    public List<string> Frames    { get; set; } = new();
    public string  Hl7Message     { get; set; } = string.Empty;
}
