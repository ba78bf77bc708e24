namespace EvdeVex.Tray;

/// <summary>
/// net48 stand-in for the .NET generator's ApplicationConfiguration: visual styles and
/// GDI+ text rendering, as the generated Initialize() does.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
