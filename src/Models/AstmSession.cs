/*
 * Tracks one ASTM exchange: its state, timestamps, last sequence number, retransmission count,
 * completion and direction. Inbound data builds up in Frames, RawMessage and RawFramesAccumulator.
 * OutboundFrames, CurrentOutboundFrame and WaitingOutboundAck hold the progress of an outbound
 * send.
 */
using ZalneVo.Core.Enums;

namespace ZalneVo.Core.Models;

public class AstmSession
{
    public AstmSessionState State {
        get; set;
    }

    public DateTime StartedAt {
        get; set;
    }

    public DateTime LastActivityAt {
        get; set;
    }

    /// <summary>
    /// Like the other DateTime members, this holds DateTime.MinValue until it is assigned, because
    /// it has no initializer.
    /// </summary>
    public DateTime FinishedAt {
        get; set;
    }

    public int LastSequenceNumber {
        get; set;
    }

    public int RetransmissionCount {
        get; set;
    }

    public bool IsCompleted {
        get; set;
    }

    public bool IsOutbound {
        get; set;
    }


    public List<AstmFrame> Frames { get; set; } = new();

    public string RawMessage { get; set; } = string.Empty;

    public string AnalyzerAlias { get; set; } = string.Empty;

    public string RawFramesAccumulator { get; set; } = string.Empty;

    public List<string> OutboundFrames { get; set; } = new();

    public int CurrentOutboundFrame { get; set; }

    public bool WaitingOutboundAck { get; set; }
}
