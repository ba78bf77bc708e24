/*
 * Checks that a corrupt manifest file reads as an empty list instead of failing.
 */
using EvdeVex.Core;
using EvdeVex.Core.Manifest;
using Xunit;

namespace EvdeVex.Tests;

public class ManifestStoreTests
{
    [Fact]
    public void An_unreadable_manifest_reads_as_empty()
    {
        TestHome.Reset();
        File.WriteAllText(GenesisPaths.ManifestPath, "{ not json");
        Assert.Empty(ManifestStore.Read());
    }
}
