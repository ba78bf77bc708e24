using Microsoft.Data.SqlClient;

namespace EvdeVex.Core;

/// <summary>
/// Checks whether a SQL Server database can be opened with the given
/// credentials (10 s connect timeout, returns a bool only).
/// </summary>
public static class LegacyDbConnectionValidator
{
    /// <summary>
    /// Every failure gives false, so callers can't tell a wrong password from an unreachable host.
    /// </summary>
    public static async Task<bool> CanConnectAsync(
        string host,
        string dbName,
        string user,
        string password,
        CancellationToken ct = default)
    {
        var builder = new SqlConnectionStringBuilder
        {
            DataSource = host,
            InitialCatalog = dbName,
            UserID = user,
            Password = password,
            ConnectTimeout = 10,
            TrustServerCertificate = true,
        };

        // Cancellation also lands in the catch, so a cancelled check returns false instead of
        // throwing.
        try
        {
            await using var conn = new SqlConnection(builder.ConnectionString);
            await conn.OpenAsync(ct);
            return true;
        }
        catch
        {
            // Network error, timeout, or auth failure — all reported as false.
            return false;
        }
    }
}
