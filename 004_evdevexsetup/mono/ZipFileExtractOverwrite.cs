using System.IO.Compression;

namespace EvdeVex.Setup;

/// <summary>
/// net48 has no ZipFile.ExtractToDirectory(source, destination, overwriteFiles); this is that
/// overload: every entry extracted under the destination, replacing files already there.
/// </summary>
internal static class ZipFileExtractOverwrite
{
    extension(ZipFile)
    {
        public static void ExtractToDirectory(string sourceArchiveFileName, string destinationDirectoryName, bool overwriteFiles)
        {
            using var archive = ZipFile.OpenRead(sourceArchiveFileName);
            foreach (var entry in archive.Entries)
            {
                var path = Path.GetFullPath(Path.Combine(destinationDirectoryName, entry.FullName));
                if (entry.Name.Length == 0)
                {
                    Directory.CreateDirectory(path);
                    continue;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                entry.ExtractToFile(path, overwriteFiles);
            }
        }
    }
}
