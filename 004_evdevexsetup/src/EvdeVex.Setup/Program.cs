using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Windows.Forms;

namespace EvdeVex.Setup;

/// <summary>
/// The tiny launcher for EvdeVex-Setup.exe. Everything needed to actually
/// install (EvdeVex.Tray.exe plus its companion files) is embedded inside
/// THIS executable as one .zip resource, see payload.zip.
///
/// It extracts itself to a temp folder on every run and then simply starts the
/// extracted EvdeVex.Tray.exe, which does the actual installation. This
/// file's only job is to be one downloadable .exe.
/// </summary>
internal static class Program
{
    [STAThread]
    private static void Main()
    {
        try
        {
            string installDir = Path.Combine(Path.GetTempPath(), "EvdeVexInstall");
            if (Directory.Exists(installDir))
            {
                try { Directory.Delete(installDir, true); } catch { /* leftover from an interrupted earlier run -- ExtractToDirectory below will simply overwrite the same file names */ }
            }

            Directory.CreateDirectory(installDir);

            using (Stream? payload = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip")
                ?? throw new InvalidOperationException("This build of EvdeVex-Setup.exe has no install payload embedded in it. This should never happen for a build published by CI -- please contact support."))
            {
                string zipPath = Path.Combine(installDir, "payload.zip");
                using (FileStream fileStream = File.Create(zipPath))
                {
                    payload.CopyTo(fileStream);
                }

                string extractDir = Path.Combine(installDir, "extracted");
                ZipFile.ExtractToDirectory(zipPath, extractDir, overwriteFiles: true);

                string tray = Path.Combine(extractDir, "EvdeVex.Tray.exe");
                if (!File.Exists(tray))
                {
                    throw new FileNotFoundException("EvdeVex.Tray.exe was not found after extracting the setup payload -- the download may be corrupt.", tray);
                }

                ProcessStartInfo startInfo = new(tray)
                {
                    WorkingDirectory = extractDir,
                    UseShellExecute = true
                };
                Process.Start(startInfo);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "EvdeVex setup could not start:\n\n" + ex.Message + "\n\nPlease contact your Genesis contact for support.",
                "EvdeVex Setup",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
    }
}
