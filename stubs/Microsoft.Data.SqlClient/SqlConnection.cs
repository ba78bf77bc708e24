// Stand-in for Microsoft.Data.SqlClient.SqlConnection (net48 build only): maps the SQL
// Server connection string onto MySqlConnector, so MariaDB stands in for SQL Server here
// (Data Source/Server -> server, "host,port" -> port, Initial Catalog -> database).
using MySqlConnector;

namespace Microsoft.Data.SqlClient;

public sealed class SqlConnection : IDisposable, IAsyncDisposable
{
    internal readonly MySqlConnection Inner;

    public SqlConnection(string connectionString)
    {
        Inner = new MySqlConnection(ToMySql(connectionString));
    }

    public void Open() => Inner.Open();

    public Task OpenAsync(CancellationToken ct = default) => Inner.OpenAsync(ct);

    public SqlCommand CreateCommand() => new() { Connection = this };

    public void Dispose() => Inner.Dispose();

    public ValueTask DisposeAsync() => new(Inner.DisposeAsync());

    internal static string ToMySql(string connectionString)
    {
        var mysql = new MySqlConnectionStringBuilder();
        foreach (var part in connectionString.Split(';'))
        {
            var eq = part.IndexOf('=');
            if (eq <= 0) continue;
            var key = part.Substring(0, eq).Trim().ToLowerInvariant();
            var value = part.Substring(eq + 1).Trim();
            switch (key)
            {
                case "data source":
                case "server":
                    var host = value.Split('\\')[0];
                    var comma = host.IndexOf(',');
                    if (comma > 0)
                    {
                        mysql.Port = uint.Parse(host.Substring(comma + 1));
                        host = host.Substring(0, comma);
                    }
                    mysql.Server = host.Equals("localhost", StringComparison.OrdinalIgnoreCase) || host == "." ? "127.0.0.1" : host;
                    break;
                case "initial catalog":
                case "database":
                    mysql.Database = value;
                    break;
                case "user id":
                case "uid":
                    mysql.UserID = value;
                    break;
                case "password":
                case "pwd":
                    mysql.Password = value;
                    break;
                case "connect timeout":
                case "connection timeout":
                    mysql.ConnectionTimeout = uint.Parse(value);
                    break;
            }
        }
        // SQL Server puts a login with no Initial Catalog into its default database; the
        // Genesis host logins default to GenesisCommon (see ClassicDbPickerControl).
        if (string.IsNullOrEmpty(mysql.Database))
            mysql.Database = "GenesisCommon";
        mysql.SslMode = MySqlSslMode.None;
        mysql.AllowUserVariables = true;
        return mysql.ConnectionString;
    }
}
