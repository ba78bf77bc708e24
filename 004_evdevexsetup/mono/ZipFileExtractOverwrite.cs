using System.IO.Compression;

namespace EvdeVex.Setup;

/// <summary>
/// net48 has no ZipFile.ExtractToDirectory(source, destination, overwriteFiles); this is that
/// overload: every entry extracted under the destination, replacing files already there; an
/// entry whose path leads outside the destination stops the extraction.
/// </summary>
internal static class ZipFileExtractOverwrite
{
    extension(ZipFile)
    {
        public static void ExtractToDirectory(string sourceArchiveFileName, string destinationDirectoryName, bool overwriteFiles)
        {
            using var archive = ZipFile.OpenRead(sourceArchiveFileName);
            var root = Path.GetFullPath(destinationDirectoryName).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            foreach (var entry in archive.Entries)
            {
                var path = Path.GetFullPath(Path.Combine(destinationDirectoryName, entry.FullName));
                if (!(path + Path.DirectorySeparatorChar).StartsWith(root, StringComparison.Ordinal))
                    throw new IOException($"Zip entry '{entry.FullName}' would be extracted outside {destinationDirectoryName}.");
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
