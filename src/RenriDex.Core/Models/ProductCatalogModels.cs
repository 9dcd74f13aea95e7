/*
 * Immutable records describing a catalog product: its installed state, mods and links, plus the
 * update releases offered for it, each carrying its package files and size figures.
 */
namespace RenriDex.Core.Models;

/// <summary>
/// Install fields are plain strings rather than typed values; every parameter from Manifest onward
/// defaults to null, so callers can leave them out.
/// </summary>
public sealed record ProductDetails(
    ProductSummary Summary,
    string Description,
    string InstallFolderName,
    string InstalledVersion,
    string InstallDate,
    IReadOnlyList<ModSummary> Mods,
    ProductManifest? Manifest = null,
    ProductCapabilities? Capabilities = null,
    string? WebUrl = null,
    string? SupportUrl = null,
    IReadOnlyList<ProductUpdate>? Updates = null,
    string? UsageGuideContent = null,
    string? TutorialsUrl = null,
    string? GameSettingsCommand = null);

/// <summary>
/// The three trailing size fields default to 0 and ArchivePassword to null when not supplied; as
/// records, two updates compare equal by value.
/// </summary>
public sealed record ProductUpdate(
    long Id,
    string Version,
    string Title,
    string Description,
    string Changelog,
    bool IsMandatory,
    bool HasOptionFile,
    string OptionFileFolderName,
    DateTimeOffset? PublishedAt,
    long TotalSizeBytes,
    IReadOnlyList<ProductPackageFile> Files,
    long InstalledSizeBytes = 0,
    long TemporarySizeBytes = 0,
    long OptionFileSizeBytes = 0,
    string? ArchivePassword = null);
