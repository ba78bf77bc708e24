/*
 * Runs the legacy config writer over an existing file and checks the merge. Connection values come
 * from the options, device keys from the old file stay, and the sections come out in a fixed order
 * ahead of the kept ones.
 */
using EvdeVex.Core;
using Xunit;

namespace EvdeVex.Tests;

public class LegacyConfigWriterTests
{
    [Fact]
    public void Rerun_keeps_the_device_keys_of_an_existing_file_and_takes_the_new_connection()
    {
        // Under Mono ProgramFiles is "", so the cnf folder is relative to the working directory.
        var cwd = Environment.CurrentDirectory;
        // Points the working directory into the test root so the relative cnf folder is created
        // there. CurrentDirectory is process-wide, so the finally block restores it.
        Environment.CurrentDirectory = Path.GetDirectoryName(TestHome.Reset())!;
        try
        {
            var path = LegacyConfigWriter.FilePath;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllLines(path, new[]
            {
                "[Till]", "Host=old-host", "Company=07", "polePort=COM3", "ScaleBaudRate=4800",
                "[HelpDevice]", "DeviceIPAddr=10.0.0.5",
            });

            // Write returns the path it wrote.
            Assert.Equal(path, LegacyConfigWriter.Write(new LegacyConfigOptions
            {
                LocalHost = "db1", LocalUser = "sa", LocalPswd = "pw", LocalDbName = "Genesis", Branch = "02",
            }));

            var sections = GenesisConfigFile.Read(path);
            Assert.Equal(new[] { "System", "Common", "Local", "Till", "HelpDevice" }, sections.Select(s => s.Name));
            string Value(string section, string key) =>
                sections.Single(s => s.Name == section).Entries.Single(e => e.Key == key).Value;
            // Host is replaced by the new LocalHost, Company 07 is kept, and Branch 02 comes from
            // the options.
            Assert.Equal("db1", Value("Till", "Host"));
            Assert.Equal("07", Value("Till", "Company"));
            Assert.Equal("02", Value("Till", "Branch"));
            // Seeded as "polePort" but read back as "PolePort", so the value carries over under
            // the writer's spelling of the key.
            Assert.Equal("COM3", Value("Till", "PolePort"));
            Assert.Equal("4800", Value("Till", "ScaleBaudRate"));
            // Absent from the seed file, so the writer supplies 8.
            Assert.Equal("8", Value("Till", "ScaleDataBits"));
            Assert.Equal("10.0.0.5", Value("HelpDevice", "DeviceIPAddr"));
        }
        finally
        {
            Environment.CurrentDirectory = cwd;
        }
    }
}
