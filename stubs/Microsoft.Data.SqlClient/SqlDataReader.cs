// Stand-in for Microsoft.Data.SqlClient.SqlDataReader (net48 build only): hands each
// call on to MySqlConnector's reader.
using MySqlConnector;

namespace Microsoft.Data.SqlClient;

public sealed class SqlDataReader : IDisposable, IAsyncDisposable
{
    private readonly MySqlDataReader _inner;

    internal SqlDataReader(MySqlDataReader inner) => _inner = inner;

    public int FieldCount => _inner.FieldCount;
    public int RecordsAffected => _inner.RecordsAffected;

    public string GetName(int ordinal) => _inner.GetName(ordinal);
    public object GetValue(int ordinal) => _inner.GetValue(ordinal);
    /// <summary>
    /// Any column type gives its ToString text here. The real GetString throws InvalidCastException
    /// for a non-string column.
    /// </summary>
    public string GetString(int ordinal) => _inner.GetValue(ordinal).ToString()!;
    public bool IsDBNull(int ordinal) => _inner.IsDBNull(ordinal);
    public Task<bool> IsDBNullAsync(int ordinal, CancellationToken ct = default) => _inner.IsDBNullAsync(ordinal, ct);
    public bool Read() => _inner.Read();
    public Task<bool> ReadAsync(CancellationToken ct = default) => _inner.ReadAsync(ct);
    public Task<bool> NextResultAsync(CancellationToken ct = default) => _inner.NextResultAsync(ct);

    public void Dispose() => _inner.Dispose();
    public ValueTask DisposeAsync() => new(_inner.DisposeAsync());
}
