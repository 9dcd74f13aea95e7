using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using RenriDex.Core.Constants;
using RenriDex.Core.Contracts;
using RenriDex.Core.Models;

namespace RenriDex.Infrastructure.Api;

public sealed partial class LaravelCatalogLibraryService : ICatalogService, ILibraryService, ILauncherCommerceService, IDisposable
{
    private async Task<IReadOnlyList<ModSummary>> GetCatalogModsForAccessAsync(long accessId, CancellationToken cancellationToken)
    {
        using var request = CreateAuthenticatedRequest(HttpMethod.Get, $"api/v1/product-access/{accessId}/catalog-mods");
        using var response = await SendAsync(request, cancellationToken);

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

        var mods = JsonSerializer.Deserialize<IReadOnlyList<ModDto>>(modsElement, _jsonOptions) ?? Array.Empty<ModDto>();
        ApiDiagnosticsLog.Write($"Каталог модов для product_access_id={accessId}: получено модов: {mods.Count}.");
        return mods.Select(x => new ModSummary(
            x.Id,
            x.Name ?? OfflineCachedProductCatalog.ModPlaceholder,
            x.ShortDescription ?? x.Description ?? string.Empty,
            x.Version ?? string.Empty,
            FormatBytes(x.SizeBytes),
            x.Group?.Title ?? "Дополнения",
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
                    f.Title ?? f.FileName ?? "Файл",
                    f.FileName ?? string.Empty,
                    f.SizeBytes,
                    f.Sha256 ?? string.Empty,
                    f.PartNumber ?? 1,
                    f.Order))
                .ToArray(),
            IsMandatory: false,
            IsAdvanced: false,
            ArchivePassword: x.Package?.ArchivePassword,
            SingleFileExe: string.Equals(x.Package?.InstallMode, "single_exe", StringComparison.OrdinalIgnoreCase),
            Description: x.Description ?? string.Empty,
            Access: MapModAccess(x.Access),
            WarningText: x.Warning?.Text,
            WarningLevel: x.Warning?.Level)).ToArray();
    }

    public async Task<ProductDetails> GetProductDetailsOfflineAsync(long productId, long userId, CancellationToken cancellationToken)
    {
        if (_authentication.CurrentSession?.IsOffline != true)
        {
            throw new LauncherApiException("Внутренняя ошибка: попытка оффлайн-доступа без активной оффлайн-сессии.", "offline_unexpected", null);
        }

        var ownedIds = _authentication.CurrentSession.OfflineProductIds;
        if (ownedIds is null || !ownedIds.Contains(productId))
        {
            throw new LauncherApiException("Продукт отсутствует в вашей библиотеке.", "offline_product_not_owned", null);
        }

        var details = await _offlineCache.GetProductDetailsAsync(userId, productId, cancellationToken);
        return details ?? throw new LauncherApiException("Нет данных о продукте в оффлайн-кэше. Запустите лаунчер с интернетом хотя бы один раз.", "offline_product_missing", null);
    }

    public async Task<ProductDetails> GetProductDetailsAsync(long productId, long userId, CancellationToken cancellationToken)
    {
        var session = _authentication.CurrentSession ?? throw new UnauthorizedAccessException();
        if (session.IsOffline)
        {
            return await GetProductDetailsOfflineAsync(productId, userId, cancellationToken);
        }

        using var response = await _httpClient.GetAsync($"api/v1/products/{productId}?user_id={userId}", cancellationToken);
        (response.StatusCode, _) = await ApiResponseMonitor.RecordHttpResponseAsync(
            response,
            "products_by_id",
            false,
            cancellationToken);

        await EnsureSuccessAsync(response, cancellationToken);

        var envelope = await response.Content.ReadFromJsonAsync<ApiEnvelope<CatalogItemDto>>(_jsonOptions, cancellationToken);

        var item = envelope?.Data?.FirstOrDefault(x => x.Id == productId)
            ?? envelope?.Data?.FirstOrDefault()
            ?? throw new LauncherApiException("Продукт не найден.", "not_found", response.StatusCode);

        var downloads = _downloads.GetMany();
        var summary = ProductSummaryMapper.Enrich(Map(item), downloads);
        var accessId = item.Id > 0 ? item.Id : productId;
        IReadOnlyList<ProductDownloadPart> downloadParts = Array.Empty<ProductDownloadPart>();

        try
        {
            downloadParts = await GetProductDownloadsAsync(accessId, cancellationToken);
            if (downloadParts.Count > 0)
            {
                summary = ApplyDownloadPartsToSummary(summary, downloadParts);
            }
        }
        catch (UnauthorizedAccessException)
        {
            throw;
        }
        catch
        {
            // Карточка продукта не должна падать из-за недоступности загрузки: есть локальный каталог и оффлайн-кэш.
        }

        ApiDiagnosticsLog.Write($"Детали продукта {productId}: product_access_id={accessId}, дополнений из каталога={_offlineCache.ReadModCatalog(productId).Count}");

        return new ProductDetails(
            summary,
            $"Полная информация о продукте {summary.Title} с сервера Laravel.",
            MapAccess(session.Plan),
            await GetManifestAsync(productId, cancellationToken),
            await GetModsAsync(productId, cancellationToken, accessId, returnEmptyOnNotFound: true),
            await GetProductUpdatesAsync(productId, cancellationToken),
            IsInstalled: false,
            downloadParts,
            Array.Empty<string>());
    }
}
