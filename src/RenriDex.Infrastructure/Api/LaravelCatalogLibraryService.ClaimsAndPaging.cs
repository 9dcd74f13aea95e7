/*
 * Wraps launcher commerce and paged listing calls to the remote API: claiming a free sale item,
 * consuming a checkout state, and collecting every catalog or library item across pages. Each call
 * builds its request with CreateAuthenticatedRequest, sends it through SendAsync and passes the
 * response to EnsureSuccessAsync before reading the JSON envelope. A body that deserializes to
 * null becomes a LauncherApiException with EmptyResponseCode, and failed statuses become the same
 * exception type via EnsureSuccessAsync.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using RenriDex.Core.Contracts;
using RenriDex.Core.Models;

namespace RenriDex.Infrastructure.Api;

public sealed partial class LaravelCatalogLibraryService : ICatalogService, ILibraryService, ILauncherCommerceService, IDisposable
{
    public async Task<long> ClaimFreeProductAsync(long saleItemId, CancellationToken cancellationToken = default)
    {
        using var request = CreateAuthenticatedRequest(HttpMethod.Post, $"{ApiText.LaunchpadTradeInsPrefix}{saleItemId}{ApiText.LaunchpadTradeInsClaimsSuffix}");
        // A new GUID is generated on each call of this method, so two separate claims never share
        // an idempotency key.
        request.Headers.TryAddWithoutValidation(ApiText.IdempotencyHeader, Guid.NewGuid().ToString());
        // The body is an empty JSON object, {}, because the sale item is identified only by the
        // path.
        request.Content = JsonContent.Create(new { }, options: _jsonOptions);

        using var response = await SendAsync(request, cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
        var envelope = await response.Content.ReadFromJsonAsync<ApiEnvelope<ClaimResultDto>>(_jsonOptions, cancellationToken).ConfigureAwait(false)
            ?? throw new LauncherApiException(ApiText.EmptyResponseCode, ApiText.ClaimResponseEmpty, null);

        // Only the access id from the envelope's data is returned to the caller.
        return envelope.Data.AccessId;
    }

    public async Task<LauncherCheckoutResult> ConsumeCheckoutAsync(string state, CancellationToken cancellationToken = default)
    {
        using var request = CreateAuthenticatedRequest(HttpMethod.Post, ApiText.ArcadeCheckoutsPath);
        request.Content = JsonContent.Create(new { state }, options: _jsonOptions);

        using var response = await SendAsync(request, cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
        var envelope = await response.Content.ReadFromJsonAsync<ApiEnvelope<CheckoutResultDto>>(_jsonOptions, cancellationToken).ConfigureAwait(false)
            ?? throw new LauncherApiException(ApiText.EmptyResponseCode, ApiText.CheckoutResponseEmpty, null);

        // Missing purchase access or sale item ids become 0, while the launcher mod id and grant
        // source pass through unchanged.
        return new LauncherCheckoutResult(
            envelope.Data.PurchaseAccessId ?? 0,
            envelope.Data.SaleItemId ?? 0,
            envelope.Data.LauncherModId,
            envelope.Data.ModGrantSource);
    }

    private async Task<IReadOnlyList<CatalogItemDto>> GetAllCatalogItemsAsync(CancellationToken cancellationToken)
    {
        var items = new List<CatalogItemDto>();

        // The loop has no upper bound and stops only through the check below, so for LastPage 3 it
        // requests pages 1, 2 and 3.
        for (var page = 1; ; page++)
        {
            // The page number is appended directly to the path constant.
            using var request = CreateAuthenticatedRequest(HttpMethod.Get, $"{ApiText.CatalogItemsPath}{page}");
            using var response = await SendAsync(request, cancellationToken).ConfigureAwait(false);
            await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);

            var envelope = await response.Content.ReadFromJsonAsync<PagedEnvelope<CatalogItemDto>>(_jsonOptions, cancellationToken).ConfigureAwait(false)
                ?? throw new LauncherApiException(ApiText.EmptyResponseCode, ApiText.CatalogResponseEmpty, null);

            // A page with null data adds nothing, but paging still continues until the stop check
            // is met.
            items.AddRange(envelope.Data ?? Array.Empty<CatalogItemDto>());

            // Missing metadata ends paging after the current page, and a LastPage of 0 or below
            // also stops after page 1.
            if (envelope.Meta is null || page >= envelope.Meta.LastPage)
            {
                break;
            }
        }

        return items;
    }

    private async Task<IReadOnlyList<LibraryItemDto>> GetAllLibraryItemsAsync(CancellationToken cancellationToken)
    {
        var items = new List<LibraryItemDto>();

        // Pages through the library endpoint the same way as the catalog loop, beginning at page
        // 1.
        for (var page = 1; ; page++)
        {
            using var request = CreateAuthenticatedRequest(HttpMethod.Get, $"{ApiText.LibraryPath}{page}");
            using var response = await SendAsync(request, cancellationToken).ConfigureAwait(false);
            await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);

            var envelope = await response.Content.ReadFromJsonAsync<PagedEnvelope<LibraryItemDto>>(_jsonOptions, cancellationToken).ConfigureAwait(false)
                ?? throw new LauncherApiException(ApiText.EmptyResponseCode, ApiText.LibraryResponseEmpty, null);

            items.AddRange(envelope.Data ?? Array.Empty<LibraryItemDto>());

            if (envelope.Meta is null || page >= envelope.Meta.LastPage)
            {
                break;
            }
        }

        return items;
    }

    private async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        // Successful responses return without reading the body, leaving it for the caller.
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        string? code = null;
        string? message = null;

        // Only JsonException is swallowed, so a non-JSON error body still yields the status-based
        // exception below with fallback text.
        try
        {
            var error = await response.Content.ReadFromJsonAsync<ApiErrorDto>(_jsonOptions, cancellationToken).ConfigureAwait(false);
            message = error?.Message;
            code = error?.Code;
        }
        catch (JsonException)
        {
        }

        // For 401, a missing code becomes SessionExpiredCode, and a blank message becomes
        // SessionInvalid.
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            throw new LauncherApiException(code ?? ApiText.SessionExpiredCode, string.IsNullOrWhiteSpace(message) ? ApiText.SessionInvalid : message, response.StatusCode);
        }

        if (response.StatusCode == HttpStatusCode.Forbidden)
        {
            throw new LauncherApiException(code ?? ApiText.ForbiddenCode, string.IsNullOrWhiteSpace(message) ? ApiText.NoAccess : message, response.StatusCode);
        }

        // Statuses other than 401 and 403 keep the server's code, which may be null here.
        throw new LauncherApiException(code, string.IsNullOrWhiteSpace(message) ? ApiText.UnexpectedError : message, response.StatusCode);
    }
}
