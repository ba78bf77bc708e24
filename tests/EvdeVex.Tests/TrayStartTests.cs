/*
 * Copies the built tray app to a download folder, runs it under Mono and checks that it installs
 * itself into GenesisPaths.InstallDir and writes a machine uninstall registry entry. The installed
 * copy is then run with --uninstall, and the test checks that the entry and the credential file
 * are gone. The helpers find the build output and start children carrying the test's
 * XDG_DATA_HOME. They then find that installed tray through /proc by its command line and that
 * variable, and kill it.
 */
using System.Diagnostics;
using EvdeVex.Core;
using Microsoft.Win32;
using Xunit;

namespace EvdeVex.Tests;

public class TrayStartTests
{
    /// <summary>
    /// The absence of this key after the uninstall run is what proves the entry was removed.
    /// </summary>
    const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\EvdeVex";

    /// <summary>The app folder the build made (out/app/net48), found above the test's own folder.</summary>
    internal static string AppFolder()
    {
        // Climbs from the test binaries' folder through each parent and throws once the root is
        // passed without a match.
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
        {
            var app = Path.Combine(dir.FullName, "out", "app", "net48");
            if (File.Exists(Path.Combine(app, "EvdeVex.Tray.exe"))) return app;
        }
        throw new DirectoryNotFoundException("out/app/net48 with EvdeVex.Tray.exe");
    }

    /// <summary>Runs a net48 exe under Mono with this test's per-user folder; returns the process.</summary>
    internal static Process StartMono(string exe, string arguments = "", string? tempDir = null)
    {
        // The exe path is quoted so that spaces survive. The arguments are appended as given.
        var start = new ProcessStartInfo("mono", $"\"{exe}\" {arguments}") { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe)! };
        // StopInstalledTray later matches on this variable when it picks the child's process.
        start.EnvironmentVariables["XDG_DATA_HOME"] = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        if (tempDir is not null) start.EnvironmentVariables["TMPDIR"] = tempDir;
        return Process.Start(start)!;
    }

    /// <summary>Waits for the Tray started from the install dir with this test's per-user folder; stops it.</summary>
    internal static bool StopInstalledTray()
    {
        // Entries in /proc environ are separated by NUL, so the trailing "\0" makes the whole
        // value match. For example, "/t/home" will not match "/t/home2".
        var marker = "XDG_DATA_HOME=" + Environment.GetEnvironmentVariable("XDG_DATA_HOME") + "\0";
        var installedTray = Path.Combine(GenesisPaths.InstallDir, "EvdeVex.Tray.exe");
        // 300 rounds with a 200 ms pause poll for roughly a minute before giving up.
        for (var i = 0; i < 300; i++)
        {
            // Only the numeric entries in /proc are process IDs.
            foreach (var proc in Directory.GetDirectories("/proc").Where(d => int.TryParse(Path.GetFileName(d), out _)))
            {
                try
                {
                    // Both checks must hold, so a tray from the install dir with a different
                    // XDG_DATA_HOME is left alone.
                    if (File.ReadAllText(Path.Combine(proc, "cmdline")).Contains(installedTray)
                        && File.ReadAllText(Path.Combine(proc, "environ")).Contains(marker))
                    {
                        var tray = Process.GetProcessById(int.Parse(Path.GetFileName(proc)));
                        Thread.Sleep(3000); // let it register and open its window first
                        tray.Kill();
                        tray.WaitForExit(5000);
                        return true;
                    }
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
            Thread.Sleep(200);
        }
        return false;
    }

    [Fact]
    public void Tray_run_elsewhere_installs_itself_registers_the_uninstall_entry_and_uninstall_removes_it()
    {
        var home = TestHome.Reset();
        // Clears any earlier registration so the registry assertion reflects only this run.
        WindowsUninstallRegistration.Unregister();
        // The download folder sits beside the test home, outside the install dir.
        var elsewhere = Path.Combine(Path.GetDirectoryName(home)!, "download");
        Directory.CreateDirectory(elsewhere);
        foreach (var file in Directory.GetFiles(AppFolder()))
            File.Copy(file, Path.Combine(elsewhere, Path.GetFileName(file)));

        // The first run is expected to exit, leaving a tray started from the install dir for
        // StopInstalledTray to find.
        using (var first = StartMono(Path.Combine(elsewhere, "EvdeVex.Tray.exe")))
            Assert.True(first.WaitForExit(60000));
        Assert.True(StopInstalledTray());

        var installedTray = Path.Combine(GenesisPaths.InstallDir, "EvdeVex.Tray.exe");
        Assert.True(File.Exists(installedTray));
        using (var key = Registry.LocalMachine.OpenSubKey(UninstallKey))
            Assert.Equal($"\"{installedTray}\" --uninstall", key!.GetValue("UninstallString"));

        // A dummy credential file makes its deletion by the uninstall observable.
        File.WriteAllText(GenesisPaths.CredentialPath, "x");
        using (var uninstall = StartMono(installedTray, "--uninstall"))
            Assert.True(uninstall.WaitForExit(60000));
        Assert.Null(Registry.LocalMachine.OpenSubKey(UninstallKey));
        Assert.False(File.Exists(GenesisPaths.CredentialPath));
    }
}
