using Microsoft.Extensions.Logging;
using ZalneVo.Core.Configuration;
using ZalneVo.Core.Enums;
using ZalneVo.Core.Health;
using ZalneVo.Core.LIS;
using ZalneVo.Core.Models;
using ZalneVo.Core.Protocols.ASTM.Drivers;
using ZalneVo.Core.Repository;
using ZalneVo.Core.Transport;

namespace ZalneVo.Core.Interfaces;

/// <summary>
/// Une, para una interfaz, su driver, su transporte y su monitor de salud.
/// </summary>
public class InterfaceRunner
{
    private readonly ILogger<InterfaceRunner> _logger;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ZalneVoOptions _options;
    private readonly IAstmDriver? _astmDriver;
    private AstmSerialLink? _serialLink;

    public InterfaceConfig Config { get; }
    public InterfaceHealthMonitor Monitor { get; }
    public bool IsRunning { get; private set; }

    public InterfaceRunner(
        InterfaceConfig config,
        ZalneVoOptions options,
        string middlewareConnectionString,
        string lisConnectionString,
        InterfaceHealthMonitor monitor,
        ILoggerFactory loggerFactory)
    {
        Config = config;
        Monitor = monitor;
        _options = options;
        _loggerFactory = loggerFactory;
        _logger = loggerFactory.CreateLogger<InterfaceRunner>();

        var middlewareRepo = new ZalneVoRepository(loggerFactory.CreateLogger<ZalneVoRepository>(), middlewareConnectionString);
        var lisRepo = new LisRepository(loggerFactory.CreateLogger<LisRepository>(), lisConnectionString);

        _astmDriver = config.AnalyzerType switch
        {
            "Architect" => new ArchitectDriver(loggerFactory.CreateLogger<ArchitectDriver>(),
                middlewareRepo, lisRepo, config, options.LisName, options.LisUserId),
            "DiasorinXL" => new DiasorinXLDriver(loggerFactory.CreateLogger<DiasorinXLDriver>(),
                middlewareRepo, lisRepo, config, options.LisName, options.LisUserId),
            "Vitros" => new VitrosDriver(loggerFactory.CreateLogger<VitrosDriver>(),
                middlewareRepo, lisRepo, config, options.LisName, options.LisUserId),
            _ => null
        };
    }

    public Task StartAsync()
    {
        if (Config.Protocol == "ASTMSERIAL" && _astmDriver != null)
        {
            _serialLink = new AstmSerialLink(Config, HandleAstmAsync, Monitor, _options.VerboseSerialLog, _loggerFactory);
            _serialLink.Open();
            Monitor.SetSerialPortReference(_serialLink.Port);
            Monitor.RegisterTransportOpen(_serialLink.IsOpen);
            IsRunning = _serialLink.IsOpen;
        }
        else
        {
            _logger.LogError("Interfaz no soportada Alias:{alias} Tipo:{tipo} Protocolo:{protocolo}",
                Config.AnalyzerAlias, Config.AnalyzerType, Config.Protocol);
        }

        if (IsRunning)
            _logger.LogInformation("Interfaz iniciada Alias:{alias} Tipo:{tipo}", Config.AnalyzerAlias, Config.AnalyzerType);
        return Task.CompletedTask;
    }

    public Task StopAsync()
    {
        _serialLink?.Close();
        _serialLink = null;
        Monitor.RegisterTransportOpen(false);
        IsRunning = false;
        _logger.LogInformation("Interfaz detenida Alias:{alias}", Config.AnalyzerAlias);
        return Task.CompletedTask;
    }

    private async Task<List<string>> HandleAstmAsync(AstmMessage message)
    {
        Monitor.RegisterMessageReceived();
        try
        {
            var frames = await _astmDriver!.ProcessMessageAsync(message);
            if (message.MessageType == AnalyzerMessageType.QualityControl) Monitor.RegisterQcResult();
            return frames;
        }
        catch (Exception ex)
        {
            Monitor.RegisterError(ex.Message);
            _logger.LogError(ex, "Error procesando mensaje Alias:{alias}", Config.AnalyzerAlias);
            return new List<string>();
        }
    }
}
