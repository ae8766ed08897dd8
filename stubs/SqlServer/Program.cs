// Stand-in for SQL Server for local runs and tests: speaks TDS to Microsoft.Data.SqlClient and runs the statements on SQLite; not a SQL Server.
// This file: the command line, and running T-SQL text on a catalog's SQLite database.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

// Creates the data folder, runs each Catalog=script argument into that catalog's SQLite file, then
// serves every accepted TCP connection on its own background thread.
if (args.Length < 2 || !int.TryParse(args[0], out var port))
{
    Console.Error.WriteLine("usage: SqlServer <port> <dataDir> [<Catalog>=<script.sql> ...]");
    return 2;
}
var dataDir = Path.GetFullPath(args[1]);
Directory.CreateDirectory(dataDir);

foreach (var arg in args.Skip(2))
{
    var eq = arg.IndexOf('=');
    if (eq <= 0) { Console.Error.WriteLine($"expected <Catalog>=<script.sql>, got '{arg}'"); return 2; }
    try
    {
        using var db = Sql.Open(dataDir, arg[..eq]);
        foreach (var _ in Sql.Run(db, File.ReadAllText(arg[(eq + 1)..]), [])) { }
    }
    catch (Exception e)
    {
        Console.Error.WriteLine($"{arg}: {e.Message}");
        return 1;
    }
}

var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"listening on 127.0.0.1:{port}");
while (true)
{
    var client = listener.AcceptTcpClient();
    new Thread(() => new TdsSession(client, dataDir).Run()) { IsBackground = true }.Start();
}

enum Kind { Bit, Int, BigInt, Float, Text, Binary }

/// <summary>One statement's outcome: a result set (Names/Kinds/Rows), or just the rows affected (-1: not counted).</summary>
sealed record Result(string[]? Names, Kind[]? Kinds, List<object[]>? Rows, int Affected);

static partial class Sql
{
    public static SqliteConnection Open(string dataDir, string catalog)
    {
        if (!SafeName().IsMatch(catalog)) throw new ArgumentException($"bad database name '{catalog}'");
        // An unknown catalog becomes a new empty SQLite file, because the connection's default
        // mode creates missing files, whereas SQL Server refuses a login to a database that does
        // not exist.
        var db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Path.Combine(dataDir, catalog + ".db") }.ToString());
        db.Open();
        using var wal = db.CreateCommand();
        wal.CommandText = "PRAGMA journal_mode=WAL";
        wal.ExecuteNonQuery();
        return db;
    }

    /// <summary>Runs a T-SQL batch statement by statement; throws at the first failing one.</summary>
    public static IEnumerable<Result> Run(SqliteConnection db, string sql, IReadOnlyList<(string Name, object? Value)> parameters)
    {
        // Statements run one by one, so the ones before a failing statement stay done; SQL Server
        // compiles a whole batch first and runs none of it on a syntax error.
        foreach (var text in Split(sql))
        {
            using var cmd = db.CreateCommand();
            cmd.CommandText = text;
            foreach (var (name, value) in parameters) cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
            using var reader = cmd.ExecuteReader();
            var sets = 0;
            do
            {
                if (reader.FieldCount == 0) continue;
                var n = reader.FieldCount;
                var names = Enumerable.Range(0, n).Select(reader.GetName).ToArray();
                var declared = Enumerable.Range(0, n).Select(i => reader.GetDataTypeName(i)).ToArray();
                var rows = new List<object[]>();
                while (reader.Read())
                {
                    var row = new object[n];
                    reader.GetValues(row);
                    rows.Add(row);
                }
                sets++;
                yield return new Result(names, Enumerable.Range(0, n).Select(i => Classify(declared[i], rows, i)).ToArray(), rows, -1);
            } while (reader.NextResult());
            if (sets == 0) yield return new Result(null, null, null, Dml().IsMatch(text) ? reader.RecordsAffected : -1);
        }
    }

    /// <summary>The TDS type for a column: from its declared type (SQLite reports the storage class where none is declared), checked against its values.</summary>
    static Kind Classify(string declared, List<object[]> rows, int i)
    {
        var d = declared.ToLowerInvariant();
        var values = rows.Select(r => r[i]).Where(v => v is not DBNull).ToList();
        var kind = d.Contains("bit") || d.Contains("bool") ? Kind.Bit
            : d.Contains("bigint") ? Kind.BigInt
            : d.Contains("int") ? Kind.Int
            : d.Contains("char") || d.Contains("text") || d.Contains("clob") ? Kind.Text
            : d.Contains("real") || d.Contains("floa") || d.Contains("doub") ? Kind.Float
            : values.Count > 0 && values.All(v => v is long) ? Kind.Int
            : values.Count > 0 && values.All(v => v is long or double) ? Kind.Float
            : values.Count > 0 && values.All(v => v is byte[]) ? Kind.Binary
            : Kind.Text;
        if (kind == Kind.Int && values.Any(v => v is long l && (l < int.MinValue || l > int.MaxValue))) kind = Kind.BigInt;
        var fits = kind switch
        {
            Kind.Bit or Kind.Int or Kind.BigInt => values.All(v => v is long),
            Kind.Float => values.All(v => v is long or double),
            Kind.Binary => values.All(v => v is byte[]),
            _ => true,
        };
        return fits ? kind : Kind.Text;
    }

    public static string AsText(object v) => v is byte[] b ? Convert.ToHexString(b) : Convert.ToString(v, CultureInfo.InvariantCulture) ?? "";

    /// <summary>Splits at ';' and GO lines outside strings, quoted names and comments; drops comments and the N of N'...'.</summary>
    static List<string> Split(string sql)
    {
        var statements = new List<string>();
        var sb = new StringBuilder();
        void Flush()
        {
            if (sb.ToString().Trim() is { Length: > 0 } s) statements.Add(s);
            sb.Clear();
        }
        for (var i = 0; i < sql.Length; i++)
        {
            var c = sql[i];
            var next = i + 1 < sql.Length ? sql[i + 1] : '\0';
            // GO ends a batch here, while SQL Server itself rejects GO as a syntax error; only
            // client tools split batches on it.
            if ((i == 0 || sql[i - 1] == '\n') && GoLine().Match(sql, i) is { Success: true } go)
            {
                Flush();
                i += go.Length - 1;
            }
            else if (c is 'N' or 'n' && next == '\'' && (i == 0 || !(char.IsLetterOrDigit(sql[i - 1]) || sql[i - 1] is '_' or '@' or '#' or '$')))
            {
                // the string itself comes next
            }
            else if (c is '\'' or '"' or '[' or '`')
            {
                var close = c == '[' ? ']' : c;
                var j = i + 1;
                while (j < sql.Length && !(sql[j] == close && (j + 1 == sql.Length || sql[j + 1] != close)))
                    j += sql[j] == close ? 2 : 1; // a doubled quote stands for itself
                j = Math.Min(j, sql.Length - 1);
                sb.Append(sql, i, j - i + 1);
                i = j;
            }
            else if (c == '-' && next == '-')
            {
                while (i + 1 < sql.Length && sql[i + 1] != '\n') i++;
            }
            else if (c == '/' && next == '*')
            {
                var end = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
                i = end < 0 ? sql.Length : end + 1;
                sb.Append(' ');
            }
            else if (c == ';') Flush();
            else sb.Append(c);
        }
        Flush();
        return statements;
    }

    [GeneratedRegex(@"\G[ \t]*GO[ \t]*(\r?\n|\z)", RegexOptions.IgnoreCase)]
    private static partial Regex GoLine();

    [GeneratedRegex(@"^(insert|update|delete|replace|with)\b", RegexOptions.IgnoreCase)]
    private static partial Regex Dml(); // SQLite reports the last DML's count again for other statements

    [GeneratedRegex(@"^[A-Za-z0-9_][A-Za-z0-9_. -]*$")]
    private static partial Regex SafeName();
}
