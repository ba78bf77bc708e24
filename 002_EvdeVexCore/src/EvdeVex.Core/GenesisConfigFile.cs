/*
 * Reads and writes a minimal INI-style format. Read walks the lines once, opens a new
 * ConfigSection at each bracketed header and attaches each key=value line to the most recent
 * header. Write emits the same shape back, with a blank line after each section. Blank lines,
 * other text and lines before the first header are dropped on read, so a read-then-write round
 * trip loses them.
 */
namespace EvdeVex.Core;

public class ConfigEntry
{
    public required string Key { get; init; }
    public string Value { get; set; } = "";
}

public class ConfigSection
{
    public required string Name { get; init; }
    public List<ConfigEntry> Entries { get; } = new();
}

/// <summary>
/// Shared .cnf/.ini read/write. Only <c>[Section]</c> headers and
/// <c>key=value</c> lines are kept; each section is written followed by a blank line.
/// </summary>
public static class GenesisConfigFile
{
    public static List<ConfigSection> Read(string path)
    {
        var sections = new List<ConfigSection>();
        ConfigSection? current = null;

        foreach (var rawLine in File.ReadAllLines(path))
        {
            // Only trailing whitespace is removed, so an indented "[Name]" is not taken as a
            // header, and leading spaces in keys are kept.
            var line = rawLine.TrimEnd();

            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                current = new ConfigSection { Name = line[1..^1] };
                sections.Add(current);
                continue;
            }

            var equalsIndex = line.IndexOf('=');
            // Index 0 is rejected, so "=x" is skipped. Splitting at the first '=' turns "a=b=c"
            // into key "a" and value "b=c". Duplicate keys and sections are all kept, in file
            // order.
            if (current is not null && equalsIndex > 0)
            {
                current.Entries.Add(new ConfigEntry { Key = line[..equalsIndex], Value = line[(equalsIndex + 1)..] });
            }
        }

        return sections;
    }

    public static void Write(string path, List<ConfigSection> sections)
    {
        var lines = new List<string>();
        foreach (var section in sections)
        {
            lines.Add("[" + section.Name + "]");
            foreach (var entry in section.Entries)
            {
                lines.Add(entry.Key + "=" + entry.Value);
            }

            lines.Add("");
        }

        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllLines(path, lines);
    }
}
