/*
 * Produces MSHelp16.cnf by merging caller options with any file already in place. Write first
 * parses the existing file with GenesisConfigFile.Read. BuildSections then rebuilds the full
 * section list from scratch: connection fields come from the options, and device and site fields
 * are taken from the old file through GetExistingOrDefault. The result is written out, and the DB
 * settings are then mirrored to the registry. Any section or key outside this fixed list is
 * dropped on each rewrite.
 */
namespace EvdeVex.Core;

/// <summary>
/// Writes MSHelp16.cnf to the shared Common Files location (x86 Program Files
/// when present) and mirrors the DB settings into the registry via
/// <see cref="LegacyDbConfigRegistryWriter"/>.
/// </summary>
public static class LegacyConfigWriter
{
    /// <summary>
    /// FilePath is recomputed on every access, and Write reads it several times. All of those reads
    /// resolve to the same folder as long as the x86 Program Files folder does not appear or vanish
    /// in between.
    /// </summary>
    public static string FilePath => Path.Combine(ResolveTargetDir(), "MSHelp16.cnf");

    /// <summary>
    /// Writes the cnf file AND the matching registry values. Returns the cnf
    /// file's path.
    /// </summary>
    public static string Write(LegacyConfigOptions options)
    {
        // Read any existing file's content first, so device and site keys an
        // earlier install already holds survive a re-run.
        List<ConfigSection>? existing = null;
        // With no existing file, existing stays null and every GetExistingOrDefault call falls
        // back to its default.
        if (File.Exists(FilePath))
        {
            try
            {
                // Read either returns the whole parsed file or throws, so existing is never partly
                // filled. A failure here only logs, and defaults are used instead.
                existing = GenesisConfigFile.Read(FilePath);
            }
            catch (Exception ex)
            {
                FileLogger.Log("LegacyConfigWriter: couldn't read existing config to merge, writing fresh defaults. " + ex.Message);
            }
        }

        // Unlike the read above, a failure while building or writing the file is not caught. It
        // reaches the caller, and the registry step is then skipped.
        var sections = BuildSections(options, existing);
        GenesisConfigFile.Write(FilePath, sections);

        // A registry failure must never fail the cnf write that already
        // succeeded above.
        try
        {
            // The registry writer receives only the options, not the merged sections. A null
            // Company or Branch is therefore stored there as an empty string, while the cnf file
            // keeps the existing value.
            LegacyDbConfigRegistryWriter.Write(options);
        }
        catch (Exception ex)
        {
            FileLogger.Log("LegacyConfigWriter: registry write failed (non-fatal): " + ex.Message);
        }

        return FilePath;
    }

    /// <summary>
    /// Builds the System/Common/Local/Till/HelpDevice sections from
    /// <paramref name="options"/>; Till and HelpDevice device keys keep the value
    /// <paramref name="existing"/> already holds, else a default.
    /// </summary>
    private static List<ConfigSection> BuildSections(LegacyConfigOptions options, List<ConfigSection>? existing)
    {
        // Section and key order is fixed here and written exactly as listed. Connection fields are
        // never read from the old file, so they are replaced on every run. Common and Till fall
        // back to Local field by field: for example, CommonHost null with LocalHost "srv1" writes
        // Host=srv1 under Common, while CommonUser can still be set separately.
        var sections = new List<ConfigSection>
        {
            Section("System", ("Format", "A")),
            Section("Common",
                ("Connector", "*NONE*"),
                ("Host", options.CommonHost ?? options.LocalHost),
                ("User", options.CommonUser ?? options.LocalUser),
                ("Pswd", options.CommonPswd ?? options.LocalPswd),
                ("DBName", options.CommonDbName ?? options.LocalDbName),
                ("OnAzure", options.CommonOnAzure),
                ("SvrCat", "ALL")),
            Section("Local",
                ("Connector", "*NONE*"),
                ("Host", options.LocalHost),
                ("User", options.LocalUser),
                ("Pswd", options.LocalPswd),
                ("DBName", options.LocalDbName),
                ("OnAzure", options.LocalOnAzure),
                ("StandAloneTill", "N")),
            Section("Till",
                ("Connector", "*NONE*"),
                ("Host", options.TillHost ?? options.LocalHost),
                ("User", options.TillUser ?? options.LocalUser),
                ("Pswd", options.TillPswd ?? options.LocalPswd),
                ("DBName", options.TillDbName ?? options.LocalDbName),
                ("OnAzure", options.TillOnAzure),
                ("Company", options.Company ?? GetExistingOrDefault(existing, "Till", "Company", "")),
                ("Branch", options.Branch ?? GetExistingOrDefault(existing, "Till", "Branch", "")),
                ("AllowDBConnect", GetExistingOrDefault(existing, "Till", "AllowDBConnect", "N")),
                ("FixIP", GetExistingOrDefault(existing, "Till", "FixIP", "N")),
                ("HawkEye", GetExistingOrDefault(existing, "Till", "HawkEye", "")),
                ("PoleAttached", GetExistingOrDefault(existing, "Till", "PoleAttached", "N")),
                ("PolePort", GetExistingOrDefault(existing, "Till", "PolePort", "")),
                ("PoleBaudRate", GetExistingOrDefault(existing, "Till", "PoleBaudRate", "")),
                ("PoleByteSize", GetExistingOrDefault(existing, "Till", "PoleByteSize", "")),
                ("PoleStopBits", GetExistingOrDefault(existing, "Till", "PoleStopBits", "")),
                ("PoleParity", GetExistingOrDefault(existing, "Till", "PoleParity", "")),
                ("ScaleAttached", GetExistingOrDefault(existing, "Till", "ScaleAttached", "N")),
                ("ScalePort", GetExistingOrDefault(existing, "Till", "ScalePort", "")),
                ("ScaleBaudRate", GetExistingOrDefault(existing, "Till", "ScaleBaudRate", "9600")),
                ("ScaleDataBits", GetExistingOrDefault(existing, "Till", "ScaleDataBits", "8")),
                ("ScaleStopBits", GetExistingOrDefault(existing, "Till", "ScaleStopBits", "1")),
                ("ScaleParity", GetExistingOrDefault(existing, "Till", "ScaleParity", "None")),
                ("ScaleMachine", GetExistingOrDefault(existing, "Till", "ScaleMachine", "Others")),
                ("CashTriggerAttached", GetExistingOrDefault(existing, "Till", "CashTriggerAttached", "N")),
                ("CashTriggerPort", GetExistingOrDefault(existing, "Till", "CashTriggerPort", "")),
                ("SignPad", GetExistingOrDefault(existing, "Till", "SignPad", "N")),
                ("SignPadType", GetExistingOrDefault(existing, "Till", "SignPadType", "")),
                ("TillLoginWH", GetExistingOrDefault(existing, "Till", "TillLoginWH", "")),
                ("CardDeviceType", GetExistingOrDefault(existing, "Till", "CardDeviceType", "M")),
                ("CardDeviceID", GetExistingOrDefault(existing, "Till", "CardDeviceID", "")),
                ("AltPrinter1", GetExistingOrDefault(existing, "Till", "AltPrinter1", "")),
                ("AltPrinter2", GetExistingOrDefault(existing, "Till", "AltPrinter2", "")),
                ("AltPrinter3", GetExistingOrDefault(existing, "Till", "AltPrinter3", ""))),
            Section("HelpDevice",
                ("DeviceActive", GetExistingOrDefault(existing, "HelpDevice", "DeviceActive", "N")),
                ("DeviceIni", GetExistingOrDefault(existing, "HelpDevice", "DeviceIni", "")),
                ("DeviceUseCP", GetExistingOrDefault(existing, "HelpDevice", "DeviceUseCP", "N")),
                ("DeviceCP", GetExistingOrDefault(existing, "HelpDevice", "DeviceCP", "")),
                ("DeviceUseIP", GetExistingOrDefault(existing, "HelpDevice", "DeviceUseIP", "N")),
                ("DeviceIPAddr", GetExistingOrDefault(existing, "HelpDevice", "DeviceIPAddr", "")),
                ("DeviceIPPort", GetExistingOrDefault(existing, "HelpDevice", "DeviceIPPort", "")),
                ("RevmaxActive", GetExistingOrDefault(existing, "HelpDevice", "RevmaxActive", "N")),
                ("RevmaxURL", GetExistingOrDefault(existing, "HelpDevice", "RevmaxURL", "")),
                ("BDActive", GetExistingOrDefault(existing, "HelpDevice", "BDActive", "N")),
                ("BDDeviceCode", GetExistingOrDefault(existing, "HelpDevice", "BDDeviceCode", "")),
                ("BDDeviceName", GetExistingOrDefault(existing, "HelpDevice", "BDDeviceName", ""))),
        };

        return sections;
    }

    /// <summary>
    /// Entries keep the order of the arguments, and duplicate keys are not merged.
    /// </summary>
    internal static ConfigSection Section(string name, params (string Key, string Value)[] entries)
    {
        var section = new ConfigSection { Name = name };
        foreach (var (key, value) in entries)
        {
            section.Entries.Add(new ConfigEntry { Key = key, Value = value });
        }

        return section;
    }

    /// <summary>
    /// Returns the value an already-existing file already holds for a
    /// section+key, or <paramref name="fallbackDefault"/> if there's no
    /// existing file / no such section / no such key — never returns null.
    /// </summary>
    private static string GetExistingOrDefault(List<ConfigSection>? existing, string sectionName, string key, string fallbackDefault)
    {
        // Section names and keys match case-insensitively, and the first match wins when the old
        // file has duplicates. For example, "[till]" with "company=ACME" yields "ACME", which is
        // then written under "Till" with the key "Company". Only a missing key triggers the
        // fallback: an existing "ScaleBaudRate=" line returns "" rather than "9600".
        var value = existing?.FirstOrDefault(s => string.Equals(s.Name, sectionName, StringComparison.OrdinalIgnoreCase))
            ?.Entries.FirstOrDefault(e => string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase))?.Value;
        return value ?? fallbackDefault;
    }

    private static string ResolveTargetDir()
    {
        // Directory.Exists returns false for an empty or missing x86 folder path. In that case the
        // plain ProgramFiles folder is used.
        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        var programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        if (Directory.Exists(programFilesX86))
        {
            programFiles = programFilesX86;
        }

        return Path.Combine(programFiles, "Common Files", "Microsoft Shared", "MSHelp16");
    }
}
