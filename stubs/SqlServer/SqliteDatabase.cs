// STAND-IN (SQL Server, see TdsServer.cs): one database as a SQLite file. It rewrites the T-SQL
// forms the project's SQL uses into SQLite and keeps each column's declared SQL Server type in the
// table __types, so that result columns go back with that type.
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace ZalneVo.Stubs.SqlServer;

public record ResultSet(List<Column> Columns, List<object?[]> Rows);

public record ExecResult(List<ResultSet> Sets, int RowsChanged);

public sealed class SqliteDatabase : IDisposable
{
    private const string Now = "strftime('%Y-%m-%d %H:%M:%f','now','localtime')";
    private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;
    private readonly SqliteConnection _connection;
    private readonly Dictionary<string, string> _types = new(StringComparer.OrdinalIgnoreCase);

    public SqliteDatabase(string path)
    {
        _connection = new SqliteConnection($"Data Source={path}");
        _connection.Open();
        Run("PRAGMA journal_mode=WAL; CREATE TABLE IF NOT EXISTS __types (tbl TEXT, col TEXT, type TEXT)");
        using var cmd = new SqliteCommand("SELECT col, type FROM __types", _connection);
        using var reader = cmd.ExecuteReader();
        while (reader.Read()) _types[reader.GetString(0)] = reader.GetString(1);
    }

    public ExecResult Execute(string tsql, Dictionary<string, object?> parameters)
    {
        foreach (Match table in Regex.Matches(tsql, @"CREATE\s+TABLE\s+(?:dbo\.)?(\w+)\s*\((.*?)\)\s*;", Options))
            RecordTypes(table.Groups[1].Value, Regex.Replace(table.Groups[2].Value, "--[^\n]*", ""));

        using var cmd = new SqliteCommand(Translate(tsql), _connection);
        foreach (var (name, value) in parameters)
            cmd.Parameters.AddWithValue(name, value switch
            {
                null => DBNull.Value,
                DateTime d => d.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture),
                _ => value
            });

        var sets = new List<ResultSet>();
        using var reader = cmd.ExecuteReader();
        do
        {
            if (reader.FieldCount == 0) continue;
            var rows = new List<object?[]>();
            while (reader.Read())
            {
                var row = new object?[reader.FieldCount];
                for (var i = 0; i < row.Length; i++) row[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                rows.Add(row);
            }
            var columns = Enumerable.Range(0, reader.FieldCount)
                .Select(i => new Column(reader.GetName(i), TypeOf(reader.GetName(i), rows.Select(r => r[i]))))
                .ToList();
            sets.Add(new ResultSet(columns, rows));
        } while (reader.NextResult());
        reader.Close();

        // Only a batch whose text begins with INSERT, UPDATE or DELETE reports a row count, and
        // then a single total, where SQL Server reports a count for each statement.
        var changes = Regex.IsMatch(tsql, @"^\s*(INSERT|UPDATE|DELETE)\b", RegexOptions.IgnoreCase) ? reader.RecordsAffected : -1;
        return new ExecResult(sets, changes);
    }

    /// <summary>The T-SQL forms of the project's SQL, in SQLite.</summary>
    public static string Translate(string sql)
    {
        sql = Regex.Replace(sql, @"\bdbo\.", "", Options);
        sql = Regex.Replace(sql, @"CAST\(\s*([^()]*?(?:\(\))?)\s+AS\s+DATE\s*\)", "date($1)", Options);
        sql = Regex.Replace(sql, @"CAST\(\s*([^()]*?)\s+AS\s+BIT\s*\)", "CAST($1 AS INTEGER)", Options);
        sql = Regex.Replace(sql, @"\bGETDATE\(\)|\bCURRENT_TIMESTAMP\b", Now, Options);
        sql = Regex.Replace(sql, @"\bISNULL\(", "IFNULL(", Options);
        sql = Regex.Replace(sql, @"\b(?:BIG)?INT\s+IDENTITY\s*\(\s*1\s*,\s*1\s*\)", "INTEGER", Options);
        sql = Regex.Replace(sql, @"\(\s*MAX\s*\)", "", Options);
        // Select items "name = expression" become "expression AS name".
        sql = Regex.Replace(sql, @"\bSELECT\b(.*?)\bFROM\b", m => "SELECT" + string.Join(",",
            SplitTopLevel(m.Groups[1].Value).Select(item =>
                Regex.Replace(item, @"^(\s*)([A-Za-z_]\w*)\s*=\s*(.+?)(\s*)$", "$1$3 AS $2$4", Options))) + "FROM", Options);
        // A computed column "name AS (expression)" is a SQLite generated column as written.

        var suffix = "";
        // TOP becomes a LIMIT put at the end of the whole batch, so it limits the last statement
        // rather than the SELECT it was written in, as SQL Server would.
        sql = Regex.Replace(sql, @"\bSELECT\s+TOP\s*\(?\s*(\d+)\s*\)?", m => { suffix += " LIMIT " + m.Groups[1].Value; return "SELECT "; }, Options);
        sql = Regex.Replace(sql, @"\bOUTPUT\s+INSERTED\.(\w+)", m => { suffix += " RETURNING " + m.Groups[1].Value; return ""; }, Options);
        return suffix.Length == 0 ? sql : sql.TrimEnd().TrimEnd(';') + suffix;
    }

    private static IEnumerable<string> SplitTopLevel(string text)
    {
        var depth = 0;
        var start = 0;
        for (var i = 0; i < text.Length; i++)
        {
            if (text[i] == '(') depth++;
            else if (text[i] == ')') depth--;
            else if (text[i] == ',' && depth == 0)
            {
                yield return text[start..i];
                start = i + 1;
            }
        }
        yield return text[start..];
    }

    private void RecordTypes(string table, string body)
    {
        Run("DELETE FROM __types WHERE tbl = @t", ("@t", table));
        foreach (var item in SplitTopLevel(body))
        {
            var words = item.Trim().Split((char[]?)null, 3, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length < 2 || words[1].Equals("AS", StringComparison.OrdinalIgnoreCase) ||
                Regex.IsMatch(words[0], "^(PRIMARY|CONSTRAINT|FOREIGN|UNIQUE|CHECK)$", RegexOptions.IgnoreCase)) continue;
            var type = words[1].Split('(')[0].ToUpperInvariant();
            Run("INSERT INTO __types (tbl, col, type) VALUES (@t, @c, @y)", ("@t", table), ("@c", words[0]), ("@y", type));
            // Types are kept by column name alone, so a name declared in two tables takes the type
            // of the last CREATE TABLE, unlike SQL Server, which keeps each table's own column
            // types.
            _types[words[0]] = type;
        }
    }

    private SqlType TypeOf(string column, IEnumerable<object?> values)
    {
        // DECIMAL and NUMERIC columns go back as float, where SQL Server returns them as decimal.
        if (_types.TryGetValue(column, out var declared))
            return declared switch
            {
                "INT" or "SMALLINT" or "TINYINT" => SqlType.Int,
                "BIGINT" => SqlType.BigInt,
                "BIT" => SqlType.Bit,
                "FLOAT" or "REAL" or "DECIMAL" or "NUMERIC" => SqlType.Float,
                "DATETIME" or "DATETIME2" or "DATE" => SqlType.DateTime,
                _ => SqlType.NVarChar
            };
        return values.FirstOrDefault(v => v != null) switch
        {
            long l when l is < int.MinValue or > int.MaxValue => SqlType.BigInt,
            long => SqlType.Int,
            double => SqlType.Float,
            _ => SqlType.NVarChar
        };
    }

    private void Run(string sql, params (string name, object value)[] parameters)
    {
        using var cmd = new SqliteCommand(sql, _connection);
        foreach (var (name, value) in parameters) cmd.Parameters.AddWithValue(name, value);
        cmd.ExecuteNonQuery();
    }

    public void Dispose() => _connection.Dispose();
}
