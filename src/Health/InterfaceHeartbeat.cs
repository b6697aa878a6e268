/*
 * Holds one interface's health snapshot, with its status, transport state, daily and running
 * counters, descriptive text and license state, all settable, plus an idle time that is computed
 * on each read.
 */
using System;

namespace ZalneVo.Core.Health;

public class InterfaceHeartbeat
{
    public InterfaceHealthStatus Status { get; set; }
    public DateTime LastActivity { get; set; }
    /// <summary>
    /// Recomputed on every read against local DateTime.Now and truncated toward zero, so 90.9
    /// seconds of idle reads as 90; a LastActivity in the future reads as negative.
    /// </summary>
    public int SecondsSinceLastActivity => (int)(DateTime.Now - LastActivity).TotalSeconds;
    public bool TransportOpen { get; set; }
    public int MessagesReceivedToday { get; set; }
    public int ResultsSentToday { get; set; }
    public int ErrorsToday { get; set; }
    public int RestartsToday { get; set; }

    public int TotalMessagesReceived { get; set; }
    public int TotalResultsSent { get; set; }
    public int UnityFilesCreatedToday { get; set; }
    public int QcResultsReceivedToday { get; set; }

    /// <summary>
    /// Text fields start empty rather than null until a caller sets them.
    /// </summary>
    public string Alias { get; set; } = string.Empty;
    public string AnalyzerType { get; set; } = string.Empty;
    public string Protocol { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public string StatusDescription { get; set; } = string.Empty;
    public string Port { get; set; } = string.Empty;
    public string LicenseStatus { get; set; } = string.Empty;
    public bool LicenseValid { get; set; }
    public bool LicenseInGrace { get; set; }
    public int LicenseDaysRemaining { get; set; }
    public int LicenseGraceDays { get; set; }
    public DateTime LicenseExpiresAt { get; set; }
}
