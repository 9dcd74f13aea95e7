/*
 * Loads the full details of one launcher product from the API and stores the result in the offline
 * cache for the given user. The authenticated product request is mapped to a summary first. Only a
 * verified ownership access id unlocks the manifest, mod and update requests, and those requests
 * run only when the product's capability flags allow them. Product images are then cached, and the
 * assembled ProductDetails is saved before it is returned.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using RenriDex.Core.Contracts;
using RenriDex.Core.Models;

namespace RenriDex.Infrastructure.Api;

public sealed partial class LaravelCatalogLibraryService : ICatalogService, ILibraryService, ILauncherCommerceService, IDisposable
{
    public async Task<ProductDetails> GetDetailsAsync(long productId, CancellationToken cancellationToken, long userId)
    {
        using var request = CreateAuthenticatedRequest(HttpMethod.Get, $"/api/launcher/products/{productId}");
        using var response = await SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        // A null body fails with code "empty_response" instead of letting a null envelope reach
        // the mapping below.
        var envelope = await response.Content.ReadFromJsonAsync<ApiEnvelope<CatalogItemDto>>(_jsonOptions, cancellationToken)
            ?? throw new LauncherApiException("empty_response", "سرور اطلاعات این محصول را نفرستاد.");
        var summary = MapCatalogItem(envelope.Data);
        // Without verified access, accessId stays null, so no manifest, mods, updates or game
        // settings command are fetched or exposed.
        var accessId = HasVerifiedAccess(envelope.Data) ? envelope.Data.Ownership!.AccessId : null;
        ProductManifest? manifest = null;
        IReadOnlyList<ModSummary> modSummaries = [];
        IReadOnlyList<ProductUpdate> updates = [];
        if (accessId is not null)
        {
            manifest = await GetManifestAsync(accessId.Value, cancellationToken);
            if (envelope.Data.Capabilities?.SupportsModManager == true)
            {
                // Mod errors from the API or from JSON parsing are logged and become an empty
                // list, so the details still load. Any other exception type propagates.
                try
                {
                    modSummaries = await GetModsAsync(accessId.Value, manifest, cancellationToken);
                    modSummaries = await _offlineImageCache.CacheModImagesAsync(modSummaries, cancellationToken);
                }
                catch (LauncherApiException ex)
                {
                    ApiDiagnosticsLog.Write(
                        $"GetModsAsync rejected for access={accessId}: code={ex.Code}, status={(int?)ex.StatusCode}, message={ex.Message}");
                    modSummaries = [];
                }
                catch (JsonException ex)
                {
                    ApiDiagnosticsLog.Write($"GetModsAsync deserialize failure for access={accessId}: {ex.Message}");
                    modSummaries = [];
                }

                // This logs a zero count whether it came from a caught failure or from a real
                // empty result.
                if (modSummaries.Count == 0)
                {
                    ApiDiagnosticsLog.Write($"GetModsAsync returned 0 mods for access={accessId}");
                }
            }
            else
            {
                ApiDiagnosticsLog.Write(
                    $"GetModsAsync skipped for access={accessId}: SupportsModManager disabled");
            }

            if (envelope.Data.Capabilities?.SupportsUpdate == true)
            {
                updates = await GetUpdatesAsync(accessId.Value, cancellationToken);
            }

            // Owned products get their access id, the Available state and a size text built from
            // the manifest's total bytes.
            summary = summary with
            {
                AccessId = accessId,
                State = ProductLocalState.Available,
                SizeText = FormatBytes(manifest.TotalSizeBytes),
            };
        }
        // The single summary is wrapped in an array so the batch image cache can process it. The
        // first returned entry replaces the summary.
        var cachedSummaries = await _offlineImageCache.CacheProductImagesAsync(new[] { summary }, cancellationToken);
        summary = cachedSummaries[0];
        var capabilities = envelope.Data.Capabilities is null ? null : new ProductCapabilities(
            envelope.Data.Capabilities.SupportsInstall,
            envelope.Data.Capabilities.SupportsLaunch,
            envelope.Data.Capabilities.SupportsSider,
            envelope.Data.Capabilities.SupportsVerify,
            envelope.Data.Capabilities.SupportsUpdate,
            envelope.Data.Capabilities.SupportsSettings,
            envelope.Data.Capabilities.SupportsModManager);
        // Support, usage guide and tutorial values are passed on only when their Enabled flag is
        // true. Otherwise they are null.
        var details = new ProductDetails(summary,
            envelope.Data.Excerpt ?? "",
            manifest?.InstallFolderName ?? "",
            summary.Version,
            "",
            modSummaries,
            manifest,
            capabilities,
            envelope.Data.WebUrl,
            envelope.Data.Support?.Enabled == true ? envelope.Data.Support.Url : null,
            updates,
            envelope.Data.UsageGuide?.Enabled == true ? envelope.Data.UsageGuide.Content : null,
            envelope.Data.Tutorials?.Enabled == true ? envelope.Data.Tutorials.Url : null,
            accessId is null ? null : envelope.Data.GameSettings?.Command);
        // The details are saved under userId before returning, so a save failure stops the method
        // from returning them.
        await _offlineCache.SaveProductDetailsAsync(userId, details, cancellationToken);
        return details;
    }
}
