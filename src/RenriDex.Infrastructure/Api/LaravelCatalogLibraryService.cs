/*
 * Gives the launcher its catalog, library, product details, updates and notification state from
 * the launcher HTTP API, and falls back to per-account offline copies when the server cannot be
 * used. Authenticated calls build a bearer request with CreateAuthenticatedRequest and send it
 * through SendAsync. SendAsync turns transport failures and timeouts into LauncherApiException
 * codes, which the offline fallbacks then check. A successful catalog fetch fills _catalogCache,
 * and library items read it for images, free/paid kind and VIP flags, so the owned list loads the
 * catalog first when the cache is empty. Content-protection and mod-access DTOs are normalised
 * into core models, with null lists made empty and malformed entries dropped.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using RenriDex.Core.Contracts;
using RenriDex.Core.Models;
using RenriDex.Infrastructure.Auth;

namespace RenriDex.Infrastructure.Api;

public sealed partial class LaravelCatalogLibraryService : ICatalogService, ILibraryService, ILauncherCommerceService, IDisposable
{
    private readonly HttpClient _httpClient;
    private readonly IAuthenticationService _authentication;
    private readonly OfflineImageCache _offlineImageCache;
    private readonly OfflineProductCache _offlineCache = new();
    /// <summary>
    /// Web defaults plus snake_case names, so a property such as AccessId maps to the JSON key
    /// "access_id"; property matching ignores case.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true
    };
    /// <summary>
    /// Catalog items keyed by id. The whole dictionary is replaced on each successful catalog
    /// fetch, and MapLibraryItem reads it.
    /// </summary>
    private IReadOnlyDictionary<long, CatalogItemDto> _catalogCache = new Dictionary<long, CatalogItemDto>();

    public LaravelCatalogLibraryService(
        LauncherApiOptions options,
        IAuthenticationService authentication)
    {
        _authentication = authentication;
        _offlineImageCache = new OfflineImageCache(options.BaseAddress);
        // Every request through this client carries the JSON Accept header and the launcher
        // version and OS headers set below. Requests fail with a timeout after 30 seconds.
        _httpClient = new HttpClient
        {
            BaseAddress = options.BaseAddress,
            Timeout = TimeSpan.FromSeconds(30)
        };
        _httpClient.DefaultRequestHeaders.Accept.Add(
            new MediaTypeWithQualityHeaderValue("application/json"));
        _httpClient.DefaultRequestHeaders.Add("X-Launcher-Version", options.AppVersion);
        _httpClient.DefaultRequestHeaders.Add("X-Launcher-OS", "windows");
    }

    // Offline or unreachable: the catalog this account last saw; an offline licence limits it to its products.
    public Task<IReadOnlyList<ProductSummary>> GetLauncherProductsAsync(CancellationToken cancellationToken = default) =>
        WithOfflineCopyAsync<ProductSummary>(async () =>
        {
            var result = await GetAllCatalogItemsAsync(cancellationToken);
            // Item ids must be unique, because ToDictionary throws on a repeated key.
            _catalogCache = result.ToDictionary(static item => item.Id);
            return result.Select(MapCatalogItem).ToArray();
        }, _offlineCache.SaveLauncherProductsAsync, _offlineCache.GetLauncherProductsAsync, cancellationToken, LicensedIfOffline);

    // Offline or unreachable: the library this account last saw, limited as the catalog is.
    public Task<IReadOnlyList<ProductSummary>> GetOwnedProductsAsync(CancellationToken cancellationToken = default) =>
        WithOfflineCopyAsync<ProductSummary>(async () =>
        {
            // An empty cache means the catalog has not been loaded yet, or it came back empty, so
            // it is fetched first to let library items borrow catalog fields.
            if (_catalogCache.Count == 0)
            {
                await GetLauncherProductsAsync(cancellationToken);
            }

            var items = await GetAllLibraryItemsAsync(cancellationToken);
            return items.Select(item => MapLibraryItem(item, _catalogCache)).ToArray();
        }, _offlineCache.SaveOwnedProductsAsync, _offlineCache.GetOwnedProductsAsync, cancellationToken, LicensedIfOffline);

    public async Task MarkLauncherNotificationsReadAsync(
        IReadOnlyList<long> notificationIds,
        CancellationToken cancellationToken = default)
    {
        // Non-positive ids are dropped and repeats are removed. For example, [3, 0, 3, -1, 5]
        // becomes [3, 5].
        var ids = notificationIds
            .Where(static id => id > 0)
            .Distinct()
            .ToArray();
        if (ids.Length == 0)
        {
            return;
        }

        // The read state is stored locally before the server call, so it is kept even when the
        // call below fails or returns early.
        await _offlineCache.MarkLauncherNotificationsReadAsync(RequireCurrentUserId(), ids, cancellationToken);
        try
        {
            using var request = CreateAuthenticatedRequest(HttpMethod.Post, "/api/launcher/notifications/read");
            request.Content = JsonContent.Create(new { ids }, options: _jsonOptions);
            using var response = await SendAsync(request, cancellationToken);
            // A 401 ends the call quietly, and the local read marks stay in place.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                return;
            }

            await EnsureSuccessAsync(response, cancellationToken);
        }
        catch (Exception exception) when (CanUseOfflineSnapshot(exception))
        {
            // Only failures that CanUseOfflineSnapshot accepts are swallowed here; any other
            // exception reaches the caller.
            return;
        }
    }

    public async Task<ProductDetails> GetProductAsync(long productId, CancellationToken cancellationToken = default)
    {
        var userId = RequireCurrentUserId();
        // An offline session reads only the cached details and makes no network attempt.
        if (_authentication.CurrentSession?.IsOffline == true)
        {
            return await GetProductDetailsOfflineAsync(productId, userId, cancellationToken);
        }

        try
        {
            return await GetDetailsAsync(productId, cancellationToken, userId);
        }
        catch (LauncherApiException exception) when (CanUseOfflineCache(exception))
        {
            // The server cannot be reached: the details this account last received, if any.
            var cached = await _offlineCache.GetProductDetailsAsync(userId, productId, cancellationToken);
            if (cached is null)
            {
                // With no cached copy, the original API exception is rethrown unchanged.
                throw;
            }

            return cached;
        }
    }

    /// <summary>
    /// Logs the error and returns null for malformed JSON, so a bad payload yields no policy
    /// instead of an exception.
    /// </summary>
    private ContentProtectionDto? ParseSignedContentProtection(string json)
    {
        try
        {
            return JsonSerializer.Deserialize<ContentProtectionDto>(json, _jsonOptions);
        }
        catch (JsonException exception)
        {
            ApiDiagnosticsLog.Write("content_protection_decode_failed " + exception.Message);
            return null;
        }
    }

    private static ContentProtectionPolicy? MapContentProtection(ContentProtectionDto? dto)
    {
        if (dto is null)
        {
            return null;
        }

        // Missing lists become empty arrays. Modules are kept only when both path and hash are
        // non-blank.
        var markers = dto.FolderMarkers ?? [];
        var exact = dto.ExactPaths ?? [];
        var excluded = dto.ExcludedPaths ?? [];
        var modules = (dto.Modules ?? [])
            .Where(module => !string.IsNullOrWhiteSpace(module.Path) && !string.IsNullOrWhiteSpace(module.Sha256))
            .Select(module => new ContentProtectionModule(
                module.Path!,
                module.Tier ?? ra.aaw.CA(),
                module.Sha256!))
            .ToArray();
        // When the server omits a flag, strict module checking defaults to on and native DLL
        // enforcement defaults to off.
        var strict = dto.StrictModules ?? true;
        var enforceNativeDlls = dto.EnforceNativeDlls ?? false;
        // Keeps only 64-character hex strings, the length of a hex SHA-256 digest, and lowercases
        // them so later comparisons match regardless of case.
        var allowedGameDlls = (dto.AllowedGameDlls ?? [])
            .Where(hash => hash is { Length: 64 } && hash.All(Uri.IsHexDigit))
            .Select(hash => hash.ToLowerInvariant())
            .ToArray();
        var watermarkDto = dto.Watermark;
        // A watermark exists only when its code is exactly 16 hex characters and at least one site
        // is listed. Otherwise it is null.
        var watermark = watermarkDto?.Code is { Length: 16 } watermarkCode
            && watermarkDto.Sites is { Count: > 0 }
            && watermarkCode.All(Uri.IsHexDigit)
                ? new ContentWatermark(watermarkCode.ToLowerInvariant(), watermarkDto.Sites)
                : null;
        // Blank gate file paths are discarded.
        var gateFiles = (dto.GateFiles ?? []).Where(path => !string.IsNullOrWhiteSpace(path)).ToArray();

        return new ContentProtectionPolicy(
            markers,
            exact,
            excluded,
            modules,
            strict,
            enforceNativeDlls,
            allowedGameDlls,
            watermark,
            gateFiles);
    }

    private static ModAccessInfo? MapModAccess(ModAccessDto? dto)
    {
        if (dto is null)
        {
            return null;
        }

        // The type is trimmed and lowercased, so " VIP " and "vip" are treated the same.
        var type = string.IsNullOrWhiteSpace(dto.Type) ? ra.aaw.gz() : dto.Type.Trim().ToLowerInvariant();
        var locked = dto.Locked;
        var unlockSource = string.IsNullOrWhiteSpace(dto.UnlockSource)
            ? null
            : dto.UnlockSource.Trim().ToLowerInvariant();
        // A zero, negative or missing price becomes null.
        var priceToman = dto.PriceToman is > 0 ? dto.PriceToman : null;

        return new ModAccessInfo(type, locked, unlockSource, priceToman);
    }

    private async Task<IReadOnlyList<ProductUpdate>> GetUpdatesAsync(long accessId, CancellationToken cancellationToken)
    {
        // A non-positive access id returns an empty list without making any request.
        if (accessId <= 0)
        {
            return [];
        }
        try
        {
            using var request = CreateAuthenticatedRequest(HttpMethod.Post, $"/launcher/catalog/access/{accessId}/updates");
            // The endpoint receives an empty JSON object as its body.
            request.Content = new StringContent("{}", System.Text.Encoding.UTF8, "application/json");
            using var response = await SendAsync(request, cancellationToken);
            await EnsureSuccessAsync(response, cancellationToken);

            var payload = await response.Content.ReadFromJsonAsync<ApiEnvelope<IReadOnlyList<UpdateDto>>>(_jsonOptions, cancellationToken);
            // An update with no package gets size 0 and an empty file mapping, and a missing
            // option file gives an empty folder name.
            return payload?.Data?.Select(u => new ProductUpdate(
                u.Id, u.Version, u.Title, u.Description, u.Changelog, u.IsMandatory, u.HasOptionFile, u.OptionFile?.FolderName ?? "",
                u.PublishedAt, u.Package?.TotalSizeBytes ?? 0, MapPackageFiles(u.Package?.Files), u.InstalledSizeBytes,
                u.TemporarySizeBytes, u.OptionFileSizeBytes, u.Package?.ArchivePassword
            )).ToArray() ?? [];
        }
        catch
        {
            // Any failure gives an empty list instead of an error. This includes a missing token,
            // since the request is built inside the try block.
            return [];
        }
    }

    private HttpRequestMessage CreateAuthenticatedRequest(HttpMethod method, string path)
    {
        // Without a token, a LauncherApiException is thrown before any request is built.
        var accessToken = _authentication.CurrentSession?.AccessToken;
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            throw new LauncherApiException(
                ra.aaw.Eh(),
                "برای ادامه وارد حساب کاربری شوید.");
        }

        return new HttpRequestMessage(method, path)
        {
            Headers = { Authorization = new AuthenticationHeaderValue("Bearer", accessToken) }
        };
    }

    private async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        try
        {
            // Returns once the headers arrive, so the body is read later and the caller must
            // dispose the response.
            return await _httpClient.SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken);
        }
        catch (HttpRequestException exception)
        {
            ApiDiagnosticsLog.Write("http_transport_failed: " + exception.GetType().FullName);
            throw new LauncherApiException(
                "network_unavailable",
                "سرور لانچر در دسترس نیست. اتصال اینترنت را بررسی کنید.");
        }
        catch (TaskCanceledException exception) when (!cancellationToken.IsCancellationRequested)
        {
            // A cancellation the caller did not request is treated as the HttpClient timeout. When
            // the caller's own token is cancelled, the exception propagates unchanged.
            ApiDiagnosticsLog.Write("http_timeout: " + exception.GetType().FullName);
            throw new LauncherApiException(
                "api_timeout",
                "پاسخ سرور لانچر در زمان مقرر دریافت نشد. دوباره تلاش کنید.");
        }
    }

    private static bool HasVerifiedAccess(CatalogItemDto item)
    {
        var ownership = item.Ownership;
        // Counts as owned only if the item is owned, has access and has a positive access id. For
        // example, Owned true with AccessId 0 counts as not owned.
        return ownership is
        {
            Owned: true,
            HasAccess: true,
            AccessId: > 0
        };
    }

    private static ProductSummary MapCatalogItem(CatalogItemDto item)
    {
        // Ownership drives the Installed state, the access id and the subscription-unlock flag.
        var isOwned = HasVerifiedAccess(item);

        return new ProductSummary(
            item.Id,
            item.Title ?? ra.aaw.Ha(),
            item.Version ?? ra.aaw.fA(),
            item.Excerpt ?? string.Empty,
            item.HeroUrl ?? string.Empty,
            item.CardImageUrl ?? string.Empty,
            item.IsFree ? ProductAccessKind.Free : ProductAccessKind.Paid,
            isOwned
                ? ProductLocalState.Installed
                : ProductLocalState.NotInstalled,
            item.Capabilities?.SupportsModManager == true,
            ra.aaw.fA(),
            HasVerifiedAccess(item) ? item.Ownership!.AccessId : null,
            item.VipAccess?.Enabled == true,
            HasVerifiedAccess(item)
                && item.VipAccess?.UnlockedBySubscription == true,
            item.Actions?.CanBuy ?? false);
    }

    private static ProductSummary MapLibraryItem(
        LibraryItemDto item,
        IReadOnlyDictionary<long, CatalogItemDto> catalog)
    {
        // An item absent from the catalog leaves catalogItem null, so its image fields are empty
        // and its kind falls back to Paid.
        catalog.TryGetValue(item.SaleItem.Id, out var catalogItem);
        // Negative file sizes count as zero. For example, files of 100, -5 and 200 bytes add up to
        // 300.
        long sizeBytes = item.Files?.Sum(static file => Math.Max(0L, file.SizeBytes)) ?? 0L;
        var versionText = item.SaleItem.Version ?? ra.aaw.fA();

        // Every library item is reported as Installed. Its size text is the formatted file total
        // instead of a catalog value.
        return new ProductSummary(
            item.SaleItem.Id,
            item.SaleItem.Title ?? item.Product?.Title ?? ra.aaw.Ha(),
            versionText,
            item.SaleItem.Description ?? catalogItem?.Excerpt ?? string.Empty,
            catalogItem?.HeroUrl ?? string.Empty,
            catalogItem?.CardImageUrl ?? string.Empty,
            catalogItem?.IsFree == true ? ProductAccessKind.Free : ProductAccessKind.Paid,
            ProductLocalState.Installed,
            catalogItem?.Capabilities?.SupportsModManager == true,
            FormatBytes(sizeBytes),
            item.AccessId,
            catalogItem?.VipAccess?.Enabled == true,
            catalogItem?.VipAccess?.UnlockedBySubscription == true,
            catalogItem?.Actions?.CanBuy == true);
    }

    private static bool IsHttpUrl(string? value) =>
        Uri.TryCreate(value?.Trim(), UriKind.Absolute, out var uri)
        && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp);
}
