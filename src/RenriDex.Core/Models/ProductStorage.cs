/*
 * Immutable records describing a product's disk usage by category, a timestamped cached
 * measurement of it, direct download links, and the displayed state of one download entry.
 */
namespace RenriDex.Core.Models;

public sealed record ProductStorageUsage(
    long InstalledBytes,
    long DownloadCacheBytes,
    long ModCacheBytes,
    long TemporaryBytes)
{
    /// <summary>
    /// Computed on each read from the four categories rather than stored, so it always matches
    /// them.
    /// </summary>
    public long TotalBytes => InstalledBytes + DownloadCacheBytes + ModCacheBytes + TemporaryBytes;
}

public sealed record DirectDownloadLink(string FileName, long SizeBytes, string Url, bool AlreadyPresent);

public sealed record ProductStorageUsageCache(long AccessId, string InstallDirectory, ProductStorageUsage Usage, DateTimeOffset MeasuredAt);

public sealed record DownloadItem(
    long Id,
    long ProductId,
    string Title,
    string Detail,
    double Progress,
    string Speed,
    string Status,
    bool IsPaused,
    bool CanManage,
    bool CanOpen);
