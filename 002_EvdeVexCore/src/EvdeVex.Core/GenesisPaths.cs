/*
 * Computes fixed filesystem locations under two roots: the machine-wide BaseDir under
 * CommonApplicationData and the per-user UserBaseDir under LocalApplicationData. Every property is
 * an expression body, so each read builds its path again and nothing is cached. Most members only
 * return paths and leave creating folders to callers. EnsureBaseDirWritable is the exception: it
 * creates BaseDir and widens its permissions so every local user can write there.
 */
namespace EvdeVex.Core;

/// <summary>
/// Central list of filesystem locations Genesis uses, so every app agrees on
/// exactly where the same file lives.
/// </summary>
public static class GenesisPaths
{
    public static string BaseDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Genesis");

    /// <summary>
    /// Current, Previous, Update and RelayCache all sit directly under this folder.
    /// </summary>
    private static string AppsDir => Path.Combine(BaseDir, "Apps");
    public static string CurrentAppsDir => Path.Combine(AppsDir, "Current");
    public static string PreviousAppsDir => Path.Combine(AppsDir, "Previous");
    public static string UpdateAppsDir => Path.Combine(AppsDir, "Update");

    public static string RelayCacheDir => Path.Combine(AppsDir, "RelayCache");

    /// <summary>
    /// The version passes through SanitizeForFileName first, so "1.2/3" gives "EvdeVex-v1.2_3.zip"
    /// inside RelayCacheDir.
    /// </summary>
    public static string RelayCachedSelfUpdatePath(string version) =>
        Path.Combine(RelayCacheDir, $"EvdeVex-v{SanitizeForFileName(version)}.zip");

    /// <summary>
    /// Characters are replaced one for one, so the length never changes. For example, "a/b" becomes
    /// "a_b", because '/' is an invalid file-name character on every platform .NET supports.
    /// </summary>
    public static string SanitizeForFileName(string value) =>
        new string(value.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());

    /// <summary>
    /// The name is given without extension and ".exe" is appended. For example, "Launcher" resolves
    /// to Current\Launcher.exe.
    /// </summary>
    public static string ExecutablePath(string exeName) => Path.Combine(CurrentAppsDir, $"{exeName}.exe");

    /// <summary>
    /// Creates BaseDir and grants the built-in Users group read/write/delete
    /// rights on it, inherited by subfolders and files. Failures are ignored.
    /// </summary>
    public static void EnsureBaseDirWritable()
    {
        try
        {
            // The directory must exist before GetAccessControl can read its ACL.
            Directory.CreateDirectory(BaseDir);
            var dirInfo = new DirectoryInfo(BaseDir);
            var security = dirInfo.GetAccessControl();
            // The Users group is identified by its well-known SID rather than by name, so the rule
            // works on any system language. CreateFiles and AppendData share their values with
            // WriteData and CreateDirectories, so this grant also allows writing file contents and
            // making subfolders. The inheritance flags carry the rule down to existing and future
            // children. Change-permissions and take-ownership rights are not granted.
            var rule = new System.Security.AccessControl.FileSystemAccessRule(
                new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.BuiltinUsersSid, null),
                System.Security.AccessControl.FileSystemRights.ListDirectory
                | System.Security.AccessControl.FileSystemRights.CreateFiles
                | System.Security.AccessControl.FileSystemRights.AppendData
                | System.Security.AccessControl.FileSystemRights.ReadExtendedAttributes
                | System.Security.AccessControl.FileSystemRights.WriteExtendedAttributes
                | System.Security.AccessControl.FileSystemRights.ExecuteFile
                | System.Security.AccessControl.FileSystemRights.ReadAttributes
                | System.Security.AccessControl.FileSystemRights.WriteAttributes
                | System.Security.AccessControl.FileSystemRights.Delete
                | System.Security.AccessControl.FileSystemRights.ReadPermissions
                | System.Security.AccessControl.FileSystemRights.Synchronize,
                System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit,
                System.Security.AccessControl.PropagationFlags.None,
                System.Security.AccessControl.AccessControlType.Allow);
            security.AddAccessRule(rule);
            // Writing the ACL back requires the right to change permissions on BaseDir. Without
            // it, this throws and the catch below swallows the error, leaving the directory
            // created but unchanged.
            dirInfo.SetAccessControl(security);
        }
        catch
        {
            // Non-fatal: if this fails, the caller's own operation will fail with its own,
            // more specific error anyway.
        }
    }

    public static string InstalledPrereqsPath => Path.Combine(BaseDir, "installed-prereqs.json");

    public static string ToolsDir => Path.Combine(BaseDir, "Tools");

    // Per-user folder — separate from the machine-wide BaseDir above.
    public static string UserBaseDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Genesis");

    public static string InstallDir => Path.Combine(BaseDir, "EvdeVex");

    /// <summary>
    /// From here on, paths are per-user under UserBaseDir. InstallDir, InstalledPrereqsPath and
    /// ToolsDir above are shared machine-wide under BaseDir.
    /// </summary>
    public static string ManifestPath => Path.Combine(UserBaseDir, "manifest.json");
    public static string WhatsNewDir => Path.Combine(UserBaseDir, "whats-new");
    public static string WhatsNewMediaDir => Path.Combine(WhatsNewDir, "media");
    public static string WhatsNewJsonPath => Path.Combine(WhatsNewDir, "whats-new.json");
    public static string InboxPath => Path.Combine(UserBaseDir, "inbox.json");

    public static string CredentialPath => Path.Combine(UserBaseDir, "credential.dat");

    public static string DbConnectionOverridePath => Path.Combine(UserBaseDir, "db-override.dat");

    /// <summary>
    /// Per-user diagnostic log written by <see cref="FileLogger"/>.
    /// </summary>
    public static string LogFilePath =>
        Path.Combine(UserBaseDir, "evdevex.log");

    public static string LauncherPreferencesPath => Path.Combine(UserBaseDir, "launcher-preferences.json");
    public static string SettingsPath => Path.Combine(UserBaseDir, "settings.json");
    public static string RelayTokenPath => Path.Combine(UserBaseDir, "relay-token.dat");
    public static string RelayCertificatePath => Path.Combine(UserBaseDir, "relay-cert.dat");
    public static string RefreshRequestPath => Path.Combine(UserBaseDir, "refresh-request.flag");

    public static string LauncherCommandPath => Path.Combine(UserBaseDir, "launcher-command.flag");
}
