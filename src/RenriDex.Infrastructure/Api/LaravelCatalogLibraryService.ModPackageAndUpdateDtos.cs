/*
 * Declares private immutable record shapes for VIP club status, mod packages with their files,
 * groups and compatibility, and updates. They are nested in the service class, so only its partial
 * parts can build or read them. As positional records, each gets read-only properties and value
 * equality from its constructor parameters.
 */
using System.Text.Json;
using RenriDex.Core.Models;
using System.Net.Http.Json;
using RenriDex.Core.Contracts;

namespace RenriDex.Infrastructure.Api;

public sealed partial class LaravelCatalogLibraryService : ICatalogService, ILibraryService, ILauncherCommerceService, IDisposable
{
    private sealed record ClubVipDto(bool Active, DateTimeOffset? ExpiresAt, int DaysLeft, int PointsBonusPercent, string PageUrl);

    /// <summary>
    /// ArchivePassword and InstallMode become null when a caller leaves them out, so readers must
    /// handle their absence.
    /// </summary>
    private sealed record ModPackageDto(
        string ArchiveFormat,
        string MergeMode,
        string InstallTarget,
        IReadOnlyList<ModFileDto> Files,
        string? ArchivePassword = null,
        string? InstallMode = null);

    private sealed record ModFileDto(
        long FileId,
        string FileName,
        string Title,
        long SizeBytes,
        string Sha256,
        int? PartNumber,
        bool IsRequired,
        int Order);

    private sealed record ModGroupDto(string Key, string Title, bool IsExclusive);
    private sealed record ModCompatibilityDto(IReadOnlyList<string> BaseVersions, IReadOnlyList<string> UpdateVersions, bool IsCompatible);

    /// <summary>
    /// The three size fields default to 0 when omitted, so a 0 cannot be told apart from a size
    /// that was never given.
    /// </summary>
    private sealed record UpdateDto(long Id, string Version, string Title, string Description, string Changelog, bool IsMandatory, bool HasOptionFile, OptionFileDto? OptionFile, DateTimeOffset? PublishedAt, ManifestDownloadDto? Package, long InstalledSizeBytes = 0, long TemporarySizeBytes = 0, long OptionFileSizeBytes = 0);
}
