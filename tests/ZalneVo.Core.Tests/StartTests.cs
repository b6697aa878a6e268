/*
 * Checks licensing both at service start and through LicenseService directly. The first test
 * configures two enabled serial interfaces in memory and writes a development license for only one
 * of them, created with a -2 offset so that it is already in grace. It then starts ZalneVoWorker
 * and checks that only the licensed interface gets a runner, which runs flagged as in grace. The
 * other tests create, check and import license files in the licenses folder next to the test
 * binaries. They use a random alias each, so files from different tests never collide.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using ZalneVo.Core.Health;
using ZalneVo.Service;

namespace ZalneVo.Core.Tests;

public class StartTests
{
    private readonly TestLog _log = new();
    /// <summary>
    /// The import test reads the development license file from here after creating it.
    /// </summary>
    private static readonly string LicensesFolder = Path.Combine(AppContext.BaseDirectory, "licenses");
    /// <summary>
    /// "T" plus eight hex characters of a new GUID, for example T1a2b3c4d.
    /// </summary>
    private static string NewAlias() => "T" + Guid.NewGuid().ToString("N")[..8];

    [Fact]
    public async Task Start_UnlicensedInterfaceStaysStopped_InGraceStartsWithWarning()
    {
        using var pair = new SerialPair();
        var (unlicensed, inGrace) = (NewAlias(), NewAlias());
        new LicenseService(_log.CreateLogger<LicenseService>()).CreateDevelopmentLicense("INST", inGrace, "Vitros", -2);
        // Both interfaces name the same pseudo-terminal, and both connection strings point at
        // TestConfig.ClosedDatabase.
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Installation:InstallationId"] = "INST",
            ["ConnectionStrings:Middleware"] = TestConfig.ClosedDatabase,
            ["ConnectionStrings:Lis"] = TestConfig.ClosedDatabase,
            ["Interfaces:0:Enabled"] = "true", ["Interfaces:0:AnalyzerAlias"] = unlicensed,
            ["Interfaces:0:AnalyzerType"] = "Architect", ["Interfaces:0:Protocol"] = "ASTMSERIAL",
            ["Interfaces:0:Serial:PortName"] = pair.Host,
            ["Interfaces:1:Enabled"] = "true", ["Interfaces:1:AnalyzerAlias"] = inGrace,
            ["Interfaces:1:AnalyzerType"] = "Vitros", ["Interfaces:1:Protocol"] = "ASTMSERIAL",
            ["Interfaces:1:Serial:PortName"] = pair.Host
        }).Build();

        var worker = new ZalneVoWorker(configuration, _log);
        await worker.StartAsync(CancellationToken.None);
        // Waits up to ten seconds for the start log line before inspecting the runners.
        await Db.EventuallyAsync(() => Task.FromResult(_log.Contains("ZalneVo iniciado")), started => started);
        var runner = Assert.Single(worker.Runners);
        // Read before StopAsync, so the assertion reflects the state while the worker was running.
        var running = runner.IsRunning;
        await worker.StopAsync(CancellationToken.None);

        Assert.Equal((inGrace, true), (runner.Config.AnalyzerAlias, running));
        Assert.True(runner.Monitor.GetSnapshot().LicenseInGrace);
        Assert.True(_log.Contains($"Licencia inválida o no encontrada para Alias:{unlicensed}"));
        Assert.True(_log.Contains($"Licencia vencida en período de gracia Alias:{inGrace}"));
        Assert.True(_log.Contains("ZalneVo detenido"));
    }

    [Fact]
    public void License_MissingValidGraceAndInstallation()
    {
        var licenses = new LicenseService(_log.CreateLogger<LicenseService>());
        var alias = NewAlias();

        Assert.Equal(LicenseCheckResult.Invalid, licenses.CheckInterface("INST", alias, "Architect"));
        licenses.CreateDevelopmentLicense("INST", alias, "Architect");
        Assert.Equal(LicenseCheckResult.Valid, licenses.CheckInterface("INST", alias, "Architect"));
        // The same alias under another installation id is Invalid, so a license is bound to its
        // installation.
        Assert.Equal(LicenseCheckResult.Invalid, licenses.CheckInterface("OTHER", alias, "Architect"));

        // Each call rewrites the license for the same alias. With -2 the check gives
        // ExpiredInGrace with 3 grace days left, and with -6 it gives ExpiredGraceOver.
        licenses.CreateDevelopmentLicense("INST", alias, "Architect", -2);
        Assert.Equal(LicenseCheckResult.ExpiredInGrace, licenses.CheckInterface("INST", alias, "Architect"));
        Assert.Equal(3, licenses.GetStatus("INST", alias, "Architect").GraceDaysRemaining);
        licenses.CreateDevelopmentLicense("INST", alias, "Architect", -6);
        Assert.Equal(LicenseCheckResult.ExpiredGraceOver, licenses.CheckInterface("INST", alias, "Architect"));
    }

    [Fact]
    public void License_ImportRefusesFileWithoutAlias_AndListsImported()
    {
        var licenses = new LicenseService(_log.CreateLogger<LicenseService>());
        var alias = NewAlias();
        licenses.CreateDevelopmentLicense("INST", alias, "Alinity");
        var file = Path.Combine(LicensesFolder, $"{alias}_Alinity.lic");
        var content = File.ReadAllText(file);
        // The file is deleted after reading, so only the import can bring the license back.
        File.Delete(file);

        // JSON with a type but no alias is refused, while the full file content imports and is
        // then listed as valid.
        Assert.False(licenses.ImportLicense("{\"AnalyzerType\":\"Alinity\"}").Success);
        Assert.True(licenses.ImportLicense(content).Success);
        Assert.Contains(licenses.GetAllStatuses("INST"), s => s.AnalyzerAlias == alias && s.IsValid);
    }
}
