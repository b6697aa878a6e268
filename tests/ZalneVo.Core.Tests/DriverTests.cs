/*
 * Runs the ASTM drivers end to end. Each test starts an InterfaceRunner on one side of a
 * SerialPair, drives the other side with SerialAnalyzer, and reads back rows from the two
 * databases the sql fixture creates. Homologation and order rows are created before any message is
 * sent. Some tests change InterfaceConfig flags between queries, so they rely on the runner
 * reading those flags at each query.
 */
using Microsoft.Extensions.Logging;
using ZalneVo.Core.Configuration;
using ZalneVo.Core.Health;
using ZalneVo.Core.Interfaces;
using ZalneVo.Stubs.Analyzer;

namespace ZalneVo.Core.Tests;

/// <summary>The ASTM drivers through the runner, the serial link and the SQL Server stand-in.</summary>
public class DriverTests(SqlStandIn sql) : IClassFixture<SqlStandIn>
{
    private readonly TestLog _log = new();

    /// <summary>
    /// Bundles one running interface with its serial link and the two connection strings returned
    /// by NewDatabases.
    /// </summary>
    private sealed class Setup : IAsyncDisposable
    {
        public required SerialPair Pair { get; init; }
        public required InterfaceRunner Runner { get; init; }
        public required SerialAnalyzer Analyzer { get; init; }
        public required string Mw { get; init; }
        public required string Lis { get; init; }
        public InterfaceConfig Config => Runner.Config;

        /// <summary>
        /// Callers pass a count that rises by one with each query inside a test (1, 2, 3...), so it
        /// counts replies over the setup's lifetime, not per call.
        /// </summary>
        public async Task<List<string>?> QueryAsync(int count, params string[] records)
        {
            Assert.True(await Analyzer.SendMessageAsync(records));
            return await Analyzer.WaitMessageAsync(count);
        }

        public async ValueTask DisposeAsync()
        {
            await Runner.StopAsync();
            Analyzer.Dispose();
            Pair.Dispose();
        }
    }

    /// <summary>
    /// Each call gets fresh databases and a fresh serial pair, so tests and loop iterations share
    /// no rows or links.
    /// </summary>
    private async Task<Setup> StartAsync(string analyzerType)
    {
        var (mw, lis) = sql.NewDatabases();
        var pair = new SerialPair();
        var config = TestConfig.Serial(analyzerType, pair.Host);
        var monitor = new InterfaceHealthMonitor(config, "1.0", _log.CreateLogger<InterfaceHealthMonitor>());
        var runner = new InterfaceRunner(config, new ZalneVoOptions(), mw, lis, monitor, _log);
        await runner.StartAsync();
        return new Setup { Pair = pair, Runner = runner, Analyzer = new SerialAnalyzer(pair.Analyzer), Mw = mw, Lis = lis };
    }

    /// <summary>
    /// The predicate accepts only a boxed true flag on the row whose muestra equals sample, so
    /// callers compare the returned value with true.
    /// </summary>
    private static Task<object?> SentFlagAsync(string mw, string sample) => Db.EventuallyAsync(
        () => Db.ScalarAsync(mw, "SELECT fla_enviado_lis FROM tra_resultados_middleware WHERE muestra = @p0", sample),
        v => v is true);

    [Fact]
    public async Task Architect_QueryWithNothingHomologated_AnswersNoPending()
    {
        await using var s = await StartAsync("Architect");

        // SID001 has no order and nothing is homologated, so the reply holds only the header,
        // P|1|1 and L|1|F.
        var reply = await s.QueryAsync(1, @"H|\^&|||ARCHITECT", "Q|1|^SID001||^^^ALL", "L|1|N");

        Assert.Equal(new[] { @"H|\^&|||ARCHITECT|||||LIS||P|1|", "P|1|1", "L|1|F" }, reply);
        Assert.Equal(1, s.Runner.Monitor.GetSnapshot().MessagesReceivedToday);
    }

    [Fact]
    public async Task Architect_Result_IsStoredHomologatedAndWrittenToLis()
    {
        await using var s = await StartAsync("Architect");
        // TSH maps to LIS test 12 and SID100 is ordered with test 12. The final (F) result
        // therefore reaches the DONATION_TEST row for test 12, and the middleware row records
        // id_prueba_lis 12.
        await Db.HomologateAsync(s.Mw, "Architect", "Architect1", "test", "TSH", 12);
        await Db.OrderAsync(s.Lis, "SID100", DateTime.Now, false, 12);

        Assert.True(await s.Analyzer.SendMessageAsync(new[]
        {
            @"H|\^&|||ARCHITECT", "P|1", "O|1|SID100||^^^TSH", "R|1|^^^TSH^^^^F|1.25|mUI/L", "L|1|N"
        }));

        Assert.Equal(true, await SentFlagAsync(s.Mw, "SID100"));
        Assert.Equal("1.25", await Db.ScalarAsync(s.Lis, "SELECT DES_RESULT FROM DONATION_TEST WHERE ID_TEST = 12"));
        Assert.Equal(12, await Db.ScalarAsync(s.Mw, "SELECT id_prueba_lis FROM tra_resultados_middleware"));

        // A preliminary (P) result is skipped; a control sample is stored as QC and not sent.
        await Db.OrderAsync(s.Lis, "QC7", DateTime.Now, false, 12);
        Assert.True(await s.Analyzer.SendMessageAsync(new[]
        {
            @"H|\^&|||ARCHITECT", "P|1", "O|1|QC7||^^^TSH", "R|1|^^^TSH^^^^P|9.99", "R|2|^^^TSH^^^^F|2.5", "L|1|N"
        }));
        var qc = await Db.EventuallyAsync(() => Db.ScalarAsync(s.Mw,
            "SELECT codigo_resultado_analizador FROM tra_resultados_middleware WHERE muestra = 'QC7' AND fla_qc = 1"), v => v != null);
        Assert.Equal("2.5", qc);
        Assert.Equal(1, await Db.ScalarAsync(s.Mw, "SELECT COUNT(1) FROM tra_resultados_middleware WHERE muestra = 'QC7' AND fla_enviado_lis = 0"));
        // SID100 was the first order in this database, so QC7 is donation 2. Its LIS row stays
        // empty because the QC result is not sent.
        Assert.Null(await Db.ScalarAsync(s.Lis, "SELECT DES_RESULT FROM DONATION_TEST WHERE ID_DONATION = 2"));
    }

    [Fact]
    public async Task ArchitectAndDiasorinXL_DecimalPoint_ParsedInvariant_OnDecimalCommaHost()
    {
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        // es-CO uses a comma as its decimal separator. The analyzer still sends "1.5", and the LIS
        // must receive "1,5". The finally block restores the culture for later code on this
        // thread.
        System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("es-CO");
        try
        {
            foreach (var (type, header, record) in new[] { ("Architect", "ARCHITECT", "R|1|^^^TSH^^^^F|1.5"), ("DiasorinXL", "LIAISONXL", "R|1|^^^TSH^TSH|1.5") })
            {
                // Because await using is inside the loop, each runner stops before the next
                // analyzer type starts.
                await using var s = await StartAsync(type);
                await Db.HomologateAsync(s.Mw, type, type + "1", "test", "TSH", 12);
                await Db.OrderAsync(s.Lis, "SID800", DateTime.Now, false, 12);
                Assert.True(await s.Analyzer.SendMessageAsync(new[] { $@"H|\^&|||{header}", "P|1", "O|1|SID800||^^^TSH", record, "L|1|N" }));
                Assert.Equal(true, await SentFlagAsync(s.Mw, "SID800"));
                Assert.Equal("1,5", await Db.ScalarAsync(s.Lis, "SELECT DES_RESULT FROM DONATION_TEST WHERE ID_TEST = 12"));
            }
        }
        finally { System.Globalization.CultureInfo.CurrentCulture = culture; }
    }

    [Fact]
    public async Task Architect_Query_AnswersPendingTestsFullPanelAndAutoProgram()
    {
        await using var s = await StartAsync("Architect");
        await Db.HomologateAsync(s.Mw, "Architect", "Architect1", "test", "TSH", 12);
        await Db.HomologateAsync(s.Mw, "Architect", "Architect1", "test", "FT4", 13);
        await Db.OrderAsync(s.Lis, "SID200", DateTime.Now, false, 12);
        string[] Query(string sample) => new[] { @"H|\^&|||ARCHITECT", $"Q|1|^{sample}||^^^ALL", "L|1|N" };
        // Cuts each O record just before "^^^|", keeping the sample and test code, so the
        // assertions ignore the trailing fields.
        static IEnumerable<string> Orders(List<string>? reply) => reply!.Where(r => r.StartsWith("O|")).Select(r => r[..r.IndexOf("^^^|")]);

        Assert.Equal(new[] { "O|1|SID200||^^^TSH" }, Orders(await s.QueryAsync(1, Query("SID200"))));
        // SID999 has no order, and Skip(1) drops the header, leaving the no-pending answer.
        Assert.Equal(new[] { "P|1|1", "L|1|F" }, (await s.QueryAsync(2, Query("SID999")))!.Skip(1));

        // The flag is set on the live config, and the next reply changes accordingly.
        s.Config.AutoProgramIfNoSample = true;
        // With auto-programming on, the unordered SID999 gets one order per homologated test: TSH,
        // then FT4.
        Assert.Equal(new[] { "O|1|SID999||^^^TSH", "O|1|SID999||^^^FT4" }, Orders(await s.QueryAsync(3, Query("SID999"))));

        var person = await Db.ScalarAsync(s.Lis, "INSERT INTO PERSON (DES_NAME, DES_SURNAME, COD_CIVILID) OUTPUT INSERTED.ID_PERSON VALUES ('Ana', 'Pérez', 'X123')");
        // The update has no WHERE clause, so it links the person to every donation; SID200's
        // donation is the only one here.
        await Db.ScalarAsync(s.Lis, "UPDATE DONATION SET ID_PERSON = @p0", person);
        s.Config.UsePatientData = true;
        // The P record now carries COD_CIVILID and surname^name from the PERSON row in place of
        // P|1|1.
        Assert.Equal("P|1|X123|||Pérez^Ana||19800101|U|||||X^X", (await s.QueryAsync(4, Query("SID200")))![1]);

        s.Config.AutoProgramIfNoSample = false;
        s.Config.UsePatientData = false;
        s.Config.WorkOrderMode = "FULL_PANEL";
        // FULL_PANEL orders every homologated test for SID200, including FT4, which its LIS order
        // does not contain.
        Assert.Equal(new[] { "O|1|SID200||^^^TSH", "O|1|SID200||^^^FT4" }, Orders(await s.QueryAsync(5, Query("SID200"))));
    }

    [Fact]
    public async Task DiasorinXL_ResultToPatientSample_AndQueryEchoesSuffix()
    {
        await using var s = await StartAsync("DiasorinXL");
        await Db.HomologateAsync(s.Mw, "DiasorinXL", "DiasorinXL1", "test", "HBSAG", 20);
        await Db.HomologateAsync(s.Mw, "DiasorinXL", "DiasorinXL1", "test", "HCV", 21, suffix: "EDTA");
        // SID300 is created with true and SID301 with false; the SID300 result below is read back
        // from SAMPLE_TEST.
        await Db.OrderAsync(s.Lis, "SID300", DateTime.Now, true, 20);
        await Db.OrderAsync(s.Lis, "SID301", DateTime.Now, false, 20, 21);

        // The component after ^ in "SID300^1" matches no homologated suffix, and the result is
        // stored and flagged under the base id SID300.
        Assert.True(await s.Analyzer.SendMessageAsync(new[]
        {
            @"H|\^&|||LIAISONXL", "P|1", "O|1|SID300^1||^^^HBSAG", "R|1|^^^HBSAG^HBsAg|0.42|S/CO", "L|1|N"
        }));
        Assert.Equal(true, await SentFlagAsync(s.Mw, "SID300"));
        Assert.Equal("0.42", await Db.ScalarAsync(s.Lis, "SELECT DES_RESULT FROM SAMPLE_TEST WHERE ID_TEST = 20"));

        // A suffix sent as a component of the sample field reaches its own homologation.
        await Db.OrderAsync(s.Lis, "SID302", DateTime.Now, false, 21);
        Assert.True(await s.Analyzer.SendMessageAsync(new[]
        {
            @"H|\^&|||LIAISONXL", "P|1", "O|1|SID302^EDTA||^^^HCV", "R|1|^^^HCV^HCV|0.9|S/CO", "L|1|N"
        }));
        Assert.Equal(true, await SentFlagAsync(s.Mw, "SID302"));

        // SID301 has tests 20 and 21 ordered, but the EDTA suffix limits the reply to HCV, the
        // homologation that carries that suffix. Both the O and the Q records keep "^EDTA".
        var reply = await s.QueryAsync(1, @"H|\^&|||LIAISONXL", "Q|1|^SID301^EDTA||^^^ALL", "L|1|N");
        var order = Assert.Single(reply!, r => r.StartsWith("O|"));
        Assert.StartsWith("O|1|SID301^EDTA||^^^HCV^|", order);
        Assert.Contains("Q|1|SID301^EDTA||HCV||||||||", reply!);
    }

    [Fact]
    public async Task Vitros_CommentIsQualitativeResult_AndQueryGetsWorkOrder()
    {
        await using var s = await StartAsync("Vitros");
        await Db.HomologateAsync(s.Mw, "Vitros", "Vitros1", "test", "HIV", 30, quantitative: false);
        var reactive = Convert.ToInt32(await Db.ScalarAsync(s.Lis, "INSERT INTO RESULT (DES_RESULT) OUTPUT INSERTED.ID_RESULT VALUES (@p0)", "Reactivo"));
        // This "result" homologation maps the analyzer word REACTIVO to the RESULT row inserted
        // above.
        await Db.HomologateAsync(s.Mw, "Vitros", "Vitros1", "result", "REACTIVO", reactive, quantitative: false);
        await Db.OrderAsync(s.Lis, "SID400", DateTime.Now, false, 30);
        await Db.OrderAsync(s.Lis, "SID401", DateTime.Now, false, 30);

        // The LIS receives the C record's REACTIVO, not the R value 12.5, stored as both the
        // ID_RESULT and its description.
        Assert.True(await s.Analyzer.SendMessageAsync(new[]
        {
            @"H|\^&|||VITROS", "P|1", "O|1|SID400", "R|1|^^^1.0000+HIV+1.0|12.5", "C|1|I|REACTIVO|G", "L|1|N"
        }));
        Assert.Equal(true, await SentFlagAsync(s.Mw, "SID400"));
        Assert.Equal(new object?[] { reactive, "Reactivo" }, new[]
        {
            await Db.ScalarAsync(s.Lis, "SELECT ID_RESULT FROM DONATION_TEST WHERE ID_DONATION = 1"),
            await Db.ScalarAsync(s.Lis, "SELECT DES_RESULT FROM DONATION_TEST WHERE ID_DONATION = 1")
        });

        var reply = await s.QueryAsync(1, @"H|\^&|||VITROS", "Q|1|^SID401||^^^ALL", "L|1|N");
        // The query reply carries the test code exactly as the analyzer formats it, not the
        // homologated code HIV.
        Assert.Contains("O|1|SID401^^||^^^1.0000+HIV+1.0|R||||||N||||5||||||||||O", reply!);
    }
}
