/*
 * Immutable snapshot of an update download's byte counts, transfer speed and percent.
 */
namespace RenriDex.Core.Models;

public sealed record LauncherUpdateProgress(
    long DownloadedBytes,
    long TotalBytes,
    double BytesPerSecond,
    double Percent);
