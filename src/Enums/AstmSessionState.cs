/*
 * Names eight ASTM session states, including frame waiting, completion and error.
 */
namespace ZalneVo.Core.Enums;

public enum AstmSessionState
{
    Idle,
    WaitingFrame,
    ReceivingFrames,
    EnqSent,
    WaitingFrameAck,
    EotSent,
    Completed,
    Error
}
