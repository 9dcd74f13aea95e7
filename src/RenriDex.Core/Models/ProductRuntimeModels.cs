/*
 * Declares immutable positional records that carry a product's update progress, its supported
 * feature flags and its package manifest as plain data with value equality.
 */
namespace RenriDex.Core.Models;

/// <summary>
/// Progress fields are stored as given, with no check that DownloadedBytes stays within TotalBytes.
/// </summary>
public sealed record ProductUpdateRuntimeState(
    long AccessId,
    long UpdateId,
    string ProductTitle,
    string Version,
    ProductUpdateLocalState State,
    long DownloadedBytes,
    long TotalBytes,
    string CurrentFile,
    double BytesPerSecond,
    string Error,
    DateTimeOffset UpdatedAt);

public sealed record ProductCapabilities(
    bool SupportsInstall,
    bool SupportsLaunch,
    bool SupportsSider,
    bool SupportsVerify,
    bool SupportsUpdate,
    bool SupportsSettings,
    bool SupportsModManager);

/// <summary>
/// The trailing size fields default to zero and ArchivePassword to null, so a constructor call may
/// leave them out.
/// </summary>
public sealed record ProductManifest(
    long AccessId,
    string ManifestId,
    int ManifestRevision,
    string InstallFolderName,
    long TotalSizeBytes,
    IReadOnlyList<ProductPackageFile> Files,
    ProductInstallation Installation,
    ProductLaunch Launch,
    long InstalledSizeBytes = 0,
    long TemporarySizeBytes = 0,
    long OptionFileSizeBytes = 0,
    string? ArchivePassword = null);
