/*
 * Checks e-mail alerting two ways: a whole runner whose inbound port is already held by another
 * listener, and the notifier on its own against a local e-mail API server. The runner test expects
 * two health evaluations to produce exactly one message. The notifier test expects a disabled
 * notifier to post nothing, and a rejected key to be logged rather than thrown.
 */
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;
using ZalneVo.Core.Configuration;
using ZalneVo.Core.Health;
using ZalneVo.Core.Interfaces;
using ZalneVo.Core.Notifications;
using ZalneVo.Stubs.EmailApi;

namespace ZalneVo.Core.Tests;

/// <summary>E-mail alerts through the notifier and the e-mail API stand-in.</summary>
public class AlertTests
{
    private readonly TestLog _log = new();

    /// <summary>
    /// By default the notifier is enabled and uses key "k1"; each test overrides only the flag or
    /// the key it exercises.
    /// </summary>
    private NotificationOptions Options(string url, bool enabled = true, string key = "k1") => new()
    {
        Enabled = enabled, ApiUrl = url, ApiKey = key,
        FromAddress = "zalnevo@localhost", FromName = "ZalneVo", AdminEmail = "admin@localhost", AdminName = "Admin"
    };

    [Fact]
    public async Task RestartRequest_SendsOneAlertNamingAliasAndReason()
    {
        using var api = new EmailApiServer(FreePort.Next());
        var config = new InterfaceConfig
        {
            Enabled = true, AnalyzerAlias = "ALINITY9", AnalyzerType = "Alinity", Protocol = "HL7TCP",
            Tcp = new TcpConfig { InboundPort = FreePort.Next(), OutboundHost = "127.0.0.1", OutboundPort = 1 }
        };
        var notifier = new BrevoEmailNotifier(_log.CreateLogger<BrevoEmailNotifier>(), Options(api.Url));
        var monitor = new InterfaceHealthMonitor(config, "1.0", _log.CreateLogger<InterfaceHealthMonitor>());
        var runner = new InterfaceRunner(config, new ZalneVoOptions(), TestConfig.ClosedDatabase, TestConfig.ClosedDatabase, monitor, _log, notifier);
        // Binding the inbound port before the runner starts keeps its TCP server from listening,
        // which is the condition the health check reports.
        var blocker = new TcpListener(IPAddress.Any, config.Tcp.InboundPort);
        blocker.Start();
        await runner.StartAsync();

        await runner.EvaluateAsync(300, 1800);
        await runner.EvaluateAsync(300, 1800);
        await Db.EventuallyAsync(() => Task.FromResult(api.Emails.ToList()), e => e.Count > 0);
        // The extra wait gives a second, unwanted e-mail time to arrive, so Assert.Single below
        // would catch a repeated alert.
        await Task.Delay(300);
        blocker.Stop();
        await runner.StopAsync();

        var email = Assert.Single(api.Emails);
        Assert.Equal(("zalnevo@localhost", "admin@localhost"), (email.Sender, email.Recipient));
        Assert.Contains("ALINITY9", email.Subject);
        Assert.Contains("Servidor TCP no escuchando", email.Body);
    }

    [Fact]
    public async Task Disabled_PostsNothing_RefusedKeyIsLoggedNotThrown()
    {
        using var api = new EmailApiServer(FreePort.Next(), key: "right");

        await new BrevoEmailNotifier(_log.CreateLogger<BrevoEmailNotifier>(), Options(api.Url, enabled: false)).SendAlertAsync("a", "b");
        // The server accepts only "right", so this call gets HTTP 401. The test passes only if
        // SendAlertAsync returns normally and the error reaches the log.
        await new BrevoEmailNotifier(_log.CreateLogger<BrevoEmailNotifier>(), Options(api.Url, key: "wrong")).SendAlertAsync("a", "b");

        Assert.Empty(api.Emails);
        Assert.True(_log.Contains("Error Brevo API 401"));
        Assert.False(_log.Contains("Alerta enviada"));
    }
}
