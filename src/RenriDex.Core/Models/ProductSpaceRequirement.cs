/*
 * Estimates the disk space a product install or update needs and records a product's local
 * download and install state. ProductSpaceCalculator turns a manifest or update description into a
 * ProductSpaceRequirement. Sizes left unset (zero or negative) are replaced by heuristics, and the
 * result is then marked as estimated. Create combines the resolved sizes into peak and
 * still-needed totals, using arithmetic that caps at long.MaxValue instead of overflowing.
 */
namespace RenriDex.Core.Models;

public sealed record ProductRuntimeState(
    long ProductId,
    long AccessId,
    string Title,
    string InstallDrive,
    string InstallDirectory,
    ProductLocalState State,
    long DownloadedBytes,
    long TotalBytes,
    string CurrentFile,
    double BytesPerSecond,
    string? Error,
    DateTimeOffset UpdatedAt)
{
    public string? DownloadDirectoryOverride { get; init; }

    public bool? CpuFixEnabledOverride { get; init; }

    public string? CpuFixOverrideDefaultMode { get; init; }

    public IReadOnlyList<int>? ManualCpuAffinity { get; init; }
}

/// <summary>
/// PeakRequiredBytes counts the whole download plus installed, temporary and reserve bytes.
/// AdditionalRequiredBytes uses only the remaining download instead. OptionFileBytes is reported
/// separately and is not part of either total.
/// </summary>
public sealed record ProductSpaceRequirement(
    long DownloadBytes,
    long RemainingDownloadBytes,
    long InstalledBytes,
    long TemporaryBytes,
    long SafetyReserveBytes,
    long PeakRequiredBytes,
    long AdditionalRequiredBytes,
    long OptionFileBytes,
    bool IsEstimated);

public sealed record InstallLocationChoice(
    string DriveRoot,
    string DownloadDirectory);

public static class ProductSpaceCalculator
{
    private const long OneGib = 1024L * 1024 * 1024;
    private const long DefaultOptionFileEstimateBytes = 100L * 1024 * 1024;

    public static ProductSpaceRequirement ForProduct(
        ProductManifest manifest,
        long downloadedBytes = 0)
    {
        // The download size is never below 1 byte, even when the manifest gives zero or a negative
        // size.
        var download = Math.Max(1L, manifest.TotalSizeBytes);
        var installed = ResolveInstalledSize(
            download,
            manifest.InstalledSizeBytes,
            manifest.Installation.ExtractEnabled);
        var temporary = ResolveTemporarySize(
            installed,
            manifest.TemporarySizeBytes,
            manifest.Installation.ExtractEnabled);
        var optionFile = ResolveOptionFileSize(
            installed,
            manifest.OptionFileSizeBytes,
            manifest.Installation.HasOptionFile);
        // The second-to-last flag means an explicit installed size exists. Create drops the safety
        // reserve in that case.
        return Create(
            download,
            downloadedBytes,
            installed,
            temporary,
            optionFile,
            manifest.InstalledSizeBytes <= 0 ||
                (manifest.Installation.ExtractEnabled &&
                    manifest.TemporarySizeBytes <= 0),
            manifest.InstalledSizeBytes > 0,
            Math.Max(0, manifest.TemporarySizeBytes));
    }

    public static ProductSpaceRequirement ForUpdate(
        ProductUpdate update,
        long downloadedBytes = 0)
    {
        var download = Math.Max(1L, update.TotalSizeBytes);
        // Updates always resolve installed and temporary sizes as if they extract.
        var installed = ResolveInstalledSize(download, update.InstalledSizeBytes, true);
        var temporary = ResolveTemporarySize(installed, update.TemporarySizeBytes, true);
        var optionFile = ResolveOptionFileSize(
            installed,
            update.OptionFileSizeBytes,
            update.HasOptionFile);
        return Create(
            download,
            downloadedBytes,
            installed,
            temporary,
            optionFile,
            update.InstalledSizeBytes <= 0 || update.TemporarySizeBytes <= 0,
            update.InstalledSizeBytes > 0,
            Math.Max(0, update.TemporarySizeBytes));
    }

    private static ProductSpaceRequirement Create(
        long download,
        long downloadedBytes,
        long installed,
        long temporary,
        long optionFile,
        bool estimated,
        bool installedConfigured,
        long configuredTemporary)
    {
        // A downloaded count beyond the total is clamped, so the remaining download becomes 0
        // rather than negative.
        var clampedDownloaded = Math.Clamp(downloadedBytes, 0, download);
        var remaining = Math.Max(0, download - clampedDownloaded);
        var downloadAndInstalled = SaturatingAdd(download, installed);
        // The reserve is at least 2 GiB, or 5% of download plus installed rounded up if that is
        // larger. For example, 10 GiB plus 15 GiB is 25 GiB, and 5% of that is 1.25 GiB, so 2 GiB
        // is used. With 40 GiB plus 60 GiB, 5% is 5 GiB.
        var safety = installedConfigured
            ? 0L
            : Math.Max(2L * OneGib, DivideRoundUp(downloadAndInstalled, 20));
        var peak = SaturatingAdd(downloadAndInstalled, temporary, safety);
        var additional = SaturatingAdd(remaining, installed, temporary, safety);
        return new ProductSpaceRequirement(
            download,
            remaining,
            installed,
            temporary,
            safety,
            peak,
            additional,
            optionFile,
            estimated);
    }

    /// <summary>
    /// Without a configured size, an extracting product is assumed to grow by half: a 4 GiB
    /// download gives 6 GiB installed.
    /// </summary>
    private static long ResolveInstalledSize(
        long download,
        long configured,
        bool extracts) =>
            configured > 0
                ? configured
                : extracts
                    ? SaturatingMultiplyDivide(download, 3, 2)
                    : download;

    /// <summary>
    /// When extracting without a configured temporary size, the installed size is used as the
    /// temporary space.
    /// </summary>
    private static long ResolveTemporarySize(
        long installed,
        long configured,
        bool extracts) =>
            configured > 0 ? configured : extracts ? installed : 0;

    /// <summary>
    /// An enabled option file with no configured size is estimated as 100 MiB, or the installed
    /// size if that is smaller.
    /// </summary>
    private static long ResolveOptionFileSize(
        long installed,
        long configured,
        bool enabled) =>
            !enabled
                ? 0
                : configured > 0
                    ? configured
                    : Math.Min(installed, DefaultOptionFileEstimateBytes);

    /// <summary>
    /// This is ceiling division for positive values, for example 41 / 20 gives 1 + 40 / 20 = 3.
    /// Zero or negative values give 0.
    /// </summary>
    private static long DivideRoundUp(long value, long divisor) =>
        value <= 0 ? 0 : 1 + ((value - 1) / divisor);

    private static long SaturatingMultiplyDivide(
        long value,
        long multiplier,
        long divisor)
    {
        if (value <= 0) return 0;
        // If the multiplication would overflow, the result is long.MaxValue before any division
        // happens.
        if (value > long.MaxValue / multiplier) return long.MaxValue;
        return value * multiplier / divisor;
    }

    private static long SaturatingAdd(params long[] values)
    {
        var result = 0L;
        foreach (var value in values)
        {
            // Non-positive values are skipped, and the sum stops at long.MaxValue instead of
            // wrapping.
            if (value <= 0) continue;
            if (result > long.MaxValue - value) return long.MaxValue;
            result += value;
        }
        return result;
    }
}
