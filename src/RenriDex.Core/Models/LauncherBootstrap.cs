/*
 * Carries the launcher's startup answer as one immutable positional record: version and update
 * flags, maintenance state, the release file's download details with its size, hash and signature,
 * and network warnings.
 */
namespace RenriDex.Core.Models;

public sealed record LauncherBootstrap(
    string LatestVersion,
    string MinimumSupportedVersion,
    bool UpdateAvailable,
    bool MaintenanceEnabled,
    string? MaintenanceMessage,
    bool ForceUpdate,
    string? DownloadUrl,
    string? FileName,
    long FileSizeBytes,
    string? Sha256,
    string? Signature,
    string? SignatureKeyId,
    string? ReleaseNotes,
    DateTimeOffset? ReleasePublishedAt,
    string? SetupDownloadUrl,
    int DownloadMaxConnections,
    string? NetworkWarning,
    bool NetworkBlocked);
