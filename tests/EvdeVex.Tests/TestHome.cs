using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvdeVex.Tests;

/// <summary>
/// Points GenesisPaths' per-user folder at a fresh temporary folder (XDG_DATA_HOME, which
/// Mono reads for LocalApplicationData), never at the real user's files.
/// </summary>
public static class TestHome
{
    /// <summary>A new, empty per-user folder; returns GenesisPaths.UserBaseDir.</summary>
    public static string Reset()
    {
        var root = Path.Combine(Path.GetTempPath(), "evdevex-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", root);
        var userBase = EvdeVex.Core.GenesisPaths.UserBaseDir;
        Directory.CreateDirectory(userBase);
        return userBase;
    }
}
