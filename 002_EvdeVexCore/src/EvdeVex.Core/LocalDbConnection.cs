namespace EvdeVex.Core;

/// <summary>
/// Builds a SQL Server connection string from a section of MSHelp16.cnf.
/// </summary>
public static class LocalDbConnection
{
    /// <summary>
    /// Connection string for <paramref name="sectionName"/> ("Local"/"Common"/
    /// "Till") from the Host/DBName/User/Pswd keys of that section.
    /// Throws if the file or the named section doesn't exist.
    /// </summary>
    public static string GetConnectionString(string sectionName)
    {
        var cnfPath = LegacyConfigWriter.FilePath;
        if (!File.Exists(cnfPath))
        {
            throw new FileNotFoundException($"No local config found at {cnfPath} -- run Setup first");
        }

        // The file is read again on every call.
        var sections = GenesisConfigFile.Read(cnfPath);
        var section = sections.FirstOrDefault(s => string.Equals(s.Name, sectionName, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException($"No '{sectionName}' section in local config");

        // Key names must match exactly (case-sensitive), unlike the section name. A missing key
        // gives "", and the connection string is still built.
        string Get(string key) => section.Entries.FirstOrDefault(e => e.Key == key)?.Value ?? "";

        var builder = new Microsoft.Data.SqlClient.SqlConnectionStringBuilder
        {
            DataSource = Get("Host"),
            InitialCatalog = Get("DBName"),
            UserID = Get("User"),
            Password = Get("Pswd"),
            ConnectTimeout = 10,
            TrustServerCertificate = true,
        };

        return builder.ConnectionString;
    }
}
