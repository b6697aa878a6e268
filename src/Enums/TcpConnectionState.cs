/*
 * Names four states a TCP endpoint can report, including listening.
 */
namespace ZalneVo.Core.Enums;

public enum TcpConnectionState
{
    Disconnected,
    Listening,
    Connected,
    Error
}
