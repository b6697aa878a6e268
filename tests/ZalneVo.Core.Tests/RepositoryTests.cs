/*
 * Tests the middleware repository, the LIS repository and ResultRetryService directly against two
 * fresh databases per test. Seed rows are created before each repository call and read back with
 * scalar queries. The Result helper builds fully homologated results, so each test varies only the
 * sample, the test and the result id. The retry test starts the service, waits until no unsent row
 * remains, then checks what each LIS row holds.
 */
using Microsoft.Extensions.Logging;
using ZalneVo.Core.Enums;
using ZalneVo.Core.LIS;
using ZalneVo.Core.Models;
using ZalneVo.Core.Repository;
using ZalneVo.Core.Services;

namespace ZalneVo.Core.Tests;

/// <summary>The repositories and the retry service against the SQL Server stand-in.</summary>
public class RepositoryTests(SqlStandIn sql) : IClassFixture<SqlStandIn>
{
    private readonly TestLog _log = new();
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own pair of databases from
    /// the shared fixture.
    /// </summary>
    private readonly (string Mw, string Lis) _db = sql.NewDatabases();

    /// <summary>
    /// Each access builds a new repository over the same connection string, so no repository object
    /// is shared between calls.
    /// </summary>
    private ZalneVoRepository Middleware => new(_log.CreateLogger<ZalneVoRepository>(), _db.Mw);
    private LisRepository Lis => new(_log.CreateLogger<LisRepository>(), _db.Lis);

    /// <summary>
    /// TestCode is "T" plus the LIS test id, e.g. test 30 gives "T30". Quantitative results get
    /// NumericValue 1.5; qualitative ones keep it null.
    /// </summary>
    private static LaboratoryResult Result(string sample, int test, int? resultId = null, bool quantitative = false) => new()
    {
        AnalyzerType = "Architect", AnalyzerAlias = "A1", SampleId = sample, TestCode = "T" + test,
        ResultValue = "1.5", NumericValue = quantitative ? 1.5m : null, LisTestId = test, LisResultId = resultId,
        IsTestHomologated = true, IsResultHomologated = true, IsQuantitative = quantitative
    };

    private async Task<int> ResultRowAsync(string description) => Convert.ToInt32(await Db.ScalarAsync(_db.Lis,
        "INSERT INTO RESULT (DES_RESULT) OUTPUT INSERTED.ID_RESULT VALUES (@p0)", description));

    [Fact]
    public async Task Homologate_SuffixRow_SuffixFallback_AndResultCode()
    {
        await Db.HomologateAsync(_db.Mw, "Architect", "A1", "test", "TSH", 12);
        await Db.HomologateAsync(_db.Mw, "Architect", "A1", "test", "TSH", 22, suffix: "EDTA");
        await Db.HomologateAsync(_db.Mw, "Architect", "A1", "test", "HIV", 30, quantitative: false);
        await Db.HomologateAsync(_db.Mw, "Architect", "A1", "result", "POS", 5, quantitative: false);

        // EDTA has its own TSH row, so it gets test 22. URG has none and falls back to the
        // unsuffixed row, test 12. HIV with result POS maps to result id 5.
        var own = await Middleware.HomologateAsync("Architect", "A1", "TSH", "1.0", "EDTA");
        var fallback = await Middleware.HomologateAsync("Architect", "A1", "TSH", "1.0", "URG");
        var qualitative = await Middleware.HomologateAsync("Architect", "A1", "HIV", "POS", "URG");
        var unknown = await Middleware.HomologateAsync("Architect", "A1", "XYZ", "1.0");

        Assert.Equal((22, true, true), (own.TestId, own.IsQuantitative, own.IsResultHomologated));
        Assert.Equal((12, true), (fallback.TestId, fallback.IsTestHomologated));
        Assert.Equal((30, 5, true), (qualitative.TestId, qualitative.ResultId, qualitative.IsResultHomologated));
        Assert.False(unknown.IsTestHomologated);
        // TSH has two rows, so Distinct is needed to get each code once, in the order asserted.
        Assert.Equal(new[] { "TSH", "HIV" }, (await Middleware.GetAnalyzerHomologationsAsync("Architect", "A1"))
            .Select(h => h.ParameterCode).Distinct());
    }

    [Fact]
    public async Task Results_InboundLog_AndOutboundQueue()
    {
        // The raw text, CR included, must come back unchanged from log_in_mensajeria.
        await Middleware.SaveInboundMessageAsync("H|1\rL|1", "A1", "Architect");
        Assert.Equal("H|1\rL|1", await Db.ScalarAsync(_db.Mw, "SELECT mensaje_raw FROM log_in_mensajeria WHERE alias = @p0", "A1"));

        var unmapped = await Middleware.SaveResultAsync(Result("S1", 1));
        var sent = await Middleware.SaveResultAsync(Result("S2", 2));
        await Middleware.MarkResultNotHomologatedAsync(unmapped);
        await Middleware.MarkResultSentAsync(sent);
        // The not-homologated mark shows up as num_intentos 99, while the sent mark sets
        // fla_enviado_lis.
        Assert.Equal(99, await Db.ScalarAsync(_db.Mw, "SELECT num_intentos FROM tra_resultados_middleware WHERE id_resultado = @p0", unmapped));
        Assert.Equal(true, await Db.ScalarAsync(_db.Mw, "SELECT fla_enviado_lis FROM tra_resultados_middleware WHERE id_resultado = @p0", sent));

        var item = new OutboundQueueItem { AnalyzerType = "Architect", AnalyzerAlias = "A1", SampleId = "S1", TestCode = "TSH", LisTestId = 12, RawFrame = "x" };
        var first = await Middleware.SaveQueueItemAsync(item);
        // Saving the same item twice gives two queue rows with different ids; the save does not
        // merge them.
        var second = await Middleware.SaveQueueItemAsync(item);
        var pending = await Middleware.LoadPendingQueueAsync("A1");
        Assert.Equal(new[] { (first, 12), (second, 12) }, pending.Select(p => (p.IdQueue, p.LisTestId)));
        // Pending items are filtered by alias, so B2 sees none.
        Assert.Empty(await Middleware.LoadPendingQueueAsync("B2"));

        await Middleware.MarkQueueItemSentAsync(first);
        await Middleware.MarkQueueItemErrorAsync(second, "sin respuesta");
        // Once one item is marked sent and the other as an error, neither is pending. The sent one
        // reads PROCESSED, and the failed one reads ERROR with retry_count 1.
        Assert.Empty(await Middleware.LoadPendingQueueAsync("A1"));
        Assert.Equal("PROCESSED", await Db.ScalarAsync(_db.Mw, "SELECT estatus_queue FROM astm_outbound_queue WHERE id_queue = @p0", first));
        Assert.Equal(1, await Db.ScalarAsync(_db.Mw, "SELECT retry_count FROM astm_outbound_queue WHERE id_queue = @p0 AND estatus_queue = 'ERROR'", second));
    }

    [Fact]
    public async Task Lis_FindSample_DonationBeforeSample()
    {
        await Db.OrderAsync(_db.Lis, "BOTH", DateTime.Now, false);
        await Db.OrderAsync(_db.Lis, "BOTH", DateTime.Now, true);
        await Db.OrderAsync(_db.Lis, "PAT", DateTime.Now, true);

        // BOTH exists as both a donation and a patient sample, and the donation wins.
        Assert.Equal(LisSampleType.Donation, await Lis.FindSampleAsync("BOTH"));
        Assert.Equal(LisSampleType.Patient, await Lis.FindSampleAsync("PAT"));
        Assert.Equal(LisSampleType.NotFound, await Lis.FindSampleAsync("NONE"));
    }

    [Fact]
    public async Task Lis_QualitativeSendWritesDescription_DuplicateCountsAsSent()
    {
        var positive = await ResultRowAsync("Positivo");
        await Db.OrderAsync(_db.Lis, "PAT1", DateTime.Now, true, 30);
        var result = Result("PAT1", 30, positive);

        // The 7 is written to ID_USR, and DES_RESULT is copied from the RESULT row with the given
        // id.
        Assert.True(await Lis.SendResultAsync(result, 7));
        Assert.Equal("Positivo", await Db.ScalarAsync(_db.Lis, "SELECT DES_RESULT FROM SAMPLE_TEST WHERE ID_RESULT = @p0 AND ID_USR = 7", positive));
        Assert.True(await Lis.ResultExistsInLisAsync(result, 7));
        // A repeat send returns true because the result already exists in the LIS; an unknown
        // sample returns false.
        Assert.True(await Lis.SendResultAsync(result, 7));
        Assert.False(await Lis.SendResultAsync(Result("NONE", 30, positive), 7));
        Assert.Equal("Positivo", await Lis.GetResultDescriptionAsync(positive));

        // A donation result with no LIS result id leaves the row open for the real one.
        await Db.OrderAsync(_db.Lis, "DON1", DateTime.Now, false, 31);
        // The return value of this first send is not checked; only the later write is.
        await Lis.SendResultAsync(Result("DON1", 31), 7);
        Assert.True(await Lis.SendResultAsync(Result("DON1", 31, positive), 7));
        Assert.Equal("Positivo", await Db.ScalarAsync(_db.Lis, "SELECT DES_RESULT FROM DONATION_TEST WHERE ID_TEST = 31"));
    }

    [Fact]
    public async Task Lis_PendingTestsOnlyOfToday_AndPatientOfDonation()
    {
        var homologations = new List<HomologationEntry> { new() { ParameterCode = "TSH", LisHomologationId = 12 }, new() { ParameterCode = "FT4", LisHomologationId = 13 } };
        await Db.OrderAsync(_db.Lis, "OLD", DateTime.Today.AddDays(-1), false, 12);
        // NEW has tests 12, 13 and 99. Test 13 gets a result below and 99 has no homologation, so
        // TSH is the only pending test. OLD is dated yesterday and yields none.
        var today = await Db.OrderAsync(_db.Lis, "NEW", DateTime.Now, false, 12, 13, 99);
        await Db.ScalarAsync(_db.Lis, "UPDATE DONATION_TEST SET ID_RESULT = 1 WHERE ID_DONATION = @p0 AND ID_TEST = 13", today);
        var person = await Db.ScalarAsync(_db.Lis, "INSERT INTO PERSON (DES_NAME, DES_SURNAME, COD_CIVILID) OUTPUT INSERTED.ID_PERSON VALUES (@p0, @p1, @p2)", "Ana", "Pérez", "X123");
        await Db.ScalarAsync(_db.Lis, "UPDATE DONATION SET ID_PERSON = @p0 WHERE ID_DONATION = @p1", person, today);

        Assert.Empty(await Lis.GetPendingTestsAsync("OLD", "A1", homologations));
        Assert.Equal(new[] { "TSH" }, (await Lis.GetPendingTestsAsync("NEW", "A1", homologations)).Select(t => t.TestCode));
        // The patient is found through the donation's ID_PERSON, which the update above sets.
        var patient = await Lis.GetPatientInfoAsync("NEW");
        Assert.Equal(("Ana", "Pérez", "X123"), (patient.FirstName, patient.LastName, patient.DocumentId));
    }

    [Fact]
    public async Task RetryService_ResendsUnsentResult_AndOnlyMarksOneAlreadyInLis()
    {
        var positive = await ResultRowAsync("Positivo");
        await Db.OrderAsync(_db.Lis, "OPEN", DateTime.Now, false, 30);
        var done = await Db.OrderAsync(_db.Lis, "DONE", DateTime.Now, false, 30);
        // DONE already holds "Negativo" in the LIS. The service must keep that value while still
        // marking its middleware row as sent.
        await Db.ScalarAsync(_db.Lis, "UPDATE DONATION_TEST SET DES_RESULT = 'Negativo' WHERE ID_DONATION = @p0", done);
        await Middleware.SaveResultAsync(Result("OPEN", 30, positive));
        await Middleware.SaveResultAsync(Result("DONE", 30, positive));

        // The last argument is the same 7 the send tests pass, the value the LIS writes put in
        // ID_USR.
        var retry = new ResultRetryService(_log.CreateLogger<ResultRetryService>(), _db.Mw, _db.Lis, 7);
        retry.Start();
        var unsent = await Db.EventuallyAsync(
            () => Db.ScalarAsync(_db.Mw, "SELECT COUNT(1) FROM tra_resultados_middleware WHERE fla_enviado_lis = 0"), v => v is 0);
        // The service is stopped only after the wait sees zero unsent rows.
        retry.Stop();

        Assert.Equal(0, unsent);
        Assert.Equal("Positivo", await Db.ScalarAsync(_db.Lis, "SELECT DES_RESULT FROM DONATION_TEST WHERE ID_DONATION = 1"));
        Assert.Equal("Negativo", await Db.ScalarAsync(_db.Lis, "SELECT DES_RESULT FROM DONATION_TEST WHERE ID_DONATION = @p0", done));
        // A minimum of 1 means every row records at least one attempt.
        Assert.Equal(1, await Db.ScalarAsync(_db.Mw, "SELECT MIN(num_intentos) FROM tra_resultados_middleware"));
    }
}
