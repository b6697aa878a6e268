/*
 * Plain settings classes with no logic of their own. They cover the general middleware settings,
 * one InterfaceConfig per analyzer link (with its serial, TCP and Unity QC output sections), cloud
 * reporting, email notification, heartbeat timing, and the configuration web UI with its user
 * list. Every property has a default, so a key missing from the configuration keeps the value set
 * here. InterfaceHealthMonitor reads InterfaceConfig directly, choosing its checks from Protocol
 * and building its port text from Serial and Tcp.
 */
namespace ZalneVo.Core.Configuration;

public class ZalneVoOptions
{
    public string Version { get; set; } = string.Empty;
    public string LisName { get; set; } = "LIS";
    public string MiddlewareName { get; set; } = "ZalneVo";
    public int LisUserId { get; set; } = 1;
    public bool DevMode { get; set; } = false;
    public bool VerboseSerialLog { get; set; } = false;
    public bool VerboseHl7Log { get; set; } = false;
}

public class InterfaceConfig
{
    public bool Enabled { get; set; } = false;
    public string AnalyzerAlias { get; set; } = string.Empty;
    public string AnalyzerType { get; set; } = string.Empty;
    /// <summary>
    /// InterfaceHealthMonitor compares this exactly and case-sensitively with ASTMSERIAL and
    /// HL7TCP. Any other value makes EvaluateAsync leave the status as it was, and GetSnapshot
    /// reports it as a TCP port.
    /// </summary>
    public string Protocol { get; set; } = string.Empty;
    public string AnalyzerNameInFrame { get; set; } = string.Empty;
    public string WorkOrderMode { get; set; } = "PENDING_ONLY";
    public int AstmSessionTimeoutSeconds { get; set; } = 30;
    public bool UsePatientData { get; set; } = false;
    public bool AutoProgramIfNoSample { get; set; } = false;
    /// <summary>
    /// Declared non-null but starts as null. The health monitor reads it through Serial?., so a
    /// missing section gives an empty port name there rather than an exception.
    /// </summary>
    public SerialConfig Serial { get; set; } = null!;
    /// <summary>
    /// GetSnapshot shows this as OutboundHost:InboundPort. For example, host "lab" and port 5000
    /// give "lab:5000", while a missing Tcp section gives just ":".
    /// </summary>
    public TcpConfig? Tcp { get; set; }
    public UnityQcInterfaceConfig? UnityQc { get; set; }
}

public class SerialConfig
{
    public string PortName { get; set; } = string.Empty;
    public int BaudRate { get; set; } = 9600;
    public int DataBits { get; set; } = 8;
    public string Parity { get; set; } = "None";
    public string StopBits { get; set; } = "One";
}

public class TcpConfig
{
    public int InboundPort { get; set; } = 0;
    public string OutboundHost { get; set; } = string.Empty;
    public int OutboundPort { get; set; } = 0;
}

public class UnityQcInterfaceConfig
{
    public bool Enabled { get; set; } = false;
    public string OutputPath { get; set; } = "unity_qc";
    public string FileNamePattern { get; set; } = "{alias}_{date:yyyyMMdd}.txt";
    public string FieldOrder { get; set; } = "Fecha,Equipo,Lote,Muestra,CodigoTest,NombreTest,ResCuantitativo,RatioSCO";
    public string FieldSeparator { get; set; } = "|";
    public bool AppendToExisting { get; set; } = true;
}

public class CloudReportingOptions
{
    public bool Enabled { get; set; } = true;
    public string HeartbeatUrl { get; set; } = "https://cloud-apis.example/monitor-cloud/api/heartbeat";
    public string PingUrl { get; set; } = "https://cloud-apis.example/monitor-cloud/api/ping";
    public string ApiKey { get; set; } = string.Empty;
}

public class NotificationOptions
{
    public bool Enabled { get; set; } = false;
    public string ApiUrl { get; set; } = "https://api.brevo.com/v3/smtp/email";
    public string ApiKey { get; set; } = string.Empty;
    public string FromAddress { get; set; } = string.Empty;
    public string FromName { get; set; } = string.Empty;
    public string AdminEmail { get; set; } = string.Empty;
    public string AdminName { get; set; } = string.Empty;
}

public class HeartbeatOptions
{
    public int IntervalSeconds { get; set; } = 60;
    public int MaxSilenceSeconds { get; set; } = 300;
    public int EnqProbeThresholdSeconds { get; set; } = 1800;
}

public class ConfigUiOptions
{
    public int Port { get; set; } = 8098;
    public int SessionTimeoutMinutes { get; set; } = 480;
    /// <summary>
    /// No built-in accounts: the users come only from the configuration's Users section.
    /// </summary>
    public List<ConfigUiUser> Users { get; set; } = new();
}

public class ConfigUiUser
{
    public string Username { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string Role { get; set; } = "admin";
}
