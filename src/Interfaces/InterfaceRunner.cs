/*
 * For one configured interface, builds a middleware repository, a LIS repository, an optional
 * Unity QC service and a driver chosen by AnalyzerType. It then opens the transport matching
 * Protocol, but only when a driver of that kind exists. ASTM messages come in through the callback
 * given to AstmSerialLink, and their reply frames go back through it. HL7 messages arrive as
 * Hl7TcpServer events and are answered through the event arguments. Every message is counted on
 * the monitor, and QC messages trigger a Unity flush. RestartRequested drives a stop-then-start
 * cycle, so drivers and repositories outlive restarts while transports are rebuilt.
 */
using Microsoft.Extensions.Logging;
using ZalneVo.Core.Configuration;
using ZalneVo.Core.Enums;
using ZalneVo.Core.Health;
using ZalneVo.Core.LIS;
using ZalneVo.Core.Models;
using ZalneVo.Core.Notifications;
using ZalneVo.Core.Protocols.ASTM.Drivers;
using ZalneVo.Core.Protocols.HL7;
using ZalneVo.Core.Protocols.HL7.Drivers;
using ZalneVo.Core.Repository;
using ZalneVo.Core.Services.Unity;
using ZalneVo.Core.Transport;

namespace ZalneVo.Core.Interfaces;

/// <summary>
/// Une, para una interfaz, su driver, su transporte (serial ASTM o servidor HL7 TCP) y su monitor
/// de salud, y la reinicia cuando el monitor lo pide.
/// </summary>
public class InterfaceRunner
{
    private readonly ILogger<InterfaceRunner> _logger;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ZalneVoOptions _options;
    private readonly IEmailNotifier? _notifier;
    private readonly IAstmDriver? _astmDriver;
    private readonly IHl7Driver? _hl7Driver;
    private readonly UnityQcService? _unityQc;
    private AstmSerialLink? _serialLink;
    private Hl7TcpServer? _tcpServer;

    public InterfaceConfig Config { get; }
    public InterfaceHealthMonitor Monitor { get; }
    public bool IsRunning { get; private set; }

    public InterfaceRunner(
        InterfaceConfig config,
        ZalneVoOptions options,
        string middlewareConnectionString,
        string lisConnectionString,
        InterfaceHealthMonitor monitor,
        ILoggerFactory loggerFactory,
        IEmailNotifier? notifier = null)
    {
        Config = config;
        Monitor = monitor;
        _options = options;
        _notifier = notifier;
        _loggerFactory = loggerFactory;
        _logger = loggerFactory.CreateLogger<InterfaceRunner>();

        var middlewareRepo = new ZalneVoRepository(loggerFactory.CreateLogger<ZalneVoRepository>(), middlewareConnectionString);
        var lisRepo = new LisRepository(loggerFactory.CreateLogger<LisRepository>(), lisConnectionString);
        // A missing or disabled UnityQc section leaves _unityQc null, which RegisterQcAsync treats
        // as nothing to flush. Only the DiasorinXL and Alinity drivers receive it.
        if (config.UnityQc?.Enabled == true)
            _unityQc = new UnityQcService(loggerFactory.CreateLogger<UnityQcService>(), config.UnityQc, config.AnalyzerAlias);

        // Both switches run, but each analyzer type matches at most one of them, so at most one
        // driver is non-null. An unknown type leaves both null, and StartAsync logs the interface
        // as unsupported.
        _astmDriver = config.AnalyzerType switch
        {
            "Architect" => new ArchitectDriver(loggerFactory.CreateLogger<ArchitectDriver>(),
                middlewareRepo, lisRepo, config, options.LisName, options.LisUserId),
            "DiasorinXL" => new DiasorinXLDriver(loggerFactory.CreateLogger<DiasorinXLDriver>(),
                middlewareRepo, lisRepo, config, options.LisName, options.LisUserId, _unityQc),
            "Vitros" => new VitrosDriver(loggerFactory.CreateLogger<VitrosDriver>(),
                middlewareRepo, lisRepo, config, options.LisName, options.LisUserId),
            _ => null
        };
        _hl7Driver = config.AnalyzerType switch
        {
            "Alinity" => new AlinityDriver(loggerFactory.CreateLogger<AlinityDriver>(),
                middlewareRepo, lisRepo, config, options.LisName, options.LisUserId, loggerFactory, _unityQc),
            "Cobas5800" => new Cobas5800Driver(loggerFactory.CreateLogger<Cobas5800Driver>(),
                middlewareRepo, lisRepo, config, options.LisName, options.LisUserId, loggerFactory),
            _ => null
        };

        // The handler does not await the restart and returns at once. RestartAsync catches its own
        // exceptions, so none escape this fire-and-forget call.
        Monitor.RestartRequested += (restarted, reason) => _ = RestartAsync(reason);
    }

    public async Task StartAsync()
    {
        // Protocol and driver must agree. ASTMSERIAL with only an HL7 driver, or HL7TCP with only
        // an ASTM driver, falls to the unsupported branch.
        if (Config.Protocol == "ASTMSERIAL" && _astmDriver != null)
        {
            _serialLink = new AstmSerialLink(Config, HandleAstmAsync, Monitor, _options.VerboseSerialLog, _loggerFactory);
            _serialLink.Open();
            // The monitor gets the port itself. While the monitor's status is Probing,
            // AstmSerialLink stops reading so that replies reach the monitor.
            Monitor.SetSerialPortReference(_serialLink.Port);
        }
        else if (Config.Protocol == "HL7TCP" && _hl7Driver != null)
        {
            // Only Cobas5800 gets its own framing; every other HL7 type, which here is only
            // Alinity, gets Alinity framing.
            var framing = Config.AnalyzerType == "Cobas5800" ? Hl7FramingType.Cobas5800 : Hl7FramingType.Alinity;
            _tcpServer = new Hl7TcpServer(Config, framing, _loggerFactory);
            _tcpServer.MessageReceived += OnHl7MessageReceived;
            await _tcpServer.StartAsync();
        }
        else
        {
            _logger.LogError("Interfaz no soportada Alias:{alias} Tipo:{tipo} Protocolo:{protocolo}",
                Config.AnalyzerAlias, Config.AnalyzerType, Config.Protocol);
        }

        // IsRunning reflects the live transport state, not whether a transport object was created.
        // A serial port that failed to open, or no transport at all, gives false and no start log.
        IsRunning = RefreshTransport();
        if (IsRunning)
            _logger.LogInformation("Interfaz iniciada Alias:{alias} Tipo:{tipo}", Config.AnalyzerAlias, Config.AnalyzerType);
    }

    public async Task StopAsync()
    {
        // StopAsync can run when nothing is open. Clearing the fields makes RefreshTransport
        // report closed until StartAsync builds new transports.
        _serialLink?.Close();
        _serialLink = null;
        if (_tcpServer != null) await _tcpServer.StopAsync();
        _tcpServer = null;
        Monitor.RegisterTransportOpen(false);
        IsRunning = false;
        _logger.LogInformation("Interfaz detenida Alias:{alias}", Config.AnalyzerAlias);
    }

    /// <summary>Pasa al monitor el estado actual del transporte y evalúa la salud de la interfaz.</summary>
    public async Task EvaluateAsync(int maxSilenceSeconds, int enqProbeThresholdSeconds)
    {
        // Refreshing first lets the monitor judge silence against this heartbeat's transport state
        // rather than the state at the last start.
        RefreshTransport();
        await Monitor.EvaluateAsync(maxSilenceSeconds, enqProbeThresholdSeconds);
    }

    private bool RefreshTransport()
    {
        // The transport counts as open when the serial port is open or the TCP server is listening
        // or connected. With no transport, both sides are false.
        var open = _serialLink?.IsOpen == true ||
                   _tcpServer?.ConnectionHealth.State is TcpConnectionState.Listening or TcpConnectionState.Connected;
        Monitor.RegisterTransportOpen(open);
        return open;
    }

    private async Task RestartAsync(string reason)
    {
        _logger.LogWarning("Reiniciando interfaz Alias:{alias} Motivo:{reason}", Config.AnalyzerAlias, reason);
        try
        {
            // The restart is counted before stopping, so it is counted even if stop or start
            // throws. The alert goes out only after a start that did not throw, even if the
            // transport stayed closed.
            Monitor.RegisterRestart();
            await StopAsync();
            await StartAsync();
            if (_notifier != null)
                await _notifier.SendAlertAsync(
                    $"ZalneVo: interfaz {Config.AnalyzerAlias} reiniciada",
                    $"La interfaz {Config.AnalyzerAlias} ({Config.AnalyzerType}) fue reiniciada. Motivo: {reason}");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error reiniciando interfaz Alias:{alias}", Config.AnalyzerAlias);
        }
    }

    /// <summary>Tras un mensaje de QC escribe los registros Unity pendientes.</summary>
    private async Task RegisterQcAsync()
    {
        // QC results are counted even without a Unity service. The Unity file counter rises after
        // each flush that returns without throwing.
        Monitor.RegisterQcResult();
        if (_unityQc == null) return;
        await _unityQc.FlushAsync();
        Monitor.RegisterUnityFileCreated();
    }

    private async Task<List<string>> HandleAstmAsync(AstmMessage message)
    {
        // The message is counted before processing, so a message that fails still counts as
        // received. On failure an empty list is returned, which AstmSerialLink treats as nothing
        // to send.
        Monitor.RegisterMessageReceived();
        try
        {
            var frames = await _astmDriver!.ProcessMessageAsync(message);
            // An exception from the QC flush also lands in the catch. The driver's reply frames
            // are then dropped and an empty list is returned.
            if (message.MessageType == AnalyzerMessageType.QualityControl) await RegisterQcAsync();
            return frames;
        }
        catch (Exception ex)
        {
            Monitor.RegisterError(ex.Message);
            _logger.LogError(ex, "Error procesando mensaje Alias:{alias}", Config.AnalyzerAlias);
            return new List<string>();
        }
    }

    /// <summary>
    /// This is an async void event handler, so no caller can observe an exception from it. That is
    /// why the whole body sits inside a catch-all.
    /// </summary>
    private async void OnHl7MessageReceived(object? sender, Hl7MessageReceivedEventArgs e)
    {
        Monitor.RegisterMessageReceived();
        try
        {
            if (_options.VerboseHl7Log)
                _logger.LogInformation("HL7 IN Alias:{alias} Mensaje:{msg}", Config.AnalyzerAlias, e.Message.RawMessage);
            var reply = await _hl7Driver!.ProcessInboundAsync(e.Message);
            if (_options.VerboseHl7Log)
                _logger.LogInformation("HL7 OUT Alias:{alias} Mensaje:{msg}", Config.AnalyzerAlias, reply);
            // The reply is sent before the QC flush, so a slow or failing Unity write cannot delay
            // the analyzer's acknowledgement.
            await e.RespondAsync(reply);
            if (e.Message.MessageType == AnalyzerMessageType.QualityControl) await RegisterQcAsync();
        }
        catch (Exception ex)
        {
            Monitor.RegisterError(ex.Message);
            _logger.LogError(ex, "Error procesando mensaje HL7 Alias:{alias}", Config.AnalyzerAlias);
        }
    }
}
