/*
 * Records the health of one analyzer's TCP link, keyed by alias: state, last connect and activity
 * times, reconnect attempts and last error. The alias takes the enum from ZalneVo.Core.Enums.
 */
using TcpConnectionState = ZalneVo.Core.Enums.TcpConnectionState;


namespace ZalneVo.Core.Models;

public class TcpConnectionHealth
{
    public string AnalyzerAlias {
        get; set;
    } = string.Empty;
    public TcpConnectionState State {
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
