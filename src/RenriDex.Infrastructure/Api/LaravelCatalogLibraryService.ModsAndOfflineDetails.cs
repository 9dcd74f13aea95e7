/*
 * Fetches the mod catalog for one product access over an authenticated HTTP call and maps it into
 * ModSummary records, and serves product details from a local cache when the session is offline.
 * The mod path runs from building the request and sending it, through a status check and
 * unwrapping the JSON, to deserializing and mapping with defaults for missing fields. The offline
 * path checks the session's offline flag and its list of owned product ids before reading the
 * cache, and it throws LauncherApiException with a distinct code for each failed check.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using RenriDex.Core.Contracts;
using RenriDex.Core.Models;

namespace RenriDex.Infrastructure.Api;

public sealed partial class LaravelCatalogLibraryService : ICatalogService, ILibraryService, ILauncherCommerceService, IDisposable
{
    private async Task<IReadOnlyList<ModSummary>> GetModsAsync(long accessId, ProductManifest? manifest, CancellationToken cancellationToken)
    {
        using var request = CreateAuthenticatedRequest(HttpMethod.Get, $"api/v1/product-access/{accessId}/catalog-mods");
        using var response = await SendAsync(request, cancellationToken);

        // A 404 means this access has no mod catalog, so it yields an empty list instead of an
        // error; every other status goes through EnsureSuccessAsync.
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return Array.Empty<ModSummary>();
        }

        await EnsureSuccessAsync(response, cancellationToken);
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);
        if (!document.RootElement.TryGetProperty("data", out var dataElement))
        {
            return Array.Empty<ModSummary>();
        }

        JsonElement modsElement;
        // The array may sit directly under "data" or one level deeper inside a wrapper object, as
        // in {"data":{"data":[...]}}; any other shape gives an empty list.
        if (dataElement.ValueKind == JsonValueKind.Array)
        {
            modsElement = dataElement;
        }
        else if (dataElement.ValueKind == JsonValueKind.Object && dataElement.TryGetProperty("data", out var nestedData) && nestedData.ValueKind == JsonValueKind.Array)
        {
            modsElement = nestedData;
        }
        else
        {
            return Array.Empty<ModSummary>();
        }

        // A JSON null here deserializes to null and falls back to an empty array, so the count
        // logged below is 0.
        var mods = JsonSerializer.Deserialize<IReadOnlyList<ModDto>>(modsElement, _jsonOptions) ?? Array.Empty<ModDto>();
        ApiDiagnosticsLog.Write($"Каталог модов для product_access_id={accessId}: получено модов: {mods.Count}.");
        // Missing fields get defaults: the short description falls back to the full description
        // and then to empty; compatibility counts as true when absent; base versions are joined
        // with commas, so ["1.0","1.1"] becomes "1.0,1.1"; files are sorted by Order with part
        // number 1 when unset; the exclusive key is set only for exclusive groups. Mods always
        // start uninstalled and disabled.
        return mods.Select(x => new ModSummary(
            x.Id,
            x.Name ?? "ماد",
            x.ShortDescription ?? x.Description ?? string.Empty,
            x.Version ?? string.Empty,
            FormatBytes(x.SizeBytes),
            x.Group?.Title ?? "سایر",
            x.ImageUrl ?? string.Empty,
            x.Group?.IsExclusive == true ? x.Group.Key : null,
            x.Priority,
            x.Compatibility?.IsCompatible ?? true,
            string.Join(",", x.Compatibility?.BaseVersions ?? Array.Empty<string>()),
            x.Package?.InstallTarget ?? "player_data",
            (x.Package?.Files ?? Array.Empty<ModFileDto>())
                .OrderBy(f => f.Order)
                .Select(f => new ProductPackageFile(
                    f.FileId,
                    f.Title ?? f.FileName ?? "فایل",
                    f.FileName ?? string.Empty,
                    f.SizeBytes,
                    f.Sha256 ?? string.Empty,
                    f.PartNumber ?? 1,
                    f.Order))
                .ToArray(),
            IsInstalled: false,
            IsEnabled: false,
            ArchivePassword: x.Package?.ArchivePassword,
            IsPermanent: string.Equals(x.Package?.InstallMode, "single_exe", StringComparison.OrdinalIgnoreCase),
            FullDescription: x.Description ?? string.Empty,
            Access: MapModAccess(x.Access),
            WarningText: x.Warning?.Text,
            WarningLevel: x.Warning?.Level)).ToArray();
    }

    public async Task<ProductDetails> GetProductDetailsOfflineAsync(long productId, long userId, CancellationToken cancellationToken)
    {
        // Using != true makes a missing session fail the same way as an online one.
        if (_authentication.CurrentSession?.IsOffline != true)
        {
            throw new LauncherApiException("offline_unexpected", "نشست آفلاین فعال نیست؛ اطلاعات آفلاین محصول در دسترس نیست.", null);
        }

        var ownedIds = _authentication.CurrentSession.OfflineProductIds;
        // A null id list is treated as owning nothing offline.
        if (ownedIds is null || !ownedIds.Contains(productId))
        {
            throw new LauncherApiException("offline_product_not_owned", "این محصول در مجوز آفلاین حساب شما نیست.", null);
        }

        var details = await _offlineCache.GetProductDetailsAsync(userId, productId, cancellationToken);
        // A null cache result means the details were never stored for this user and product.
        return details ?? throw new LauncherApiException("offline_product_missing", "اطلاعات این محصول در حافظهٔ آفلاین نیست. یک بار لانچر را با اینترنت اجرا کنید.", null);
    }
}
