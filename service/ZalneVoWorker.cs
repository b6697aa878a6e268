/*
 * Reads the ZalneVo, Installation, Heartbeat, Notifications and Interfaces sections and the
 * Middleware and Lis connection strings, using default objects or empty strings for anything
 * missing. Each enabled interface whose license check is neither Invalid nor ExpiredGraceOver gets
 * a health monitor and an InterfaceRunner, which is started and kept in _runners. The result retry
 * service starts only after every runner has started. A loop then wakes once per heartbeat
 * interval, resets daily counters when the date changes, and evaluates each runner in turn. On
 * cancellation the retry service stops first, then every runner.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ZalneVo.Core.Configuration;
using ZalneVo.Core.Health;
using ZalneVo.Core.Interfaces;
using ZalneVo.Core.Notifications;
using ZalneVo.Core.Services;

namespace ZalneVo.Service;

/// <summary>
/// Arranque del servicio: verifica la licencia de cada interfaz habilitada, la inicia, arranca los
/// reintentos de resultados y evalúa la salud de las interfaces cada Heartbeat.IntervalSeconds.
/// </summary>
public class ZalneVoWorker(IConfiguration configuration, ILoggerFactory loggerFactory) : BackgroundService
{
    private readonly ILogger<ZalneVoWorker> _logger = loggerFactory.CreateLogger<ZalneVoWorker>();
    private readonly List<InterfaceRunner> _runners = new();

    public IReadOnlyList<InterfaceRunner> Runners => _runners;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var options = configuration.GetSection("ZalneVo").Get<ZalneVoOptions>() ?? new();
        var installation = configuration.GetSection("Installation").Get<InstallationIdentity>() ?? new();
        var heartbeat = configuration.GetSection("Heartbeat").Get<HeartbeatOptions>() ?? new();
        var notifications = configuration.GetSection("Notifications").Get<NotificationOptions>() ?? new();
        var interfaces = configuration.GetSection("Interfaces").Get<List<InterfaceConfig>>() ?? new();
        var middleware = configuration.GetConnectionString("Middleware") ?? string.Empty;
        var lis = configuration.GetConnectionString("Lis") ?? string.Empty;

        var licenses = new LicenseService(loggerFactory.CreateLogger<LicenseService>());
        var notifier = new BrevoEmailNotifier(loggerFactory.CreateLogger<BrevoEmailNotifier>(), notifications);

        foreach (var config in interfaces.Where(i => i.Enabled))
        {
            // Only these two results skip the interface; every other result lets it start, and the
            // status from GetStatus is handed to its monitor.
            var license = licenses.CheckInterface(installation.InstallationId, config.AnalyzerAlias, config.AnalyzerType);
            if (license is LicenseCheckResult.Invalid or LicenseCheckResult.ExpiredGraceOver)
            {
                _logger.LogError("Interfaz no iniciada por licencia Alias:{alias} Licencia:{licencia}",
                    config.AnalyzerAlias, license);
                continue;
            }

            var monitor = new InterfaceHealthMonitor(config, options.Version,
                loggerFactory.CreateLogger<InterfaceHealthMonitor>(),
                licenses.GetStatus(installation.InstallationId, config.AnalyzerAlias, config.AnalyzerType));
            var runner = new InterfaceRunner(config, options, middleware, lis, monitor, loggerFactory, notifier);
            // Starts are awaited one after another, so a slow start delays the next interface. A
            // runner whose transport did not open is still added, so the heartbeat keeps
            // evaluating it.
            await runner.StartAsync();
            _runners.Add(runner);
        }

        var retry = new ResultRetryService(loggerFactory.CreateLogger<ResultRetryService>(), middleware, lis, options.LisUserId);
        retry.Start();
        _logger.LogInformation("ZalneVo iniciado Version:{version} Interfaces:{count}", options.Version, _runners.Count);

        // After each delay, the stored date is compared with DateTime.Today. The first wake after
        // midnight resets the counters once, before that heartbeat's evaluation.
        var today = DateTime.Today;
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                // Cancelling during the delay throws OperationCanceledException. The empty catch
                // swallows it, and the finally block then shuts everything down.
                await Task.Delay(TimeSpan.FromSeconds(heartbeat.IntervalSeconds), stoppingToken);
                if (DateTime.Today != today)
                {
                    today = DateTime.Today;
                    foreach (var runner in _runners) runner.Monitor.ResetDailyCounters();
                }
                foreach (var runner in _runners)
                    await runner.EvaluateAsync(heartbeat.MaxSilenceSeconds, heartbeat.EnqProbeThresholdSeconds);
            }
        }
        catch (OperationCanceledException) { }
        finally
        {
            retry.Stop();
            foreach (var runner in _runners) await runner.StopAsync();
            _logger.LogInformation("ZalneVo detenido");
        }
    }
}
