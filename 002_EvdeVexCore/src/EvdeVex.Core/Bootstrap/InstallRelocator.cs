using System.ComponentModel;
using System.Diagnostics;

namespace EvdeVex.Core.Bootstrap;

/// <summary>
/// Relocates the app out of wherever a release zip was extracted into the
/// real install dir (<see cref="GenesisPaths.InstallDir"/>), then
/// relaunches the tray from there -- so autostart and shortcuts all point
/// at one stable location instead of whatever folder the zip was
/// extracted to. The data dir (<c>GenesisPaths.UserBaseDir</c>) is not
/// moved.
/// </summary>
public static class InstallRelocator
{
    private const string TrayExeName = "EvdeVex.Tray.exe";
    private const string LauncherExeName = "EvdeVex.Launcher.exe";

    /// <summary>
    /// True only when this process is <b>not</b> already running from the
    /// install dir.
    /// </summary>
    public static bool NeedsRelocation() =>
        !string.Equals(
            AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar),
            GenesisPaths.InstallDir.TrimEnd(Path.DirectorySeparatorChar),
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns <c>false</c> when already running from
    /// <see cref="GenesisPaths.InstallDir"/> itself (after re-asserting
    /// shortcuts/autostart). Otherwise stops any tray/launcher still
    /// running from the existing install, copies the whole app folder into
    /// <see cref="GenesisPaths.InstallDir"/> via a staging dir, recreates
    /// shortcuts/autostart pointing at the new location, starts a tray
    /// process from there, and returns <c>true</c> so the caller can exit.
    /// Anything that throws makes it return <c>false</c> and the app keeps
    /// running in-place -- relocation is best-effort.
    /// </summary>
    public static bool RelocateAndRelaunchIfNeeded(Action<string>? onProgress = null)
    {
        void Report(string message)
        {
            FileLogger.Log("InstallRelocator: " + message);
            onProgress?.Invoke(message);
        }

        // The trim lets "C:\X\" (BaseDirectory usually ends with a separator) match "C:\X". The
        // comparison ignores case, as Windows paths do.
        string currentDir = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        string installDir = GenesisPaths.InstallDir.TrimEnd(Path.DirectorySeparatorChar);
        if (string.Equals(currentDir, installDir, StringComparison.OrdinalIgnoreCase))
        {
            // Already running from the right place. Re-asserts
            // shortcuts/autostart on every such launch as a cheap
            // self-heal.
            try
            {
                EnsureShortcutsAndAutostart(Path.Combine(installDir, TrayExeName), Path.Combine(installDir, LauncherExeName));
            }
            catch (Exception ex)
            {
                FileLogger.Log("InstallRelocator: EnsureShortcutsAndAutostart failed on the already-installed fast path, continuing to start normally. " + ex.Message);
            }
            return false;
        }

        try
        {
            GenesisPaths.EnsureBaseDirWritable();

            // An install dir that exists but is empty counts as a fresh install, so no processes
            // are stopped for it.
            bool existingInstall = Directory.Exists(installDir) && Directory.EnumerateFileSystemEntries(installDir).Any();
            Report(existingInstall ? "Updating install at " + installDir + "..." : "Installing to " + installDir + "...");
            if (existingInstall)
            {
                // Running executables keep their files locked. They must be gone before the Move
                // of installDir below, or the swap fails.
                StopRunningInstancesAt(installDir, Report);
            }

            // Stage the new version next to the install dir, validate, and
            // only then swap it in, so a copy that fails partway never
            // leaves the install broken.
            string staging = installDir + ".staging";
            // Leftovers from an interrupted earlier run are wiped so stale files never mix into
            // the new copy.
            if (Directory.Exists(staging))
            {
                Directory.Delete(staging, recursive: true);
            }
            Directory.CreateDirectory(staging);

            Report("Copying files...");
            CopyDirectory(currentDir, staging);

            string stagedTray = Path.Combine(staging, TrayExeName);
            string stagedLauncher = Path.Combine(staging, LauncherExeName);
            string stagedCore = Path.Combine(staging, "EvdeVex.Core.dll");
            // The launcher is required in the staged copy only if the source folder has one. A
            // package without it still relocates.
            bool launcherExpected = File.Exists(Path.Combine(currentDir, LauncherExeName));
            bool copyComplete = File.Exists(stagedTray)
                && File.Exists(stagedCore)
                && (!launcherExpected || File.Exists(stagedLauncher));
            if (!copyComplete)
            {
                Directory.Delete(staging, recursive: true);
                Report("relocation copy incomplete (one or more of EvdeVex.Tray.exe, "
                    + "EvdeVex.Launcher.exe, EvdeVex.Core.dll missing from staged copy) — "
                    + "continuing to run in-place, existing install (if any) left untouched.");
                return false;
            }

            // The current install is moved aside rather than deleted, so the catch below can move
            // it back if the swap fails.
            string oldDir = installDir + ".old";
            if (Directory.Exists(oldDir))
            {
                Directory.Delete(oldDir, recursive: true);
            }
            if (Directory.Exists(installDir))
            {
                Directory.Move(installDir, oldDir);
            }
            try
            {
                Directory.Move(staging, installDir);
            }
            catch
            {
                // Put the old version back, so a swap that fails never leaves no install at all.
                if (Directory.Exists(oldDir) && !Directory.Exists(installDir))
                {
                    Directory.Move(oldDir, installDir);
                }
                throw;
            }
            // By this point the swap is committed. A failed delete only leaves the .old folder
            // behind, and the next run removes it before moving.
            if (Directory.Exists(oldDir))
            {
                // clean up the old version now that the swap succeeded, so
                // the machine isn't left holding duplicate copies.
                try
                {
                    Directory.Delete(oldDir, recursive: true);
                }
                catch (Exception ex)
                {
                    FileLogger.Log("InstallRelocator: couldn't clean up " + oldDir + " after a successful swap (non-fatal): " + ex.Message);
                }
            }

            string newTray = Path.Combine(installDir, TrayExeName);
            string newLauncher = Path.Combine(installDir, LauncherExeName);

            Report("Creating shortcuts...");
            Report("Setting up autostart...");
            // Both progress messages are reported before this one call, which does both jobs.
            EnsureShortcutsAndAutostart(newTray, newLauncher);

            Report("Starting EvdeVex...");
            // Returning true tells the caller to exit, so only the relaunched tray keeps running.
            Process.Start(new ProcessStartInfo(newTray) { WorkingDirectory = installDir, UseShellExecute = true });
            return true;
        }
        catch (Exception ex)
        {
            Report("relocation failed, continuing to run in-place. " + ex.Message);
            // This also catches failures after the swap, such as Process.Start throwing. The app
            // then runs in-place even though installDir may already hold the new copy.
            return false;
        }
    }

    /// <summary>
    /// Kills any tray/launcher process whose executable lives under
    /// <paramref name="installDir"/>, so its files can be replaced, then
    /// waits briefly for each to exit.
    /// </summary>
    private static void StopRunningInstancesAt(string installDir, Action<string> report)
    {
        string[] processNames = { "EvdeVex.Tray", "EvdeVex.Launcher" };
        var stopped = new List<Process>();
        foreach (string name in processNames)
        {
            foreach (Process process in Process.GetProcessesByName(name))
            {
                try
                {
                    // Reading MainModule can throw for a process in another session. That case
                    // lands in the UnauthorizedAccessException/Win32Exception branch.
                    string? exePath = process.MainModule?.FileName;
                    if (exePath == null
                        || !Path.GetFullPath(exePath).StartsWith(installDir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    report($"stopping running {name} (pid {process.Id}) at old install location before replacing it...");
                    process.Kill();
                    stopped.Add(process);
                }
                catch (Exception ex) when (ex is UnauthorizedAccessException || ex is Win32Exception)
                {
                    report($"{name} (pid {process.Id}) appears to be running under a different Windows session and could not be stopped -- ask that user to close EvdeVex first, then try again. ({ex.Message})");
                }
                catch (Exception ex)
                {
                    report($"could not stop {name} (pid {process.Id}): {ex.Message} -- continuing anyway");
                }
                finally
                {
                    // Killed processes are kept undisposed for the wait loop below. Every other
                    // process is released here.
                    if (!stopped.Contains(process))
                    {
                        process.Dispose();
                    }
                }
            }
        }

        foreach (Process process in stopped)
        {
            try
            {
                // Waits at most 5000 ms per process. The result is not checked, so a slow exit can
                // still hold file locks during the move.
                process.WaitForExit(5000);
            }
            catch
            {
                // best-effort wait
            }
            finally
            {
                process.Dispose();
            }
        }
    }

    /// <summary>
    /// Points the 'EvdeVex' desktop shortcut and login autostart at
    /// the tray, and the 'GenesisLaunch' desktop shortcut at the launcher,
    /// for whichever of the two executables exists.
    /// </summary>
    private static void EnsureShortcutsAndAutostart(string trayPath, string launcherPath)
    {
        // Autostart follows the tray only. The launcher gets a shortcut and nothing else.
        if (File.Exists(trayPath))
        {
            ShortcutHelper.CreateDesktopShortcut("EvdeVex", trayPath);
            AutostartManager.Register(trayPath);
        }

        if (File.Exists(launcherPath))
        {
            ShortcutHelper.CreateDesktopShortcut("GenesisLaunch", launcherPath);
        }
    }

    /// <summary>
    /// Plain directory copy, preserving nested subdirectories.
    /// </summary>
    private static void CopyDirectory(string sourceDir, string destDir)
    {
        // Directories are created first, so empty subdirectories are copied too.
        foreach (string dir in Directory.GetDirectories(sourceDir, "*", SearchOption.AllDirectories))
        {
            string rel = Path.GetRelativePath(sourceDir, dir);
            Directory.CreateDirectory(Path.Combine(destDir, rel));
        }

        foreach (string file in Directory.GetFiles(sourceDir, "*", SearchOption.AllDirectories))
        {
            string rel = Path.GetRelativePath(sourceDir, file);
            string dest = Path.Combine(destDir, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            File.Copy(file, dest, overwrite: true);
            // an extracted zip's files can still carry Zone.Identifier
            // (Mark of the Web) -- strip it so the tray isn't blocked when
            // it's launched from here.
            RemoveMarkOfTheWeb(dest);
        }
    }

    /// <summary>
    /// Silent best-effort removal of the <c>Zone.Identifier</c> alternate
    /// data stream (the Mark of the Web).
    /// </summary>
    private static void RemoveMarkOfTheWeb(string filePath)
    {
        try
        {
            // Appending ":Zone.Identifier" names the alternate data stream, not the file itself.
            // Deleting it leaves the file's contents intact.
            File.Delete(filePath + ":Zone.Identifier");
        }
        catch
        {
            // best-effort, a file that was never flagged is fine
        }
    }
}
