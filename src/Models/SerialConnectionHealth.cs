/*
 * Records the health of one serial port: connection state, last connect and activity times,
 * reconnect attempts and last error. The using alias takes the state enum explicitly from
 * ZalneVo.Core.Enums.
 */
using SerialConnectionState = ZalneVo.Core.Enums.SerialConnectionState;


namespace ZalneVo.Core.Models;

public class SerialConnectionHealth
{
    public string PortName {
        get; set;
    } = string.Empty;
    public SerialConnectionState State {
        get; set;
    }

    public DateTime LastConnectedAt {
        get; set;
    }

    public DateTime LastActivityAt {
        get; set;
    }


    public int ReconnectAttempts {
        get; set;
    }

    public string LastError {
        get; set;
    } = string.Empty;}
