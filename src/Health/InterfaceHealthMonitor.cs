/*
 * Tracks the health of one analyzer interface. Callers report events through the Register methods,
 * which update counters, the last-activity time and the status. A periodic caller runs
 * EvaluateAsync, which picks serial or TCP checks from Protocol. The serial path can send an ENQ
 * on the port handed over by SetSerialPortReference and wait for an ACK. When the transport is
 * closed or the probe fails, the monitor raises RestartRequested and leaves recovery to the
 * subscriber. GetSnapshot copies everything, plus license state, into an InterfaceHeartbeat, and
 * the daily counters grow until ResetDailyCounters is called.
 */
using Microsoft.Extensions.Logging;
using System.IO.Ports;
using ZalneVo.Core.Configuration;

namespace ZalneVo.Core.Health;

public class InterfaceHealthMonitor
{
    private readonly ILogger<InterfaceHealthMonitor> _logger;
    private readonly InterfaceConfig _config;
    private readonly string _middlewareVersion;
    private InterfaceHealthStatus _status;
    /// <summary>
    /// Starts at construction time, so silence is measured from creation until the first message,
    /// QC result or successful probe.
    /// </summary>
    private DateTime _lastActivity = DateTime.Now;
    private int _messagesReceivedToday;
    private int _resultsSentToday;
    private int _errorsToday;
    private int _restartsToday;
    private int _qcResultsReceivedToday;
    private int _unityFilesCreatedToday;
    private int _totalMessagesReceived;
    private int _totalResultsSent;
    /// <summary>
    /// Only RegisterTransportOpen sets this. Because it starts false, an enabled interface counts
    /// as closed at the first evaluation unless the transport was registered open before.
    /// </summary>
    private bool _transportOpen;
    private SerialPort? _serialPortRef;
    /// <summary>
    /// Keeps a second probe from starting while one is still waiting for its ACK.
    /// </summary>
    private bool _probeInProgress;
    private readonly InterfaceLicenseStatus? _licenseStatus;

    public InterfaceConfig Config => _config;
    public InterfaceHealthStatus Status => _status;
    public DateTime LastActivity => _lastActivity;

    public event Action<InterfaceConfig, string>? RestartRequested;

    public InterfaceHealthMonitor(
        InterfaceConfig config,
        string middlewareVersion,
        ILogger<InterfaceHealthMonitor> logger,
        InterfaceLicenseStatus? licenseStatus = null)
    {
        _config = config;
        _middlewareVersion = middlewareVersion;
        _logger = logger;
        _licenseStatus = licenseStatus;
    }

    /// <summary>
    /// Active lasts until an evaluation overwrites it. On TCP, any evaluation within the threshold
    /// sets Online; on serial it stays until silence reaches the threshold.
    /// </summary>
    public void RegisterMessageReceived()
    {
        _lastActivity = DateTime.Now;
        _messagesReceivedToday++;
        _totalMessagesReceived++;
        _status = InterfaceHealthStatus.Active;
    }

    /// <summary>
    /// Sending results does not count as activity, so silence depends only on received messages, QC
    /// results and successful probes.
    /// </summary>
    public void RegisterResultSent()
    {
        _resultsSentToday++;
        _totalResultsSent++;
    }

    public void RegisterError(string description)
    {
        _errorsToday++;
        _logger.LogWarning("Error registrado Alias:{alias}: {desc}", _config.AnalyzerAlias, description);
    }

    /// <summary>
    /// Setting Error stops the closed-transport checks from raising RestartRequested again, since
    /// they only fire when the status is not already Error. RegisterTransportOpen(true) later moves
    /// it to Online.
    /// </summary>
    public void RegisterRestart()
    {
        _restartsToday++;
        _status = InterfaceHealthStatus.Error;
    }

    public void RegisterQcResult()
    {
        _qcResultsReceivedToday++;
        _lastActivity = DateTime.Now;
    }

    public void RegisterUnityFileCreated() => _unityFilesCreatedToday++;

    /// <summary>
    /// Only Error is cleared on reopen. Unreachable or Probing stay until the next evaluation
    /// changes them.
    /// </summary>
    public void RegisterTransportOpen(bool isOpen)
    {
        _transportOpen = isOpen;
        if (isOpen && _status == InterfaceHealthStatus.Error)
            _status = InterfaceHealthStatus.Online;
    }

    public void SetSerialPortReference(SerialPort port) => _serialPortRef = port;

    /// <summary>
    /// The Total counters are left untouched, so they keep counting for the life of the object.
    /// </summary>
    public void ResetDailyCounters()
    {
        _messagesReceivedToday = 0;
        _resultsSentToday = 0;
        _errorsToday = 0;
        _restartsToday = 0;
        _qcResultsReceivedToday = 0;
        _unityFilesCreatedToday = 0;
    }

    /// <summary>
    /// Disabled takes precedence over every other state. The silence is truncated to whole seconds,
    /// so 299.9 s counts as 299.
    /// </summary>
    public async Task EvaluateAsync(int silenceThresholdSeconds, int enqProbeThresholdSeconds)
    {
        if (!_config.Enabled)
        {
            _status = InterfaceHealthStatus.Disabled;
            return;
        }

        var silentSecs = (int)(DateTime.Now - _lastActivity).TotalSeconds;

        if (_config.Protocol == "ASTMSERIAL")
            await EvaluateSerialAsync(silentSecs, silenceThresholdSeconds, enqProbeThresholdSeconds);
        else if (_config.Protocol == "HL7TCP")
            EvaluateTcp(silentSecs, silenceThresholdSeconds);
    }

    /// <summary>
    /// Worked example with thresholds 300 and 1800. At 100 s of silence, Probing turns Online and
    /// other states stay as they are; at 600 s the state becomes Online unless a probe is running;
    /// at 2000 s a probe starts. A closed port wins over all of these and requests a restart only
    /// on the change into Error.
    /// </summary>
    private async Task EvaluateSerialAsync(int secondsSilent, int silenceThreshold, int enqProbeThreshold)
    {
        if (!_transportOpen)
        {
            if (_status != InterfaceHealthStatus.Error)
            {
                _status = InterfaceHealthStatus.Error;
                _logger.LogError("Puerto serial cerrado Alias:{alias} Puerto:{port}",
                    _config.AnalyzerAlias, _config.Serial?.PortName);
                RestartRequested?.Invoke(_config, "Puerto serial cerrado");
            }
            return;
        }

        if (secondsSilent < silenceThreshold)
        {
            if (_status == InterfaceHealthStatus.Probing)
                _status = InterfaceHealthStatus.Online;
            return;
        }

        // When a probe is already running this falls to the else branch, which keeps Probing. If
        // DoEnqProbeAsync returns early because the port is missing or closed, nothing changes,
        // and the next evaluation tries again.
        if (secondsSilent >= enqProbeThreshold && !_probeInProgress)
            await DoEnqProbeAsync();
        else if (_status != InterfaceHealthStatus.Probing)
            _status = InterfaceHealthStatus.Online;
    }

    /// <summary>
    /// This uses &gt; where the serial path uses &lt;, so silence exactly at the threshold still
    /// counts as Online. Silence alone never requests a restart here; Unreachable is logged once,
    /// on entry.
    /// </summary>
    private void EvaluateTcp(int secondsSilent, int silenceThreshold)
    {
        if (!_transportOpen)
        {
            if (_status != InterfaceHealthStatus.Error)
            {
                _status = InterfaceHealthStatus.Error;
                _logger.LogError("Servidor TCP no escuchando Alias:{alias}", _config.AnalyzerAlias);
                RestartRequested?.Invoke(_config, "Servidor TCP no escuchando");
            }
            return;
        }

        if (secondsSilent > silenceThreshold)
        {
            if (_status != InterfaceHealthStatus.Unreachable)
            {
                _status = InterfaceHealthStatus.Unreachable;
                _logger.LogWarning("Sin actividad TCP Alias:{alias} Segundos:{s}",
                    _config.AnalyzerAlias, secondsSilent);
            }
        }
        else
        {
            _status = InterfaceHealthStatus.Online;
        }
    }

    private async Task DoEnqProbeAsync()
    {
        // Without an open port the status stays unchanged, and _probeInProgress is never set.
        if (_serialPortRef == null || !_serialPortRef.IsOpen) return;

        _probeInProgress = true;
        _status = InterfaceHealthStatus.Probing;

        _logger.LogInformation("ENQ probe iniciado Alias:{alias}", _config.AnalyzerAlias);

        try
        {
            // TrySetResult is used because the data handler can fire many times and only the first
            // ACK matters.
            var ackTcs = new TaskCompletionSource<bool>();

            // ReadExisting takes every byte pending at that moment, so data arriving during the
            // probe is consumed here. Read exceptions are swallowed, which leaves the outcome to
            // the timeout.
            void OnProbeData(object sender, SerialDataReceivedEventArgs e)
            {
                try
                {
                    var data = _serialPortRef!.ReadExisting();
                    if (data.Contains(ASTMConstants.ACK)) ackTcs.TrySetResult(true);
                }
                catch { }
            }

            // The handler is attached before the ENQ is written, so a fast ACK cannot arrive
            // unheard.
            _serialPortRef.DataReceived += OnProbeData;
            bool completed;
            try
            {
                _serialPortRef.Write(new[] { ASTMConstants.ENQ }, 0, 1);

                // The analyzer gets 3000 ms to answer. Whichever task finishes first decides, so a
                // late ACK is ignored.
                var timeout = Task.Delay(3000);
                completed = await Task.WhenAny(ackTcs.Task, timeout) == ackTcs.Task;
            }
            finally
            {
                // The handler is removed on every outcome, an exception included, so later data
                // goes back to the normal reader.
                _serialPortRef.DataReceived -= OnProbeData;
            }

            if (completed)
            {
                // In the ASTM low-level protocol, an ENQ answered by ACK opens a transfer; sending
                // EOT ends it without data and returns the link to neutral.
                _serialPortRef.Write(new[] { ASTMConstants.EOT }, 0, 1);
                _status = InterfaceHealthStatus.Online;
                // Resetting the activity time puts silence back under the probe threshold, so the
                // next evaluation does not probe again at once.
                _lastActivity = DateTime.Now;
                _logger.LogInformation("ENQ probe exitoso Alias:{alias}", _config.AnalyzerAlias);
            }
            else
            {
                _status = InterfaceHealthStatus.Unreachable;
                _logger.LogWarning("ENQ probe sin respuesta Alias:{alias} - solicitando reinicio",
                    _config.AnalyzerAlias);
                RestartRequested?.Invoke(_config, "Analizador no responde al ENQ probe");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error en ENQ probe Alias:{alias}", _config.AnalyzerAlias);
            // An exception in the probe is treated like a closed port: Error plus a restart
            // request carrying the exception message.
            _status = InterfaceHealthStatus.Error;
            RestartRequested?.Invoke(_config, "Error en ENQ probe: " + ex.Message);
        }
        finally
        {
            _probeInProgress = false;
        }
    }

    public InterfaceHeartbeat GetSnapshot()
    {
        // For serial this gives the port name, such as "COM3". For anything else it gives host and
        // inbound port joined by a colon.
        var port = _config.Protocol == "ASTMSERIAL"
            ? _config.Serial?.PortName ?? string.Empty
            : $"{_config.Tcp?.OutboundHost}:{_config.Tcp?.InboundPort}";

        return new InterfaceHeartbeat
        {
            Alias = _config.AnalyzerAlias,
            AnalyzerType = _config.AnalyzerType,
            Protocol = _config.Protocol,
            Version = _middlewareVersion,
            Status = _status,
            StatusDescription = GetStatusDescription(),
            LastActivity = _lastActivity,
            Port = port,
            TransportOpen = _transportOpen,
            MessagesReceivedToday = _messagesReceivedToday,
            ResultsSentToday = _resultsSentToday,
            ErrorsToday = _errorsToday,
            RestartsToday = _restartsToday,
            TotalMessagesReceived = _totalMessagesReceived,
            TotalResultsSent = _totalResultsSent,
            UnityFilesCreatedToday = _unityFilesCreatedToday,
            QcResultsReceivedToday = _qcResultsReceivedToday,
            LicenseValid = _licenseStatus?.IsValid ?? false,
            LicenseInGrace = _licenseStatus?.IsInGrace ?? false,
            LicenseDaysRemaining = _licenseStatus?.DaysRemaining ?? 0,
            LicenseGraceDays = _licenseStatus?.GraceDaysRemaining ?? 0,
            LicenseExpiresAt = _licenseStatus?.ExpiresAt ?? DateTime.MinValue,
            LicenseStatus = _licenseStatus?.StatusDescription ?? "Sin licencia",
        };
    }

    /// <summary>
    /// The fallback covers any enum value not listed, such as one the status field holds before it
    /// is first assigned.
    /// </summary>
    private string GetStatusDescription() => _status switch
    {
        InterfaceHealthStatus.Active => "Activo - recibiendo mensajes",
        InterfaceHealthStatus.Online => "En línea - puerto abierto",
        InterfaceHealthStatus.Probing => "Verificando conectividad (ENQ)...",
        InterfaceHealthStatus.Unreachable => "Sin respuesta del analizador",
        InterfaceHealthStatus.Error => "Error - reiniciando...",
        InterfaceHealthStatus.Disabled => "Deshabilitado",
        _ => "Desconocido"
    };
}
