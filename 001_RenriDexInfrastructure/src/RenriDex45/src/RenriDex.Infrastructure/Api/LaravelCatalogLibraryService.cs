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
    public async Task<LauncherClubSummary?> GetClubSummaryAsync(CancellationToken cancellationToken = default)
    {
        if (_authentication.CurrentSession is null || _authentication.CurrentSession.IsOffline)
        {
            return null;
        }

        using var request = CreateAuthenticatedRequest(HttpMethod.Get, EllatroPortalApiRoutes.ClubEngine.Summary);
        using var response = await SendAsync(request, cancellationToken).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }

        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
        var envelope = await response.Content.ReadFromJsonAsync<ApiEnvelope<ClubSummaryDto>>(_jsonOptions, cancellationToken).ConfigureAwait(false);
        var data = envelope?.Data;
        if (data is null)
        {
            return null;
        }

        var points = data.Points;
        var level = data.Level;
        return new LauncherClubSummary(
            points?.Balance ?? 0,
            string.IsNullOrWhiteSpace(level?.Title) ? "Новичок" : level.Title!,
            level?.Badge,
            string.IsNullOrWhiteSpace(level?.ColorKey) ? LauncherLevelColorKind.Bronze.ToApiValue() : level.ColorKey!,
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

    public async Task<IReadOnlyList<LauncherGuide>> GetGuidesAsync(CancellationToken cancellationToken = default)
    {
        using var request = CreateAuthenticatedRequest(HttpMethod.Get, EllatroPortalApiRoutes.Launcher.Guides);
        using var response = await SendAsync(request, cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);

        var envelope = await response.Content.ReadFromJsonAsync<ApiEnvelope<IReadOnlyList<LauncherGuideDto>>>(_jsonOptions, cancellationToken)
            .ConfigureAwait(false);
        return (envelope?.Data ?? [])
            .Select(x => new LauncherGuide(
                x.GuideId ?? string.Empty,
                x.Title ?? "Гайд",
                x.Summary ?? string.Empty,
                x.Body ?? x.Summary ?? string.Empty,
                NormalizeGuideChannel(x.Channel),
                x.Priority,
                x.Published ?? false,
                x.RequiresLogin ?? false,
                x.RequiresVip ?? false,
                NormalizeLocalImageUrl(x.ImageUrl)))
            .ToArray();
    }

    public async Task<IReadOnlyList<LauncherNotification>> GetNotificationsAsync(CancellationToken cancellationToken = default)
    {
        using var request = CreateAuthenticatedRequest(HttpMethod.Get, EllatroPortalApiRoutes.Launcher.Notifications);
        using var response = await SendAsync(request, cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);

        var envelope = await response.Content.ReadFromJsonAsync<ApiEnvelope<IReadOnlyList<LauncherNotificationDto>>>(_jsonOptions, cancellationToken)
            .ConfigureAwait(false);
        return (envelope?.Data ?? [])
            .Select(x => new LauncherNotification(
                x.NotificationId ?? string.Empty,
                x.Title ?? "Уведомление",
                x.Summary ?? string.Empty,
                x.Body ?? x.Summary ?? string.Empty,
                NormalizeGuideChannel(x.Channel),
                x.Priority,
                x.Popup ?? false,
                x.PublishedAt,
                x.ExpiresAt,
                x.Enabled ?? false,
                x.RequiresLogin ?? false,
                x.RequiresVip ?? false,
                NormalizeNotificationMomentType(x.MomentType),
                x.MomentDate,
                x.MomentAt,
                x.MomentTimeZone,
                x.MomentDaysOfWeek ?? [],
                x.MomentDaysOfMonth ?? [],
                x.MomentMonths ?? [],
                x.MomentWindowStart,
                x.MomentWindowEnd,
                x.MomentMasterTab,
                x.MomentSubTab,
                x.MomentDisplayDurationSeconds,
                x.MomentRepeatEnabled ?? false,
                x.MomentRepeatIntervalMinutes ?? 0,
                x.MomentMaxShows ?? 0,
                x.MomentPrompt,
                x.MomentActionLabel,
                x.MomentActionRoute,
                x.MomentActionUrl,
                NormalizeLocalImageUrl(x.ImageUrl),
                NormalizeLocalImageUrl(x.MomentIconUrl)))
            .ToArray();
    }

    public async Task<IReadOnlyList<LauncherSlide>> GetSlidesAsync(CancellationToken cancellationToken = default)
    {
        using var request = CreateAuthenticatedRequest(HttpMethod.Get, EllatroPortalApiRoutes.Launcher.Slides);
        using var response = await SendAsync(request, cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);

        var envelope = await response.Content.ReadFromJsonAsync<ApiEnvelope<IReadOnlyList<LauncherSlideDto>>>(_jsonOptions, cancellationToken)
            .ConfigureAwait(false);
        return (envelope?.Data ?? [])
            .Select(x => new LauncherSlide(
                x.SlideId ?? string.Empty,
                x.Title ?? "Банер",
                x.Subtitle ?? x.Summary ?? string.Empty,
                NormalizeGuideChannel(x.Channel),
                x.PublishedAt,
                x.ExpiresAt,
                NormalizeLocalImageUrl(x.ImageUrl) ?? x.ImageUrl ?? string.Empty))
            .ToArray();
    }

    public async Task<ProductManifest> GetProductManifestAsync(long accessId, CancellationToken cancellationToken = default)
    {
        using var request = CreateAuthenticatedRequest(HttpMethod.Get, $"/api/client/v1/catalog/products/{accessId}/manifest");
        using var response = await SendAsync(request, cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);

        var envelope = await response.Content.ReadFromJsonAsync<ApiEnvelope<ManifestDto>>(_jsonOptions, cancellationToken)
            .ConfigureAwait(false)
            ?? throw new LauncherApiException("Лаунчер получил пустую манифест клиента.", "LAUNCHER_EMPTY_MANIFEST");
        var data = envelope.Data;
        var packageFiles = data.Download?.Files?
            .OrderBy(x => x.Order)
            .Select(x => new ProductPackageFile(
                x.FileId,
                x.Title ?? x.FileName ?? "Архив",
                x.FileName ?? string.Empty,
                x.SizeBytes,
                x.Sha256 ?? string.Empty,
                x.PartNumber ?? 1,
                x.Order,
                x.Sha256Signature,
                x.SignatureKeyId,
                IsHttpUrl(x.MirrorUrl) ? x.MirrorUrl.Trim() : null))
            .ToArray() ?? [];
        if (packageFiles.Length == 0)
        {
            throw new LauncherApiException("В манифесте клиента нет архивов.", "LAUNCHER_MANIFEST_WITHOUT_ARCHIVES");
        }

        var installation = data.Installation ?? new InstallationDto();
        var launch = data.Launch ?? new LaunchDto();
        var cpuCompatibility = launch.CpuCompatibility ?? new CpuCompatibilityDto();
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

    public async Task<IReadOnlyList<ModSummary>> GetAccessModsAsync(long accessId, CancellationToken cancellationToken = default)
    {
        using var request = CreateAuthenticatedRequest(HttpMethod.Get, $"/api/client/v1/catalog/products/{accessId}/mods");
        using var response = await SendAsync(request, cancellationToken).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.NotFound || response.StatusCode == HttpStatusCode.NoContent)
        {
            return [];
        }

        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
        var contentType = response.Content.Headers.ContentType?.MediaType;
        if (!string.IsNullOrWhiteSpace(contentType)
            && !contentType.Equals("application/json", StringComparison.OrdinalIgnoreCase))
        {
            return [];
        }

        var contentLength = response.Content.Headers.ContentLength;
        if (contentLength is 0 or (<= 3 and > 0))
        {
            return [];
        }

        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        const int prefixProbeBytes = 32;
        var prefix = new byte[prefixProbeBytes];
        var prefixRead = await stream.ReadAsync(prefix.AsMemory(0, prefix.Length), cancellationToken).ConfigureAwait(false);
        if (prefixRead is 0 or < 2)
        {
            return [];
        }

        var prefixText = System.Text.Encoding.UTF8.GetString(prefix.AsSpan(0, prefixRead));
        var trimmedPrefix = prefixText.TrimStart();
        if (string.IsNullOrEmpty(trimmedPrefix) || (trimmedPrefix[0] != '{' && trimmedPrefix[0] != '['))
        {
            return [];
        }

        await using var prefixedStream = new PrefixedReadStream(prefix, prefixRead, stream);
        using var document = await JsonDocument.ParseAsync(prefixedStream, cancellationToken: cancellationToken).ConfigureAwait(false);
        JsonElement? dataElement = document.RootElement.ValueKind switch
        {
            JsonValueKind.Object when document.RootElement.TryGetProperty("data", out var data) => data,
            JsonValueKind.Array => document.RootElement,
            _ => null
        };
        if (dataElement is not { ValueKind: JsonValueKind.Array } array)
        {
            return [];
        }

        return array.EnumerateArray()
            .Select(item => new ModSummary(
                item.TryGetProperty("mod_id", out var id) ? id.GetString() ?? string.Empty : string.Empty,
                item.TryGetProperty("slug", out var slug) ? slug.GetString() ?? string.Empty : string.Empty,
                item.TryGetProperty("title", out var title) ? title.GetString() ?? string.Empty : string.Empty,
                item.TryGetProperty("summary", out var summary) ? summary.GetString() ?? string.Empty : string.Empty,
                item.TryGetProperty("best_version_label", out var version) ? version.GetString() : null,
                item.TryGetProperty("publisher", out var publisher) ? publisher.GetString() : null,
                item.TryGetProperty("compatibility_json", out var compat) ? compat.GetString() : null,
                item.TryGetProperty("game_version", out var gameVer) ? gameVer.GetString() : null,
                item.TryGetProperty("tags_csv", out var tags) ? tags.GetString() : null,
                item.TryGetProperty("published", out var published) && published.ValueKind is JsonValueKind.True or JsonValueKind.False
                    ? published.GetBoolean()
                    : false,
                item.TryGetProperty("requires_vip", out var requiresVip) && requiresVip.ValueKind is JsonValueKind.True or JsonValueKind.False
                    ? requiresVip.GetBoolean()
                    : false,
                item.TryGetProperty("featured", out var featured) && featured.ValueKind is JsonValueKind.True or JsonValueKind.False
                    ? featured.GetBoolean()
                    : false,
                item.TryGetProperty("icon_url", out var icon) ? icon.GetString() : null,
                item.TryGetProperty("cover_url", out var cover) ? cover.GetString() : null,
                item.TryGetProperty("card_url", out var card) ? card.GetString() : null,
                item.TryGetProperty("video_url", out var video) ? video.GetString() : null,
                item.TryGetProperty("changelog", out var changelog) ? changelog.GetString() : null,
                item.TryGetProperty("install_dir", out var installDir) ? installDir.GetString() : null,
                item.TryGetProperty("total_size_bytes", out var totalSize) && totalSize.ValueKind == JsonValueKind.Number
                    ? totalSize.GetInt64()
                    : 0L,
                item.TryGetProperty("effective_price_points", out var price) && price.ValueKind == JsonValueKind.Number
                    ? price.GetInt32()
                    : 0,
                item.TryGetProperty("effective_discount_percent", out var discount) && discount.ValueKind == JsonValueKind.Number
                    ? discount.GetInt32()
                    : 0,
                item.TryGetProperty("currency", out var currency) ? currency.GetString() : null,
                item.TryGetProperty("official", out var official) && official.ValueKind is JsonValueKind.True or JsonValueKind.False
                    ? official.GetBoolean()
                    : false))
            .Where(m => !string.IsNullOrWhiteSpace(m.ModId))
            .ToArray();
    }

    private async Task<IReadOnlyList<ProductSummary>> GetCatalogSectionAsync(
        string relativeUri,
        ProductChannel channel,
        CancellationToken cancellationToken)
    {
        using var request = CreateAuthenticatedRequest(HttpMethod.Get, relativeUri);
        using var response = await SendAsync(request, cancellationToken).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            throw new LauncherApiException("Сессия лаунчера закончилась. Нужно войти снова.", "LAUNCHER_UNAUTHORIZED", response.StatusCode);
        }

        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
        var envelope = await response.Content.ReadFromJsonAsync<ApiEnvelope<IReadOnlyList<CatalogItemDto>>>(_jsonOptions, cancellationToken)
            .ConfigureAwait(false);
        var data = envelope?.Data ?? [];
        return data.Select(item => MapProduct(item, channel)).ToArray();
    }

    private static ProductSummary MapProduct(CatalogItemDto item, ProductChannel channel)
    {
        var access = item.Access;
        var gameVersion = item.Client?.Version?.Version
            ?? access?.Version?.Version
            ?? item.Product?.GameVersion;
        var requiredPatch = item.Client?.RequiredPatch?.Version
            ?? access?.RequiredPatch?.Version;
        var compatibilityPatchStatus = item.Client?.PatchStatus
            ?? access?.PatchStatus
            ?? "unknown";
        return new ProductSummary(
            item.ProductId,
            access?.AccessId ?? 0,
            item.Title ?? "RenriDex",
            item.Subtitle,
            item.Summary,
            item.Status ?? "active",
            channel,
            Math.Max(0, item.PriceToman),
            Math.Clamp(item.DiscountPercent, 0, 100),
            item.EffectivePriceToman ?? item.PriceToman,
            item.Owned,
            item.Vip,
            item.Updatable,
            string.IsNullOrWhiteSpace(item.UpdateStatus) ? "current" : item.UpdateStatus,
            item.InstallStatus,
            gameVersion,
            access?.WorldTarget,
            requiredPatch,
            compatibilityPatchStatus,
            item.Updatable,
            item.CatalogUrl ?? item.Url,
            item.Url,
            item.PromoVideoUrl,
            item.ImageUrl,
            item.CardImageUrl,
            item.BannerImageUrl,
            item.ClientPackageUrl,
            item.Product?.Category,
            item.Product?.Badge,
            item.Product?.Tags?.ToArray() ?? []);
    }

    private static string NormalizeGuideChannel(string? value)
    {
        return value switch
        {
            LauncherHomeContentChannels.Red => LauncherHomeContentChannels.Red,
            LauncherHomeContentChannels.Gold => LauncherHomeContentChannels.Gold,
            _ => LauncherHomeContentChannels.Silver
        };
    }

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

    private static string? NormalizeLocalImageUrl(string? value)
    {
        var normalized = EllatroPortalExternalMedia.NormalizeImageUrl(value);
        return string.IsNullOrWhiteSpace(normalized) ? null : normalized;
    }
}
