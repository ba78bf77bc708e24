namespace EvdeVex.Core.Identity;

/// <summary>
/// This machine's GenesisUuid: a GUID made once per machine and kept under
/// <see cref="GenesisPaths.BaseDir"/>, so every later Setup, Repair or reinstall
/// presents the same identity to Brain Portal.
/// </summary>
public static class GenesisIdentity
{
    public static string IdentityPath => Path.Combine(GenesisPaths.BaseDir, "genesis-uuid.txt");

    public static string GetOrCreateGenesisUuid()
    {
        if (File.Exists(IdentityPath))
        {
            var stored = File.ReadAllText(IdentityPath).Trim();
            if (Guid.TryParse(stored, out _))
            {
                return stored;
            }
            FileLogger.Log("GenesisIdentity: genesis-uuid.txt is not a GUID, making a new identity.");
        }

        GenesisPaths.EnsureBaseDirWritable();
        var uuid = Guid.NewGuid().ToString();
        AtomicFile.WriteAllText(IdentityPath, uuid);
        return uuid;
    }
}
