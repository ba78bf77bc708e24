// Stand-in for Microsoft.Data.SqlClient.SqlCommand (net48 build only): runs the command
// through MySqlConnector after rewriting the T-SQL that MariaDB does not take
// ([brackets], WITH (NOLOCK), the dbo. schema prefix).
using System.Data;
using System.Text.RegularExpressions;
using MySqlConnector;

namespace Microsoft.Data.SqlClient;

public sealed class SqlCommand : IDisposable, IAsyncDisposable
{
    private readonly MySqlCommand _inner = new();

    public SqlCommand() => Parameters = new SqlParameterCollection(_inner.Parameters);

    public SqlCommand(string commandText, SqlConnection connection) : this()
    {
        CommandText = commandText;
        Connection = connection;
    }

    public string CommandText { get; set; } = "";
    public CommandType CommandType { get; set; } = CommandType.Text;
    public int CommandTimeout { get; set; } = 30;
    public SqlConnection? Connection { get; set; }
    public SqlParameterCollection Parameters { get; }

    public int ExecuteNonQuery() => Prepare().ExecuteNonQuery();

    public Task<int> ExecuteNonQueryAsync(CancellationToken ct = default) => Prepare().ExecuteNonQueryAsync(ct);

    public Task<object?> ExecuteScalarAsync(CancellationToken ct = default) => Prepare().ExecuteScalarAsync(ct);

    public SqlDataReader ExecuteReader() => new(Prepare().ExecuteReader());

    public async Task<SqlDataReader> ExecuteReaderAsync(CancellationToken ct = default) => new(await Prepare().ExecuteReaderAsync(ct));

    public void Dispose() => _inner.Dispose();

    public ValueTask DisposeAsync() => new(_inner.DisposeAsync());

    private MySqlCommand Prepare()
    {
        _inner.Connection = Connection?.Inner;
        _inner.CommandType = CommandType;
        _inner.CommandTimeout = CommandTimeout;
        // The real SqlCommand sends CommandText to the server unchanged. Here a rewritten copy is
        // built on every execution, and CommandText keeps the original T-SQL.
        _inner.CommandText = RewriteTSql(CommandText);
        return _inner;
    }

    /// <summary>T-SQL to MariaDB: [name] -> `name`, no table hints, no dbo. schema.</summary>
    internal static string RewriteTSql(string sql)
    {
        sql = Regex.Replace(sql, @"\s+WITH\s*\(\s*NOLOCK\s*\)", "", RegexOptions.IgnoreCase);
        sql = Regex.Replace(sql, @"\[dbo\]\.|\bdbo\.", "", RegexOptions.IgnoreCase);
        return Regex.Replace(sql, @"\[([^\]]*)\]", m => "`" + m.Groups[1].Value.Replace("`", "``") + "`");
    }
}

/// <summary>Stand-in for SqlParameterCollection: the AddWithValue the code calls.</summary>
public sealed class SqlParameterCollection
{
    private readonly MySqlParameterCollection _inner;

    internal SqlParameterCollection(MySqlParameterCollection inner) => _inner = inner;

    /// <summary>
    /// Returns nothing, whereas the real method returns the new SqlParameter. A null value is sent
    /// as DBNull.Value, where the real SqlClient treats null as a parameter not supplied.
    /// </summary>
    public void AddWithValue(string parameterName, object? value) => _inner.AddWithValue(parameterName, value ?? DBNull.Value);
}
