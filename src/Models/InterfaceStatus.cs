/*
 * Gives a snapshot of one analyzer interface: its identity and protocol, whether it is running,
 * its last activity, counts of messages received, results sent and errors, and the last error
 * text.
 */
namespace ZalneVo.Core.Models;

public class InterfaceStatus
{
    public string  AnalyzerAlias  { get; set; } = string.Empty;
    public string  AnalyzerType   { get; set; } = string.Empty;
    public string  Protocol       { get; set; } = string.Empty;
    public bool    IsRunning      {
        get; set;
    }

    public DateTime LastActivity  {
        get; set;
    }

    public int     MessagesReceived {
        get; set;
    }

    public int     ResultsSent    {
        get; set;
    }

    public int     Errors         {
        get; set;
    }

    public string  LastError      { get; set; } = string.Empty;}
