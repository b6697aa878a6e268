/*
 * Checks that QC messages received by a running InterfaceRunner end up as lines in a per-day Unity
 * QC text file. Each test gets fresh middleware and LIS databases from the class's SqlStandIn
 * fixture, and a temporary output directory that Dispose removes. The DiasorinXL test sends ASTM
 * over a serial pair and checks that a failed write is carried over to the next one. The Alinity
 * test sends HL7 over TCP with a custom field order and AppendToExisting off. FileAsync polls
 * today's file for each test until its text contains an expected line.
 */
using Microsoft.Extensions.Logging;
using ZalneVo.Core.Configuration;
using ZalneVo.Core.Health;
using ZalneVo.Core.Interfaces;
using ZalneVo.Stubs.Analyzer;

namespace ZalneVo.Core.Tests;

/// <summary>Unity QC files written through the runner from DiasorinXL and Alinity QC messages.</summary>
public class UnityQcTests(SqlStandIn sql) : IClassFixture<SqlStandIn>, IDisposable
{
    private readonly TestLog _log = new();
    private readonly string _output = Directory.CreateTempSubdirectory("zalnevo-unity").FullName;

    private async Task<InterfaceRunner> StartRunnerAsync(InterfaceConfig config)
    {
        var (mw, lis) = sql.NewDatabases();
        var monitor = new InterfaceHealthMonitor(config, "1.0", _log.CreateLogger<InterfaceHealthMonitor>());
        var runner = new InterfaceRunner(config, new ZalneVoOptions(), mw, lis, monitor, _log);
        await runner.StartAsync();
        return runner;
    }

    /// <summary>
    /// The name is alias plus today's date, for example DiasorinXL1_20261214.txt. A missing file
    /// reads as empty, and after the ten-second timeout the last text is returned whether or not it
    /// matches.
    /// </summary>
    private Task<string> FileAsync(string alias, string expected) => Db.EventuallyAsync(() =>
    {
        var file = Path.Combine(_output, $"{alias}_{DateTime.Today:yyyyMMdd}.txt");
        return Task.FromResult(File.Exists(file) ? File.ReadAllText(file) : "");
    }, text => text.Contains(expected));

    [Fact]
    public async Task DiasorinXL_QcMessage_WritesLineInFieldOrderWithSeparator()
    {
        using var pair = new SerialPair();
        var config = TestConfig.Serial("DiasorinXL", pair.Host);
        config.UnityQc = new UnityQcInterfaceConfig { Enabled = true, OutputPath = _output, FieldSeparator = ";" };
        var runner = await StartRunnerAsync(config);
        using var analyzer = new SerialAnalyzer(pair.Analyzer);
        // Each message differs only in the result value; the returned bool from SendMessageAsync
        // is asserted true.
        Task<bool> SendAsync(string value) => analyzer.SendMessageAsync(new[]
        {
            @"H|\^&|||LIAISONXL^1.0", "P|1", "O|1|QC1234^LOT9||^^^HBSAG",
            $"R|1|^^^HBSAG^HBsAg|{value}|S/CO||N||F||||20261214093000", "L|1|N"
        });

        // A directory in the file's place makes the first write fail; its record is kept for the next.
        var blocker = Path.Combine(_output, $"DiasorinXL1_{DateTime.Today:yyyyMMdd}.txt");
        Directory.CreateDirectory(blocker);
        Assert.True(await SendAsync("0.05"));
        Assert.True(await Db.EventuallyAsync(() => Task.FromResult(_log.Contains("Unity QC: error escribiendo")), v => v));
        Directory.Delete(blocker);
        // With the directory gone, the second message's write succeeds, and the expected text
        // shows the carried 0.05 line ahead of the 0.06 line.
        Assert.True(await SendAsync("0.06"));

        // Each field is followed by ";", giving the result timestamp, the analyzer name from the
        // header, the whole specimen field and its first component, the test code and name, the
        // value, and an empty last field.
        var expected = "20261214093000;LIAISONXL;QC1234^LOT9;QC1234;HBSAG;HBsAg;0.05;" + Environment.NewLine
            + "20261214093000;LIAISONXL;QC1234^LOT9;QC1234;HBSAG;HBsAg;0.06;";
        Assert.Equal(expected + Environment.NewLine, await FileAsync("DiasorinXL1", expected));
        // Waits for the file counter; two writes were attempted but only one file was created.
        await Db.EventuallyAsync(() => Task.FromResult(runner.Monitor.GetSnapshot().UnityFilesCreatedToday), n => n == 1);
        var snapshot = runner.Monitor.GetSnapshot();
        await runner.StopAsync();
        // QcResultsReceivedToday is 2, counting the message whose first write failed.
        Assert.Equal((2, 1), (snapshot.QcResultsReceivedToday, snapshot.UnityFilesCreatedToday));
    }

    [Fact]
    public async Task Alinity_QcMessage_WritesLine_SecondFlushReplacesFile()
    {
        var config = new InterfaceConfig
        {
            Enabled = true, AnalyzerAlias = "Alinity1", AnalyzerType = "Alinity", Protocol = "HL7TCP", AnalyzerNameInFrame = "ALINITY",
            Tcp = new TcpConfig { InboundPort = FreePort.Next(), OutboundHost = "127.0.0.1", OutboundPort = FreePort.Next() },
            UnityQc = new UnityQcInterfaceConfig
            {
                Enabled = true, OutputPath = _output, AppendToExisting = false,
                FieldOrder = "Muestra,Lote,CodigoTest,NombreTest,ResCuantitativo,RatioSCO,Equipo,Fecha"
            }
        };
        var runner = await StartRunnerAsync(config);
        using var analyzer = new Hl7Analyzer("127.0.0.1", config.Tcp.InboundPort, "Alinity");
        // Builds an OUL^R22 message with CR between segments and a trailing CR; the value uses a
        // decimal comma.
        string Qc(string id, string value, string ratio) => string.Join("\r",
            $"MSH|^~\\&|ALINITY|ABBOTT|LIS|LIS|20261214101500||OUL^R22^OUL_R22|{id}|P|2.5.1",
            "SPM|1|||\"\"|||||||Q", "SAC|||CTRL01", "INV|LOT77^Control^99ABT||Assay Control",
            "OBR|1|||1017^HIV Ag/Ab^99ABT",
            $"OBX|1|ST|1017^HIV Ag/Ab^99ABT||{value}|{ratio}^S/CO||||||||||||ALINITY01|20261214101500") + "\r";

        // The acknowledgment carries MSA|AA with the message control id that was sent.
        Assert.Contains("MSA|AA|Q1", await analyzer.SendAsync(Qc("Q1", "0,35", "1.20")));
        // The value "0,35" is written as 0.35, with a decimal point.
        await FileAsync("Alinity1", "CTRL01|LOT77|1017|HIV Ag/Ab|0.35|1.20|ALINITY01|20261214101500");
        Assert.Contains("MSA|AA|Q2", await analyzer.SendAsync(Qc("Q2", "0,40", "1.30")));

        var second = "CTRL01|LOT77|1017|HIV Ag/Ab|0.40|1.30|ALINITY01|20261214101500";
        // With AppendToExisting false, the second flush replaces the file, which then holds only
        // the second line.
        Assert.Equal(second + Environment.NewLine, await FileAsync("Alinity1", second));
        await runner.StopAsync();
    }

    public void Dispose() => Directory.Delete(_output, true);
}
