/*
 * Fetches the launcher's club summary, guide, notification and slide feeds, and per-product
 * install manifests from the portal API, then maps the JSON envelope DTOs into core models. Every
 * request is built by CreateAuthenticatedRequest, sent through SendAsync and read as an
 * ApiEnvelope with the shared _jsonOptions. The three feed methods wrap their fetch in
 * WithOfflineCopyAsync, passing the offline cache's matching save and read methods with it.
 * Manifest mapping fills in defaults for missing sections and throws LauncherApiException when the
 * envelope, its data or its file list is absent.
 */
using System.Net;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using RenriDex.Core.Contracts;
using RenriDex.Core.Models;

namespace RenriDex.Infrastructure.Api;

public sealed partial class LaravelCatalogLibraryService :
    ICatalogService,
    ILibraryService,
    ILauncherCommerceService,
    IDisposable
{
    /// <summary>
    /// Returns null without any network call when there is no session or the session is offline.
    /// Otherwise it maps the payload with defaults and clamps: a level Number of 0 becomes 1
    /// through Math.Max, a ProgressPercent of 130 clamps to 100, and a rank Position of 0 or below
    /// becomes null.
    /// </summary>
    public async Task<LauncherClubSummary?> GetClubSummaryAsync(CancellationToken cancellationToken = default)
    {
        if (_authentication.CurrentSession is null || _authentication.CurrentSession.IsOffline)
        {
            return null;
        }

        using var request = CreateAuthenticatedRequest(HttpMethod.Get, LauncherPortalRoutes.Club.Summary);
        using var response = await SendAsync(request, cancellationToken).ConfigureAwait(false);
        // A 404 is read as "no club summary" and returns null before EnsureSuccessAsync runs, so a
        // missing club is not handled as a failure.
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }

        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
        // Both a null envelope and an envelope with null Data end in null rather than an
        // exception, unlike the manifest method below.
        var envelope = await response.Content.ReadFromJsonAsync<ApiEnvelope<ClubSummaryDto>>(_jsonOptions, cancellationToken).ConfigureAwait(false);
        var data = envelope?.Data;
        if (data is null)
        {
            return null;
        }

        var points = data.Points;
        var level = data.Level;
        // Blank title and colour key fall back to fixed defaults, and the VIP page and club links
        // are kept only when IsHttpUrl accepts them.
        return new LauncherClubSummary(
            points?.Balance ?? 0,
            string.IsNullOrWhiteSpace(level?.Title) ? "تازه‌کار" : level.Title!,
            level?.Badge,
            string.IsNullOrWhiteSpace(level?.ColorKey) ? "bronze" : level.ColorKey!,
            Math.Max(1, level?.Number ?? 1),
            Math.Max(1, level?.Total ?? 1),
            level?.Xp ?? 0,
            level?.NextTitle,
            level?.XpToNext ?? 0,
            Math.Clamp(level?.ProgressPercent ?? 0, 0, 100),
            data.Rank?.Position is > 0 ? data.Rank.Position : null,
            data.Rank?.Members ?? 0,
            data.Vip?.Active == true,
            data.Vip?.ExpiresAt,
            data.Vip?.DaysLeft ?? 0,
            Math.Max(0, data.Vip?.PointsBonusPercent ?? 0),
            IsHttpUrl(data.Vip?.PageUrl) ? data.Vip!.PageUrl : null,
            IsHttpUrl(data.ClubUrl) ? data.ClubUrl : null);
    }

    /// <summary>
    /// Fetches guides and maps each DTO field one to one; any persisting or fallback behaviour
    /// comes from WithOfflineCopyAsync and the cache delegates passed after the lambda.
    /// </summary>
    public Task<IReadOnlyList<LauncherGuide>> GetLauncherGuidesAsync(CancellationToken cancellationToken = default) =>
        WithOfflineCopyAsync(async () =>
        {
            using var request = CreateAuthenticatedRequest(HttpMethod.Get, LauncherPortalRoutes.Launcher.Guides);
            using var response = await SendAsync(request, cancellationToken).ConfigureAwait(false);
            await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);

            var envelope = await response.Content.ReadFromJsonAsync<ApiEnvelope<IReadOnlyList<LauncherGuideDto>>>(_jsonOptions, cancellationToken)
                .ConfigureAwait(false);
            // A null Data list yields an empty array instead of null, so callers and the cache
            // always get a list.
            return (envelope?.Data ?? [])
                .Select(x => new LauncherGuide(x.Id, x.Title, x.Summary, x.Content, x.SortOrder, x.PublishedAt))
                .ToArray();
        }, _offlineCache.SaveLauncherGuidesAsync, _offlineCache.GetLauncherGuidesAsync, cancellationToken);

    /// <summary>
    /// Same request, decode and map pattern as the guides feed, with the notifications route and
    /// cache methods; IsRead is copied as sent.
    /// </summary>
    public Task<IReadOnlyList<LauncherNotification>> GetLauncherNotificationsAsync(CancellationToken cancellationToken = default) =>
        WithOfflineCopyAsync(async () =>
        {
            using var request = CreateAuthenticatedRequest(HttpMethod.Get, LauncherPortalRoutes.Launcher.Notifications);
            using var response = await SendAsync(request, cancellationToken).ConfigureAwait(false);
            await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);

            var envelope = await response.Content.ReadFromJsonAsync<ApiEnvelope<IReadOnlyList<LauncherNotificationDto>>>(_jsonOptions, cancellationToken)
                .ConfigureAwait(false);
            return (envelope?.Data ?? [])
                .Select(x => new LauncherNotification(x.Id, x.Title, x.Message, x.Type, x.ActionText, x.ActionUrl, x.PublishedAt, x.IsRead))
                .ToArray();
        }, _offlineCache.SaveLauncherNotificationsAsync, _offlineCache.GetLauncherNotificationsAsync, cancellationToken);

    /// <summary>
    /// Same pattern as the guides feed for slides, keeping target type, sale item id and URL
    /// exactly as received.
    /// </summary>
    public Task<IReadOnlyList<LauncherSlide>> GetLauncherSlidesAsync(CancellationToken cancellationToken = default) =>
        WithOfflineCopyAsync(async () =>
        {
            using var request = CreateAuthenticatedRequest(HttpMethod.Get, LauncherPortalRoutes.Launcher.Slides);
            using var response = await SendAsync(request, cancellationToken).ConfigureAwait(false);
            await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);

            var envelope = await response.Content.ReadFromJsonAsync<ApiEnvelope<IReadOnlyList<LauncherSlideDto>>>(_jsonOptions, cancellationToken)
                .ConfigureAwait(false);
            return (envelope?.Data ?? [])
                .Select(x => new LauncherSlide(x.Id, x.Title, x.Description, x.ButtonText, x.ImageUrl, x.TargetType, x.TargetSaleItemId, x.TargetUrl, x.SortOrder))
                .ToArray();
        }, _offlineCache.SaveLauncherSlidesAsync, _offlineCache.GetLauncherSlidesAsync, cancellationToken);

    /// <summary>
    /// Unlike the feeds, this has no offline copy and no session check here, and any failure
    /// surfaces as an exception rather than null.
    /// </summary>
    public async Task<ProductManifest> GetManifestAsync(long accessId, CancellationToken cancellationToken = default)
    {
        // The route is built inline from accessId, so access id 42 requests
        // /api/client/v1/catalog/products/42/manifest.
        using var request = CreateAuthenticatedRequest(HttpMethod.Get, $"/api/client/v1/catalog/products/{accessId}/manifest");
        using var response = await SendAsync(request, cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);

        // A null envelope and a null Data both throw with the same LAUNCHER_EMPTY_MANIFEST code.
        var envelope = await response.Content.ReadFromJsonAsync<ApiEnvelope<ManifestDto>>(_jsonOptions, cancellationToken)
            .ConfigureAwait(false)
            ?? throw new LauncherApiException("LAUNCHER_EMPTY_MANIFEST", "سرور مانیفست این محصول را نفرستاد.");
        var data = envelope.Data
            ?? throw new LauncherApiException("LAUNCHER_EMPTY_MANIFEST", "سرور مانیفست این محصول را نفرستاد.");
        // Files are ordered and mapped first; a manifest that maps to zero files is rejected, so
        // every returned manifest has at least one package file.
        var packageFiles = MapPackageFiles(data.Download?.Files);
        if (packageFiles.Length == 0)
        {
            throw new LauncherApiException("LAUNCHER_MANIFEST_WITHOUT_ARCHIVES", "مانیفست این محصول هیچ فایل بسته‌ای ندارد.");
        }

        // Missing installation, launch and CPU sections are replaced with fresh DTOs so the
        // mapping below reads their properties without null checks.
        var installation = data.Installation ?? new InstallationDto();
        var launch = data.Launch ?? new LaunchDto();
        var cpuCompatibility = launch.CpuCompatibility ?? new CpuCompatibilityDto();
        // Install folder defaults to product_{accessId}, and total size falls back to the sum of
        // file sizes, so files of 100 and 250 bytes give 350. A top-level installed, temporary or
        // option-file size wins only when above 0; otherwise the installation section's value is
        // used. When a content protection JSON string is present it is parsed by
        // ParseSignedContentProtection and also kept raw; otherwise the structured object is
        // mapped. Signature and key id are trimmed, and blank values become null.
        return new ProductManifest(
            accessId,
            data.ManifestId ?? string.Empty,
            data.ManifestRevision,
            installation.InstallFolderName ?? $"product_{accessId}",
            data.Download?.TotalSizeBytes ?? packageFiles.Sum(x => x.SizeBytes),
            packageFiles,
            new ProductInstallation(
                installation.ExtractEnabled,
                installation.RequiresAdministrator,
                installation.DeleteArchivesAfterInstall,
                installation.AskBeforeDeleteArchives,
                installation.CleanTempAfterInstall,
                installation.OptionFile?.Enabled ?? false,
                installation.OptionFile?.FolderName ?? "wot-option"),
            new ProductLaunch(
                launch.MainExecutablePath ?? string.Empty,
                launch.WorkingDirectory ?? ".",
                launch.Arguments,
                launch.RequiresSider,
                launch.SiderExecutablePath,
                launch.SiderWorkingDirectory,
                launch.SiderArguments,
                launch.RunSiderAsAdministrator,
                new CpuCompatibility(
                    cpuCompatibility.Enabled,
                    cpuCompatibility.DefaultMode ?? "intelCore",
                    cpuCompatibility.ApplyToGame,
                    cpuCompatibility.ApplyToSider,
                    cpuCompatibility.AllowUserOverride),
                launch.ContentKeyId,
                string.IsNullOrWhiteSpace(launch.ContentProtectionJson)
                    ? MapContentProtection(launch.ContentProtection)
                    : MapContentProtection(ParseSignedContentProtection(launch.ContentProtectionJson)),
                launch.RequiresInjection,
                launch.InjectDllPath,
                launch.MonitorProcessName,
                launch.ContentGate,
                string.IsNullOrWhiteSpace(launch.ContentProtectionJson) ? null : launch.ContentProtectionJson,
                string.IsNullOrWhiteSpace(launch.ContentProtectionSignature) ? null : launch.ContentProtectionSignature.Trim(),
                string.IsNullOrWhiteSpace(launch.ContentProtectionKeyId) ? null : launch.ContentProtectionKeyId.Trim()),
            data.InstalledSizeBytes > 0 ? data.InstalledSizeBytes : installation.InstalledSizeBytes,
            data.TemporarySizeBytes > 0 ? data.TemporarySizeBytes : installation.TemporarySizeBytes,
            data.OptionFileSizeBytes > 0 ? data.OptionFileSizeBytes : installation.OptionFileSizeBytes,
            data.Download?.ArchivePassword);
    }

    /// <summary>
    /// Sorts by Order before mapping, so array position follows the manifest's order. Title falls
    /// back to the file name, then a fixed label; a missing part number becomes 1; a mirror URL is
    /// kept, trimmed, only if IsHttpUrl accepts it. A null list gives an empty array.
    /// </summary>
    private static ProductPackageFile[] MapPackageFiles(IReadOnlyList<ManifestFileDto>? files) => files?
            .OrderBy(x => x.Order)
            .Select(x => new ProductPackageFile(
                x.FileId,
                x.Title ?? x.FileName ?? "آرشیو",
                x.FileName ?? string.Empty,
                x.SizeBytes,
                x.Sha256 ?? string.Empty,
                x.PartNumber ?? 1,
                x.Order,
                x.Sha256Signature,
                x.SignatureKeyId,
                IsHttpUrl(x.MirrorUrl) ? x.MirrorUrl.Trim() : null))
            .ToArray() ?? [];

    /// <summary>
    /// Trims and lowercases before matching, so " OnSpecificDate " becomes "onspecificdate" and
    /// maps to "on_date". Null, blank or unrecognised values all map to "instant".
    /// </summary>
    private static string NormalizeNotificationMomentType(string? value)
    {
        var normalized = value?.Trim().ToLowerInvariant();
        return normalized switch
        {
            "always" => "always",
            "on_date" or "onspecificdate" or "specific_date" or "date" => "on_date",
            _ => "instant"
        };
    }
}
