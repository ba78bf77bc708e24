namespace EvdeVex;

/// <summary>
/// net48 only: what the .NET Windows Forms generator emits as ApplicationConfiguration,
/// for the Launcher's and the Tray's Program.Main (namespace EvdeVex encloses both).
/// </summary>
public static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
