/*
 * Checks the space figures that ProductSpaceCalculator.ForProduct returns for a manifest built by
 * the Manifest helper. The helper varies only the package size, whether the package is extracted,
 * and the configured installed and temporary sizes.
 */
using RenriDex.Core.Models;

namespace RenriDex.Tests;

public class ProductSpaceCalculatorTests
{
    private const long Gib = 1024L * 1024 * 1024;

    private static ProductManifest Manifest(long size, bool extract, long installed = 0, long temporary = 0) => new(
        1, "m1", 1, "Game", size, [],
        new ProductInstallation(extract, false, false, false, false, false, null),
        new ProductLaunch("game.exe", null, null, false, null, null, null, false, new CpuCompatibility(false, "auto", false, false, false)),
        installed, temporary);

    [Fact]
    public void EstimatedExtractingPackageNeedsRoomForArchiveInstallAndTemporaryFiles()
    {
        // With no sizes configured, the expected figures are estimates. Installed and temporary
        // are 15 GiB each, one and a half times the 10 GiB package, plus a 2 GiB reserve: 10 + 15
        // + 15 + 2 = 42 GiB.
        var requirement = ProductSpaceCalculator.ForProduct(Manifest(10 * Gib, extract: true));

        Assert.True(requirement.IsEstimated);
        Assert.Equal(15 * Gib, requirement.InstalledBytes);
        Assert.Equal(15 * Gib, requirement.TemporaryBytes);
        Assert.Equal(2 * Gib, requirement.SafetyReserveBytes);
        Assert.Equal(42 * Gib, requirement.AdditionalRequiredBytes);
        Assert.Equal(42 * Gib, requirement.PeakRequiredBytes);
    }

    [Fact]
    public void ConfiguredSizesNeedNoReserveAndDownloadedBytesAreNotCountedAgain()
    {
        // With 4 GiB of the 10 GiB package already downloaded, 6 GiB remain to fetch, so the
        // additional space is 6 + 12 + 3 = 21 GiB. The peak still counts the whole package: 10 +
        // 12 + 3 = 25 GiB.
        var requirement = ProductSpaceCalculator.ForProduct(Manifest(10 * Gib, extract: true, installed: 12 * Gib, temporary: 3 * Gib), downloadedBytes: 4 * Gib);

        Assert.False(requirement.IsEstimated);
        Assert.Equal(0, requirement.SafetyReserveBytes);
        Assert.Equal(6 * Gib, requirement.RemainingDownloadBytes);
        Assert.Equal(21 * Gib, requirement.AdditionalRequiredBytes);
        Assert.Equal(25 * Gib, requirement.PeakRequiredBytes);
    }
}
