// Stand-in for Microsoft.Data.SqlClient.SqlConnectionStringBuilder (net48 build only):
// builds a SQL Server style connection string that SqlConnection hands on to MySqlConnector.
namespace Microsoft.Data.SqlClient;

public sealed class SqlConnectionStringBuilder
{
    public string DataSource { get; set; } = "";
    public string InitialCatalog { get; set; } = "";
    public string UserID { get; set; } = "";
    public string Password { get; set; } = "";
    public int ConnectTimeout { get; set; } = 15;
    public bool TrustServerCertificate { get; set; }

    public string ConnectionString =>
        $"Data Source={DataSource};Initial Catalog={InitialCatalog};User ID={UserID};Password={Password};Connect Timeout={ConnectTimeout};TrustServerCertificate={TrustServerCertificate}";
}
