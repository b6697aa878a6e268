/*
 * Helpers for the SQL Server databases the tests use. SqlStandIn runs one TdsServer over a
 * temporary directory for each test class. Each NewDatabases call creates a fresh middleware and
 * LIS pair from the repository's schema scripts. Db opens a new SqlClient connection per statement
 * and binds values by position as @p0, @p1 and so on; the homologation and order seeding helpers
 * are built on that. EventuallyAsync polls a read until a condition holds, which tests use to wait
 * for work the runner does in the background.
 */
using Microsoft.Data.SqlClient;
using ZalneVo.Stubs.SqlServer;

namespace ZalneVo.Core.Tests;

/// <summary>One SQL Server stand-in per test class; each test takes fresh databases.</summary>
public sealed class SqlStandIn : IDisposable
{
    /// <summary>
    /// Directory handed to the TdsServer; it is deleted recursively in Dispose.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("zalnevo-sql").FullName;
    private readonly TdsServer _server;

    public SqlStandIn() => _server = new TdsServer(_dir);

    public (string Middleware, string Lis) NewDatabases()
    {
        // Ten hex characters of a new GUID give names such as mw3f2a9c01d7 and lis3f2a9c01d7, so
        // tests in the same class never see each other's rows.
        var id = Guid.NewGuid().ToString("N")[..10];
        _server.RunSchema("mw" + id, RepoFile("sql/ZalneVo.sql"));
        _server.RunSchema("lis" + id, RepoFile("stubs/SqlServer/lis.sql"));
        return (_server.ConnectionString("mw" + id), _server.ConnectionString("lis" + id));
    }

    /// <summary>
    /// Walks up from the test binaries' folder until the relative path exists there. If no ancestor
    /// has it, Parent ends up null and the loop throws.
    /// </summary>
    public static string RepoFile(string path)
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, path))) dir = dir.Parent!;
        return Path.Combine(dir.FullName, path);
    }

    public void Dispose()
    {
        _server.Dispose();
        // Drops pooled connections to the disposed server, so a later test cannot pick one up from
        // the pool.
        SqlConnection.ClearAllPools();
        Directory.Delete(_dir, true);
    }
}

/// <summary>Seeds and reads the databases through SqlClient; values go as @p0, @p1, …</summary>
public static class Db
{
    public static async Task<object?> ScalarAsync(string connection, string sql, params object?[] values)
    {
        await using var conn = new SqlConnection(connection);
        await conn.OpenAsync();
        await using var cmd = new SqlCommand(sql, conn);
        // A null argument is sent as DBNull.Value so the parameter carries SQL NULL.
        for (var i = 0; i < values.Length; i++) cmd.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
        var value = await cmd.ExecuteScalarAsync();
        // SQL NULL comes back as C# null, so callers need only one null check.
        return value == DBNull.Value ? null : value;
    }

    public static Task HomologateAsync(string mw, string type, string alias, string testOrResult, string code,
        int lisId, bool quantitative = true, string? suffix = null) => ScalarAsync(mw, """
            INSERT INTO conf_interfaces (fla_tipo_equipo, val_alias, fla_test_result, nom_parametro, val_parametro,
                nom_parametro_edelphyn, val_homologacion_edelphyn, fla_val_cuantitativo, fla_sufijo, des_sufijo)
            VALUES (@p0, @p1, @p2, @p3, @p3, @p3, @p4, @p5, @p6, @p7)
            """, type, alias, testOrResult, code, lisId, quantitative, suffix != null, suffix);

    /// <summary>A donation (or, with sample: true, a patient sample) with open tests.</summary>
    public static async Task<int> OrderAsync(string lis, string code, DateTime date, bool sample, params int[] tests)
    {
        // OUTPUT INSERTED returns the new identity as the scalar. The same code is stored as both
        // the code and the number of the donation or sample.
        var id = Convert.ToInt32(await ScalarAsync(lis, sample
            ? "INSERT INTO SAMPLE (COD_SAMPLE, NUM_SAMPLE, DAT_SAMPLE) OUTPUT INSERTED.ID_SAMPLE VALUES (@p0, @p0, @p1)"
            : "INSERT INTO DONATION (COD_DONATION, NUM_DONATION, DAT_DONATION) OUTPUT INSERTED.ID_DONATION VALUES (@p0, @p0, @p1)",
            code, date));
        // Adds one link row per test id; with no ids the order is created with no open tests.
        foreach (var test in tests)
            await ScalarAsync(lis, sample
                ? "INSERT INTO SAMPLE_TEST (ID_SAMPLE, ID_TEST) VALUES (@p0, @p1)"
                : "INSERT INTO DONATION_TEST (ID_DONATION, ID_TEST) VALUES (@p0, @p1)", id, test);
        return id;
    }

    /// <summary>
    /// Reads once, then rereads every 100 ms until done holds or timeoutMs of waiting has passed;
    /// with the default 10000 that is at most 101 reads. The last value is returned even on
    /// timeout, so callers must still assert on it.
    /// </summary>
    public static async Task<T> EventuallyAsync<T>(Func<Task<T>> read, Func<T, bool> done, int timeoutMs = 10000)
    {
        var value = await read();
        for (var waited = 0; !done(value) && waited < timeoutMs; waited += 100)
        {
            await Task.Delay(100);
            value = await read();
        }
        return value;
    }
}
