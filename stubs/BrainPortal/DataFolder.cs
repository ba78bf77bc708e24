// Stand-in for Brain Portal / genesis-fast-api: the files it hands out, read from the data folder.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using EvdeVex.Core.Api;

namespace BrainPortal;

/// <summary>
/// Releases, prerequisites, requirement files, What's New posts and agent zips as files in the
/// data folder (layout in README). Sizes and SHA-256 are computed on each call; download URLs
/// are absolute /files/... URLs of this stand-in.
/// </summary>
public class DataFolder
{
    /// <summary>The top folders /files/ serves; portal.json is not among them.</summary>
    public static readonly string[] Served = { "releases", "prerequisites", "requirements", "whats-new", "agent", "uploads" };

    private readonly string _baseUrl;

    public DataFolder(string root, string baseUrl)
    {
        Root = Path.GetFullPath(root);
        _baseUrl = baseUrl;
    }

    public string Root { get; }

    public string FileUrl(string fullPath) =>
        _baseUrl + "/files/" + string.Join("/", Path.GetRelativePath(Root, fullPath).Split(Path.DirectorySeparatorChar).Select(Uri.EscapeDataString));

    /// <summary>The full path of a /files/ request, or null when it is outside the served folders or missing.</summary>
    public string? ServedPath(string relative)
    {
        var full = Path.GetFullPath(Path.Combine(Root, relative));
        var top = Path.GetRelativePath(Root, full).Split(Path.DirectorySeparatorChar)[0];
        return Served.Contains(top) && File.Exists(full) ? full : null;
    }

    /// <summary>releases/&lt;ExeName&gt;/&lt;version&gt;/&lt;ExeName&gt;.exe, the newest version of each; release.json beside it gives description and visible.</summary>
    public List<AssignedReleaseDto> AssignedReleases()
    {
        var list = new List<AssignedReleaseDto>();
        foreach (var appDir in SubDirs("releases"))
        {
            var exeName = Path.GetFileName(appDir);
            var newest = Directory.GetDirectories(appDir)
                .Where(d => File.Exists(Path.Combine(d, exeName + ".exe")))
                .OrderByDescending(d => VersionKey(Path.GetFileName(d)))
                .FirstOrDefault();
            if (newest is null)
                continue;
            var exe = Path.Combine(newest, exeName + ".exe");
            var info = ReadJson<ReleaseInfo>(Path.Combine(newest, "release.json")) ?? new ReleaseInfo();
            list.Add(new AssignedReleaseDto
            {
                ExeName = exeName,
                Version = Path.GetFileName(newest),
                Description = info.Description,
                Visible = info.Visible,
                DownloadUrl = FileUrl(exe),
                Sha256 = Sha256(exe),
            });
        }
        return list;
    }

    /// <summary>prerequisites/&lt;key&gt;/&lt;installer&gt;; prerequisite.json beside it gives display_name and arguments.</summary>
    public List<PrerequisiteDto> Prerequisites()
    {
        var list = new List<PrerequisiteDto>();
        foreach (var dir in SubDirs("prerequisites"))
        {
            var installer = Directory.GetFiles(dir).Where(f => Path.GetFileName(f) != "prerequisite.json").OrderBy(f => f).FirstOrDefault();
            if (installer is null)
                continue;
            var info = ReadJson<PrerequisiteInfo>(Path.Combine(dir, "prerequisite.json")) ?? new PrerequisiteInfo();
            list.Add(new PrerequisiteDto
            {
                Key = Path.GetFileName(dir),
                DisplayName = info.DisplayName ?? Path.GetFileName(dir),
                DownloadUrl = FileUrl(installer),
                Arguments = info.Arguments,
            });
        }
        return list;
    }

    /// <summary>requirements/&lt;key&gt;/&lt;file&gt;, or null when the key has no file.</summary>
    public RequirementFileDto? Requirement(string key)
    {
        var dir = Path.Combine(Root, "requirements", key);
        if (key.Contains('/') || key.Contains('\\') || key.StartsWith('.') || !Directory.Exists(dir))
            return null;
        var file = Directory.GetFiles(dir).OrderBy(f => f).FirstOrDefault();
        return file is null ? null : new RequirementFileDto { Key = key, FileUrl = FileUrl(file) };
    }

    /// <summary>whats-new/posts.json with each medium's size and URL from whats-new/media/&lt;file_name&gt;; missing media are left out.</summary>
    public List<WhatsNewPostDto> WhatsNew()
    {
        var posts = ReadJson<List<WhatsNewPostDto>>(Path.Combine(Root, "whats-new", "posts.json")) ?? new();
        foreach (var post in posts)
        {
            foreach (var media in post.Media)
            {
                var path = Path.Combine(Root, "whats-new", "media", Path.GetFileName(media.FileName));
                if (!File.Exists(path))
                {
                    Console.WriteLine($"What's New: post {post.Id} names missing medium {media.FileName}, left out.");
                    continue;
                }
                media.SizeBytes = new FileInfo(path).Length;
                media.DownloadUrl = FileUrl(path);
            }
            post.Media.RemoveAll(m => m.DownloadUrl == "");
        }
        return posts.OrderByDescending(p => p.PublishedAt).ToList();
    }

    /// <summary>The newest agent/EvdeVex-v&lt;version&gt;.zip, or null when there is none.</summary>
    public AgentVersionDto? AgentLatest()
    {
        var dir = Path.Combine(Root, "agent");
        if (!Directory.Exists(dir))
            return null;
        var newest = Directory.GetFiles(dir, "EvdeVex-v*.zip")
            .Select(f => (Path: f, Version: Regex.Match(Path.GetFileName(f), @"^EvdeVex-v(.+)\.zip$").Groups[1].Value))
            .OrderByDescending(z => VersionKey(z.Version))
            .FirstOrDefault();
        return newest.Path is null ? null : new AgentVersionDto { Version = newest.Version, DownloadUrl = FileUrl(newest.Path), Sha256 = Sha256(newest.Path) };
    }

    /// <summary>Saves an uploaded log file under uploads/log-pulls/&lt;request id&gt;/ and returns its path.</summary>
    public string SaveUpload(string requestId, string fileName, Stream content)
    {
        var dir = Path.Combine(Root, "uploads", "log-pulls", Path.GetFileName(requestId));
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, Path.GetFileName(fileName));
        using var file = File.Create(path);
        content.CopyTo(file);
        return path;
    }

    private static string Sha256(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    private IEnumerable<string> SubDirs(string top)
    {
        var dir = Path.Combine(Root, top);
        return Directory.Exists(dir) ? Directory.GetDirectories(dir).OrderBy(d => d) : Enumerable.Empty<string>();
    }

    private static T? ReadJson<T>(string path) =>
        File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), PortalStore.Json) : default;

    private static (Version, string) VersionKey(string version) =>
        (Version.TryParse(version, out var v) ? v : new Version(0, 0), version);

    private class ReleaseInfo
    {
        public string? Description { get; set; }
        public bool Visible { get; set; } = true;
    }

    private class PrerequisiteInfo
    {
        public string? DisplayName { get; set; }
        public string? Arguments { get; set; }
    }
}
