/*
 * Private immutable records describing a download manifest, nested in the catalog service. A root
 * record holds the schema, revision and id, and points to a download section with its file list,
 * an installation-options section and a launch section.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using RenriDex.Core.Contracts;
using RenriDex.Core.Models;
namespace RenriDex.Infrastructure.Api;

public sealed partial class LaravelCatalogLibraryService : ICatalogService, ILibraryService, ILauncherCommerceService, IDisposable
{
    /// <summary>
    /// The three size fields default to 0 when omitted, and the same three also appear on
    /// InstallationDto.
    /// </summary>
    private sealed record ManifestDto(
        int SchemaVersion,
        int ManifestRevision,
        string ManifestId,
        ManifestDownloadDto Download,
        InstallationDto Installation,
        LaunchDto Launch,
        long InstalledSizeBytes = 0,
        long TemporarySizeBytes = 0,
        long OptionFileSizeBytes = 0);

    /// <summary>
    /// TotalSizeBytes is stored as given, not summed from Files. ArchivePassword is null when
    /// absent.
    /// </summary>
    private sealed record ManifestDownloadDto(
        long TotalSizeBytes,
        IReadOnlyList<ManifestFileDto> Files,
        string? ArchivePassword = null);

    /// <summary>
    /// PartNumber is nullable and separate from Order. The signature, key id and mirror URL fields
    /// are optional and default to null.
    /// </summary>
    private sealed record ManifestFileDto(
        long FileId,
        string Title,
        string FileName,
        long SizeBytes,
        string Sha256,
        int? PartNumber,
        int Order,
        string? Sha256Signature = null,
        string? SignatureKeyId = null,
        string? MirrorUrl = null);

    /// <summary>
    /// When omitted, these options extract archives, keep the archives, ask before deleting them
    /// and clean the temporary files.
    /// </summary>
    private sealed record InstallationDto(
        string? InstallFolderName = null,
        bool RequiresAdministrator = false,
        OptionFileDto? OptionFile = null,
        bool ExtractEnabled = true,
        bool DeleteArchivesAfterInstall = false,
        bool AskBeforeDeleteArchives = true,
        bool CleanTempAfterInstall = true,
        long InstalledSizeBytes = 0,
        long TemporarySizeBytes = 0,
        long OptionFileSizeBytes = 0);
}
