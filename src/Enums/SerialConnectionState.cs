/*
 * Names five states a serial connection can report, including reconnecting.
 */
namespace ZalneVo.Core.Enums;

public enum SerialConnectionState
{
    Disconnected,
    Connecting,
    Connected,
    Reconnecting,
    Error
}
