using System.Reflection;

namespace EvdeVex.Core;

/// <summary>
/// Runtime source of the build version shown to users: the assembly's
/// informational version without any <c>+commit</c> suffix, falling back to
/// the three-part assembly version.
/// </summary>
public static class AppVersionInfo
{
    /// <summary>
    /// Resolved once, on first access, and then kept for the rest of the process.
    /// </summary>
    public static string Current { get; } = ResolveVersion();

    private static string ResolveVersion()
    {
        // This is the assembly holding this class, not the entry executable, so every app reports
        // the Core build's version.
        var assembly = Assembly.GetExecutingAssembly();

        // The shown value, with any +hash suffix trimmed.
        var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(informational))
        {
            var plusIndex = informational.IndexOf('+');
            return plusIndex >= 0 ? informational[..plusIndex] : informational;
        }

        // Fallback when no informational version attribute is present.
        return assembly.GetName().Version?.ToString(3) ?? "0.0.0";
    }
}
