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
    private readonly JsonSerializerOptions _jsonOptions = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true
    };
    private IReadOnlyDictionary<long, CatalogItemDto> _catalogCache = new Dictionary<long, CatalogItemDto>();

    public LaravelCatalogLibraryService(
        LauncherApiOptions options,
        IAuthenticationService authentication)
    {
        _authentication = authentication;
        _offlineImageCache = new OfflineImageCache(options.BaseAddress);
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

    public async Task<IReadOnlyList<ProductSummary>> GetLauncherProductsAsync(CancellationToken cancellationToken = default)
    {
        var result = await GetAllCatalogItemsAsync(cancellationToken);
        _catalogCache = result.ToDictionary(static item => item.Id);
        return result.Select(MapCatalogItem).ToArray();
    }

    public async Task<IReadOnlyList<ProductSummary>> GetOwnedProductsAsync(CancellationToken cancellationToken = default)
    {
        var items = await GetAllLibraryItemsAsync(cancellationToken);
        return items.Select(item => MapLibraryItem(item, _catalogCache)).ToArray();
    }

    public async Task<IReadOnlyList<LauncherSlide>> GetLauncherSlidesAsync(CancellationToken cancellationToken = default)
    {
        var items = await GetAllCatalogItemsAsync(cancellationToken);
        var result = new List<LauncherSlide>();
        
        foreach (var item in items)
        {
            var slides = item.LauncherSlides ?? [];
            foreach (var s in slides)
            {
                var image = s.Image;
                if (image is not null && IsHttpUrl(image.Url))
                {
                    result.Add(new LauncherSlide(
                        image.Url!,
                        s.Title ?? string.Empty,
                        s.Description ?? string.Empty,
                        s.CallToActionText ?? string.Empty,
                        s.CallToActionUri ?? string.Empty
                    ));
                }
            }
        }
        
        return result;
    }

    public async Task<IReadOnlyList<LauncherNotification>> GetLauncherNotificationsAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            using var request = CreateAuthenticatedRequest(HttpMethod.Get, "/api/launcher/notifications");
            using var response = await SendAsync(request, cancellationToken);
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                return [];
            }

            await EnsureSuccessAsync(response, cancellationToken);

            var payload = await response.Content.ReadFromJsonAsync<NotificationsResponseDto>(
                               _jsonOptions,
                               cancellationToken)
                           ?? throw new LauncherApiException(
                               "The notifications service returned an invalid response.",
                               LauncherApiErrorKind.InvalidResponse);

            StoreOfflineImage(OfflineCatalogSnapshot.ManagedNotificationImageUrl, payload.ManagedImage?.Uri);
            var result = (payload.Data ?? [])
                .Where(static item => item.Id > 0 && !item.IsRead)
                .Select(item =>
                {
                    var imageUrl = !item.IsTextOnly &&
                                   item.Image is not null &&
                                   IsHttpUrl(item.Image.Url)
                        ? item.Image.Url!
                        : OfflineCatalogSnapshot.ManagedNotificationImageUrl;
                    StoreOfflineImage(imageUrl, item.Image?.Uri);

                    return new LauncherNotification(
                        item.Id,
                        string.IsNullOrWhiteSpace(item.Title) ? "پیام جدید" : item.Title.Trim(),
                        item.IsTextOnly ? "" : item.Content?.Trim() ?? "",
                        imageUrl,
                        item.IsTextOnly,
                        item.CreatedAt);
                })
                .ToArray();
            await CacheOfflineSnapshotAsync(
                cancellationToken: cancellationToken,
                notifications: result);
            return result;
        }
        catch (Exception exception) when (CanUseOfflineSnapshot(exception))
        {
            return (await _offlineCache.GetAsync(cancellationToken))?.Notifications ?? [];
        }
    }

    public async Task MarkLauncherNotificationsReadAsync(
        IReadOnlyList<long> notificationIds,
        CancellationToken cancellationToken = default)
    {
        var ids = notificationIds
            .Where(static id => id > 0)
            .Distinct()
            .ToArray();
        if (ids.Length == 0)
        {
            return;
        }

        try
        {
            using var request = CreateAuthenticatedRequest(HttpMethod.Post, "/api/launcher/notifications/read");
            request.Content = JsonContent.Create(new { ids }, options: _jsonOptions);
            using var response = await SendAsync(request, cancellationToken);
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                return;
            }

            await EnsureSuccessAsync(response, cancellationToken);
        }
        catch (Exception exception) when (CanUseOfflineSnapshot(exception))
        {
            return;
        }
    }

    public async Task<IReadOnlyList<LauncherGuide>> GetLauncherGuidesAsync(CancellationToken cancellationToken = default)
    {
        var items = await GetAllCatalogItemsAsync(cancellationToken);
        var result = new List<LauncherGuide>();
        
        foreach (var item in items)
        {
            var guides = item.LauncherGuides ?? [];
            foreach (var g in guides)
            {
                if (!string.IsNullOrWhiteSpace(g.Guide))
                {
                    result.Add(new LauncherGuide(
                        g.Title ?? string.Empty,
                        g.Guide
                    ));
                }
            }
        }
        
        return result;
    }

    public async Task<LauncherClubSummary> GetClubSummaryAsync(CancellationToken cancellationToken = default)
    {
        return new LauncherClubSummary(
            919,
            17,
            false,
            "https://telegram.me/example_community",
            "https://telegram.me/example_premium"
        );
    }

    public async Task<ProductDetails> GetProductAsync(long productId, CancellationToken cancellationToken = default)
    {
        var items = await GetAllCatalogItemsAsync(cancellationToken);
        var item = items.FirstOrDefault(i => i.Id == productId);
        if (item is null)
        {
            throw new LauncherApiException(
                "محصول موردنظر در دسترس نیست.",
                LauncherApiErrorKind.ProductUnavailable);
        }
        
        using var request = new HttpRequestMessage(HttpMethod.Get, $"/api/launcher/catalog/items/{productId}");
        using var response = await SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        var payload = await response.Content.ReadFromJsonAsync<CatalogItemResponseDto>(_jsonOptions, cancellationToken)
            ?? throw new LauncherApiException(
                "اطلاعات محصول از سرور دریافت نشد.",
                LauncherApiErrorKind.InvalidResponse);

        var details = payload.Data ?? item;
        var selectedFile = SelectCatalogInstallerFile(details.Files)
            ?? throw new LauncherApiException(
                "فایل قابل نصب این محصول در دسترس نیست.",
                LauncherApiErrorKind.ProductUnavailable);
        var version = details.Version ?? ra.aaw.ez();

        return new ProductDetails(
            details.Id,
            details.Title ?? ra.aaw.dny(),
            version,
            details.Excerpt ?? string.Empty,
            details.HeroUrl ?? string.Empty,
            details.CardImageUrl ?? details.HeroUrl ?? string.Empty,
            [],
            [],
            [
                new ProductUpdate(
                    version,
                    ra.aaw.chO(),
                    ra.aaw.aab(),
                    [])
            ],
            [],
            [],
            new ProductFileAccessInfo(
                details.VipAccess?.Enabled == true
                    ? ProductAccessKind.Vip
                    : details.IsFree
                        ? ProductAccessKind.Free
                        : ProductAccessKind.Paid,
                false,
                (details.VipAccess?.Enabled == true && !details.VipAccess.UnlockedBySubscription)
                    || (!details.IsFree && details.Capabilities?.CanBuyOrClaim != false),
                false,
                ProductAccessVisual.Owned,
                new ProductAccessChip(
                    ra.aaw.bqJ(),
                    ra.aaw.bqk(),
                    ProductAccessChipStyle.Primary),
                (details.VipAccess?.Enabled == true
                    ? ra.aaw.aaK()
                    : !details.IsFree
                        ? ra.aaw.cey()
                        : ra.aaw.aaG()),
                null,
                null,
                (details.VipAccess?.Enabled == true
                    ? "اشتراک در دسترس باشد و به حساب شما متصل شود."
                    : !details.IsFree
                        ? ra.aaw.bml()
                        : ra.aaw.aaH()),
                (details.VipAccess?.Enabled == true
                    ? ra.aaw.xT()
                    : !details.IsFree
                        ? ra.aaw.dnm()
                        : ra.aaw.aat()),
                (details.VipAccess?.Enabled == true
                    ? ra.aaw.ahC()
                    : !details.IsFree
                        ? ra.aaw.xT()
                        : ra.aaw.VA()),
                true,
                0,
                false,
                -2L,
                details.IsFree,
                null,
                0,
                null,
                null),
            true);
    }

    public async Task<long> ClaimFreeProductAsync(long saleItemId, CancellationToken cancellationToken = default)
    {
        using var request = CreateAuthenticatedRequest(HttpMethod.Post, "/launcher/commerce/claim");
        request.Content = JsonContent.Create(new { sale_item_id = saleItemId }, options: _jsonOptions);
        using var response = await SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);

        var payload = await response.Content.ReadFromJsonAsync<ClaimResultDto>(_jsonOptions, cancellationToken)
            ?? throw new LauncherApiException(
                "The launcher service returned an invalid response.",
                LauncherApiErrorKind.InvalidResponse);
        if (!payload.Success)
        {
            throw new LauncherApiException(
                "محصول فعال نصب پیدا نشد.",
                LauncherApiErrorKind.ProductUnavailable);
        }

        return payload.AccessId;
    }

    public async Task<LauncherCheckout> BeginCheckoutAsync(long saleItemId, CancellationToken cancellationToken = default)
    {
        using var request = CreateAuthenticatedRequest(HttpMethod.Post, "/launcher/commerce/checkout");
        request.Content = JsonContent.Create(new { sale_item_id = saleItemId }, options: _jsonOptions);
        using var response = await SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);

        var payload = await response.Content.ReadFromJsonAsync<CheckoutDto>(_jsonOptions, cancellationToken)
            ?? throw new LauncherApiException(
                "The checkout service returned an invalid response.",
                LauncherApiErrorKind.InvalidResponse);
        return new LauncherCheckout(
            payload.GatewayUrl ?? string.Empty,
            payload.StatusUrl ?? string.Empty,
            payload.ConsumeUrl ?? string.Empty,
            payload.State,
            payload.ExpiresAt);
    }

    public async Task<LauncherCheckoutResult> ConsumeCheckoutAsync(string state, CancellationToken cancellationToken = default)
    {
        using var request = CreateAuthenticatedRequest(HttpMethod.Post, "/launcher/commerce/checkout/consume");
        request.Content = JsonContent.Create(new { state }, options: _jsonOptions);
        using var response = await SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);

        var payload = await response.Content.ReadFromJsonAsync<CheckoutResultDto>(_jsonOptions, cancellationToken)
            ?? throw new LauncherApiException(
                "The checkout service returned an invalid response.",
                LauncherApiErrorKind.InvalidResponse);
        return new LauncherCheckoutResult(
            payload.Success,
            payload.Status,
            payload.Message ?? string.Empty,
            payload.OrderId,
            payload.AccessId);
    }

    public async Task<LauncherCheckout> BeginModCheckoutAsync(long modId, CancellationToken cancellationToken = default)
    {
        using var request = CreateAuthenticatedRequest(HttpMethod.Post, "/launcher/mods/checkout");
        request.Content = JsonContent.Create(new { mod_id = modId }, options: _jsonOptions);
        using var response = await SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);

        var payload = await response.Content.ReadFromJsonAsync<CheckoutDto>(_jsonOptions, cancellationToken)
            ?? throw new LauncherApiException(
                "The checkout service returned an invalid response.",
                LauncherApiErrorKind.InvalidResponse);
        return new LauncherCheckout(
            payload.GatewayUrl ?? string.Empty,
            payload.StatusUrl ?? string.Empty,
            payload.ConsumeUrl ?? string.Empty,
            payload.State,
            payload.ExpiresAt);
    }

    private async Task<ProductDetails> GetOnlineProductAsync(long userId, long productId, CancellationToken cancellationToken)
    {
        var catalogTask = GetAllCatalogItemsAsync(cancellationToken);
        var libraryTask = GetAllLibraryItemsAsync(cancellationToken);
        var librariesTask = FetchStructuredInstalledLibrariesAsync("805307", cancellationToken);

        await Task.WhenAll(catalogTask, libraryTask, librariesTask);

        var catalogItems = await catalogTask;
        var libraryItems = await libraryTask;
        var structuredLibraries = await librariesTask;

        var catalog = catalogItems.ToDictionary(static item => item.Id);
        var libraryBySaleItemId = libraryItems.ToDictionary(static item => item.SaleItem.Id);

        if (!catalog.TryGetValue(productId, out var item))
        {
            throw new LauncherApiException(
                ra.aaw.BB(),
                LauncherApiErrorKind.ProductUnavailable);
        }

        if (!string.IsNullOrWhiteSpace(item.HeroUrl))
        {
            await _offlineImageCache.EnsureCachedAsync(item.HeroUrl, cancellationToken);
        }
        if (!string.IsNullOrWhiteSpace(item.CardImageUrl))
        {
            await _offlineImageCache.EnsureCachedAsync(item.CardImageUrl, cancellationToken);
        }

        var isFree = item.IsFree;
        var isOwned = HasVerifiedAccess(item);
        var libraryItem = libraryBySaleItemId.GetValueOrDefault(productId);

        var versionText = item.Version ?? ra.aaw.ajJ();

        // Parse screenshots
        var screenshots = item.Screenshots ?? [];
        var mods = await GetModsAsync(libraryItem?.AccessId ?? 0L, libraryItem?.Product?.Manifest, cancellationToken);

        // Parse updates
        var updates = await GetUpdatesAsync(libraryItem?.AccessId ?? 0L, cancellationToken);

        // Parse installed files from manifest
        var files = libraryItem?.Product?.Manifest?.Files?.Count > 0
            ? libraryItem.Product.Manifest.Files.Select(static f => new ProductFile(f.Name, f.Size, f.Sha256 ?? "")).ToArray()
            : [];

        var supportsModManager = item.Capabilities?.SupportsModManager == true;
        var selectedFile = SelectCatalogInstallerFile(files);
        var signedFileAccess = libraryItem?.Download is null
            ? null
            : new ProductFileAccessInfo(
                item.VipAccess?.Enabled == true
                    ? ProductAccessKind.Vip
                    : item.IsFree
                        ? ProductAccessKind.Free
                        : ProductAccessKind.Paid,
                false,
                false,
                false,
                ProductAccessVisual.Owned,
                new ProductAccessChip(
                    ra.aaw.bqJ(),
                    ra.aaw.bqk(),
                    ProductAccessChipStyle.Primary),
                ra.aaw.MA(),
                null,
                null,
                ra.aaw.aaJ(),
                ra.aaw.MA(),
                ra.aaw.aaM(),
                true,
                0,
                false,
                -2L,
                false,
                null,
                0,
                null,
                new ProductFileDownloadDescriptor(
                    libraryItem.AccessId,
                    libraryItem.Download.Mirrors,
                    libraryItem.Download.Sha256,
                    libraryItem.Download.SizeBytes));

        // VIP
        var vipAccess = item.VipAccess is not null
            ? new VipAccessInfo(
                item.VipAccess.Enabled,
                item.VipAccess.SubscriptionProductId)
            : null;

        var displayVersion = isOwned && selectedFile?.Version is { Length: > 0 }
            ? selectedFile.Version
            : versionText;

        var details = new ProductDetails(
            item.Id, item.Title ?? ra.aaw.dny(), displayVersion, item.Excerpt ?? string.Empty, item.HeroUrl ?? string.Empty, item.CardImageUrl ?? string.Empty,
            mods, screenshots, updates, files, [],
            new ProductFileAccessInfo(
                item.VipAccess?.Enabled == true
                    ? ProductAccessKind.Vip
                    : item.IsFree
                        ? ProductAccessKind.Free
                        : ProductAccessKind.Paid,
                false,
                (item.VipAccess?.Enabled == true && !item.VipAccess.UnlockedBySubscription)
                    || (!item.IsFree && item.Capabilities?.CanBuyOrClaim != false),
                false,
                ProductAccessVisual.Owned,
                new ProductAccessChip(
                    ra.aaw.bqJ(),
                    ra.aaw.bqk(),
                    ProductAccessChipStyle.Primary),
                (item.VipAccess?.Enabled == true
                    ? ra.aaw.aaK()
                    : item.IsFree
                        ? ra.aaw.lb()
                        : ra.aaw.cey()),
                null,
                null,
                (item.VipAccess?.Enabled == true
                    ? "اشتراک در دسترس باشد و به حساب شما متصل شود."
                    : item.IsFree
                        ? ra.aaw.aaH()
                        : ra.aaw.bml()),
                (item.VipAccess?.Enabled == true
                    ? ra.aaw.xT()
                    : item.IsFree
                        ? ra.aaw.aat()
                        : ra.aaw.dnm()),
                (item.VipAccess?.Enabled == true
                    ? ra.aaw.ahC()
                    : item.IsFree
                        ? ra.aaw.VA()
                        : ra.aaw.xT()),
                true,
                0,
                false,
                -2L,
                item.IsFree,
                null,
                0,
                null,
                null),
            isOwned,
            supportsModManager,
            vipAccess,
            signedFileAccess);

        _offlineCache.Upsert(details, librariesTask.IsCompletedSuccessfully ? librariesTask.Result : null);
        return details;
    }

    private async Task<ProductDetails> GetOfflineProductAsync(
        long userId,
        long productId,
        CancellationToken cancellationToken)
    {
        var snapshot = await _offlineCache.GetAsync(cancellationToken);
        var details = snapshot?.Product(productId);
        if (details is null || !details.Access.IsOwned || details.Files.Count == 0)
        {
            throw new LauncherApiException(
                "محصول مجاز قبلی به‌صورت آفلاین در دسترس نیست.",
                LauncherApiErrorKind.Offline);
        }
        foreach (var imageUrl in new[] { details.HeroImageUrl, details.CardImageUrl })
        {
            if (!string.IsNullOrWhiteSpace(imageUrl)
                && !await _offlineImageCache.EnsureCachedAsync(imageUrl, cancellationToken))
            {
                throw new LauncherApiException(
                    "تصویر محصول هنوز در کش آفلاین ذخیره نشده است.",
                    LauncherApiErrorKind.Offline);
            }
        }

        return details;
    }

    private async Task ActivateOfflineSessionAsync(CancellationToken cancellationToken)
    {
        if (_authentication is not LaravelAuthenticationService authentication)
        {
            throw new LauncherApiException(
                "نشست محلی آماده نیست.",
                LauncherApiErrorKind.Unauthorized);
        }

        await AuthenticationStartupCache.ActivateOfflineStartupSessionAsync(
            authentication,
            withBalance: false,
            cancellationToken);
    }

    private async Task<ProductManifest?> GetManifestAsync(long accessId, CancellationToken cancellationToken)
    {
        try
        {
            using var request = CreateAuthenticatedRequest(HttpMethod.Post, $"/launcher/catalog/access/{accessId}/manifest");
            request.Content = new StringContent("{}", System.Text.Encoding.UTF8, "application/json");
            using var response = await SendAsync(request, cancellationToken);
            await EnsureSuccessAsync(response, cancellationToken);

            var raw = await response.Content.ReadAsStringAsync(cancellationToken);
            var dto = JsonSerializer.Deserialize<ManifestDto>(raw, _jsonOptions);
            if (dto?.Success != true) return null;

            var files = ParseManifestFiles(raw);
            var version = dto.Version ?? ra.aaw.aca();
            var name = dto.Name ?? "Product";

            return new ProductManifest(
                name,
                version,
                "",
                "",
                [],
                files,
                true,
                dto.Signing?.SignedManifest,
                dto.Signing?.Signature,
                null,
                1,
                dto.EffectiveContentProtectionJson is null
                    ? null
                    : MapContentProtection(ParseSignedContentProtection(dto.EffectiveContentProtectionJson)));
        }
        catch
        {
            return null;
        }
    }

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
        var strict = dto.StrictModules ?? true;
        var enforceNativeDlls = dto.EnforceNativeDlls ?? false;
        var allowedGameDlls = (dto.AllowedGameDlls ?? [])
            .Where(hash => hash is { Length: 64 } && hash.All(Uri.IsHexDigit))
            .Select(hash => hash.ToLowerInvariant())
            .ToArray();
        var watermarkDto = dto.Watermark;
        var watermark = watermarkDto?.Code is { Length: 16 } watermarkCode
            && watermarkDto.Sites is { Count: > 0 }
            && watermarkCode.All(Uri.IsHexDigit)
                ? new ContentWatermark(watermarkCode.ToLowerInvariant(), watermarkDto.Sites)
                : null;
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

    private async Task<IReadOnlyList<ModSummary>> GetModsAsync(
        long accessId, 
        ProductManifest? manifest, 
        CancellationToken cancellationToken)
    {
        if (manifest?.Mods is { Count: > 0 })
        {
            return manifest.Mods.Select(m => new ModSummary(
                m.Name, m.Version, m.Filename, m.SizeBytes, m.Sha256, m.Target, m.Description,
                m.Core, m.Access
            )).ToArray();
        }

        if (accessId <= 0)
        {
            return [];
        }

        try
        {
            using var request = CreateAuthenticatedRequest(HttpMethod.Post, $"/launcher/mods/access/{accessId}");
            request.Content = new StringContent("{}", System.Text.Encoding.UTF8, "application/json");
            using var response = await SendAsync(request, cancellationToken);
            await EnsureSuccessAsync(response, cancellationToken);

            var payload = await response.Content.ReadFromJsonAsync<IReadOnlyList<ModDto>>(_jsonOptions, cancellationToken);
            return payload?.Select(m => new ModSummary(
                m.Name, m.Version, m.Filename, m.SizeBytes, m.Sha256, m.Target, m.Description,
                Core: m.Core, Access: MapModAccess(m.Access)
            )).ToArray() ?? [];
        }
        catch
        {
            return [];
        }
    }

    private static ModAccessInfo? MapModAccess(ModAccessDto? dto)
    {
        if (dto is null)
        {
            return null;
        }

        var type = string.IsNullOrWhiteSpace(dto.Type) ? ra.aaw.gz() : dto.Type.Trim().ToLowerInvariant();
        var locked = dto.Locked;
        var unlockSource = string.IsNullOrWhiteSpace(dto.UnlockSource)
            ? null
            : dto.UnlockSource.Trim().ToLowerInvariant();
        var priceToman = dto.PriceToman is > 0 ? dto.PriceToman : null;

        return new ModAccessInfo(type, locked, unlockSource, priceToman);
    }

    private async Task<IReadOnlyList<ProductUpdate>> GetUpdatesAsync(long accessId, CancellationToken cancellationToken)
    {
        if (accessId <= 0)
        {
            return [];
        }
        try
        {
            using var request = CreateAuthenticatedRequest(HttpMethod.Post, $"/launcher/catalog/access/{accessId}/updates");
            request.Content = new StringContent("{}", System.Text.Encoding.UTF8, "application/json");
            using var response = await SendAsync(request, cancellationToken);
            await EnsureSuccessAsync(response, cancellationToken);

            var payload = await response.Content.ReadFromJsonAsync<UpdatesResponseDto>(_jsonOptions, cancellationToken);
            return payload?.Updates?.Select(u => new ProductUpdate(
                u.Version ?? ra.aaw.ajJ(), u.Date ?? ra.aaw.TA(), u.Notes ?? string.Empty, u.Highlights ?? []
            )).ToArray() ?? [];
        }
        catch
        {
            return [];
        }
    }

    private async Task<IReadOnlyList<CatalogItemDto>> GetAllCatalogItemsAsync(CancellationToken cancellationToken)
    {
        const int pageSize = 100;
        var page = 1;
        Dictionary<long, CatalogItemDto>? result = null;

        while (true)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, "/api/launcher/catalog/items?page=" + page.ToString(CultureInfo.InvariantCulture) + "&per_page=" + pageSize.ToString(CultureInfo.InvariantCulture));
            using var response = await SendAsync(request, cancellationToken);
            await EnsureSuccessAsync(response, cancellationToken);
            
            var payload = await response.Content.ReadFromJsonAsync<CatalogResponseDto>(_jsonOptions, cancellationToken)
                ?? throw new LauncherApiException(ra.aaw.bkL(), LauncherApiErrorKind.InvalidResponse);
                
            var items = payload.Data ?? [];
            result ??= new Dictionary<long, CatalogItemDto>(payload.Total);
            foreach (var item in items)
            {
                result[item.Id] = item;
            }

            if (items.Length == 0 || result.Count >= payload.Total)
            {
                break;
            }
            page++;
        }

        return result?.Values.ToArray() ?? [];
    }

    private async Task<IReadOnlyList<LibraryItemDto>> GetAllLibraryItemsAsync(CancellationToken cancellationToken)
    {
        const int pageSize = 100;
        var page = 1;
        var result = new List<LibraryItemDto>();

        while (true)
        {
            using var request = CreateAuthenticatedRequest(HttpMethod.Get, "/launcher/library?page=" + Uri.EscapeDataString(page.ToString(CultureInfo.InvariantCulture)) + "&per_page=" + Uri.EscapeDataString(pageSize.ToString(CultureInfo.InvariantCulture)) + "&with_files=false");
            using var response = await SendAsync(request, cancellationToken);
            await EnsureSuccessAsync(response, cancellationToken);
            
            var payload = await response.Content.ReadFromJsonAsync<LibraryResponseDto>(_jsonOptions, cancellationToken)
                ?? throw new LauncherApiException(ra.aaw.bkL(), LauncherApiErrorKind.InvalidResponse);
                
            var items = payload.Data ?? [];
            result.AddRange(items);
            if (items.Length == 0 || result.Count >= payload.Total)
            {
                break;
            }
            page++;
        }
        return result;
    }

    private HttpRequestMessage CreateAuthenticatedRequest(HttpMethod method, string path)
    {
        var accessToken = _authentication.CurrentSession?.AccessToken;
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            throw new LauncherApiException(
                ra.aaw.Eh(),
                LauncherApiErrorKind.Unauthorized);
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
            return await _httpClient.SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken);
        }
        catch (HttpRequestException exception)
        {
            ApiDiagnosticsLog.Write("http_transport_failed: " + exception.GetType().FullName);
            throw new LauncherApiException(
                "سرویس محلی مدیریت محصول در دسترس نیست.",
                LauncherApiErrorKind.Offline);
        }
        catch (TaskCanceledException exception) when (!cancellationToken.IsCancellationRequested)
        {
            ApiDiagnosticsLog.Write("http_timeout: " + exception.GetType().FullName);
            throw new LauncherApiException(
                "پاسخ سرویس محلی مدیریت محصول در زمان مقرر دریافت نشد.",
                LauncherApiErrorKind.Timeout);
        }
    }

    private async Task EnsureSuccessAsync(
        HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }
        try
        {
            var errorDto = await response.Content.ReadFromJsonAsync<ErrorEnvelope>(_jsonOptions);
            var message = errorDto?.Message ?? "API connection failed";
            var code = errorDto?.Error;
            throw new LauncherApiException(
                message,
                code switch
                {
                    "authentication_required" => LauncherApiErrorKind.Unauthorized,
                    "payment_required" => LauncherApiErrorKind.PaymentRequired,
                    _ => LauncherApiErrorKind.ServerError
                },
                response.StatusCode,
                (int)response.StatusCode);
        }
        catch (JsonException exception)
        {
            ApiDiagnosticsLog.Write("http_error_decode_failed: " + exception.GetType().FullName);
            throw new LauncherApiException(
                "سرویس محلی مدیریت محصول در دسترس نیست.",
                LauncherApiErrorKind.InvalidResponse,
                response.StatusCode);
        }
    }

    private static bool HasVerifiedAccess(CatalogItemDto item)
    {
        var ownership = item.Ownership;
        return ownership is
        {
            Owned: true,
            HasAccess: true,
            AccessId: > 0
        };
    }

    private static ProductSummary MapCatalogItem(CatalogItemDto item)
    {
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
        catalog.TryGetValue(item.SaleItem.Id, out var catalogItem);
        long sizeBytes = item.Files?.Sum(static file => Math.Max(0L, file.SizeBytes)) ?? 0L;
        var versionText = item.SaleItem.Version ?? ra.aaw.fA();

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
