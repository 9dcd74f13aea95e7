/*
 * Starts browser checkouts for sale items and mods through the launcher backend, and checks the
 * cached session first. Each checkout method sends an authenticated POST with a small JSON body to
 * the item's endpoint, checks the status, then reads the data out of an ApiEnvelope. If the data
 * is missing, or the browser URL or state is blank, it throws a LauncherApiException. Otherwise it
 * returns a LauncherCheckout. The mod variant can instead return null when the reply names an
 * existing launcher mod and has no URL.
 */
using System.Net.Http.Json;
using System.Text.Json;
using RenriDex.Core.Contracts;
using RenriDex.Core.Models;

namespace RenriDex.Infrastructure.Api;

/// <summary>
/// Catalog services backed by Laravel.
/// </summary>
public sealed partial class LaravelCatalogLibraryService : ICatalogService, ILibraryService, ILauncherCommerceService, IDisposable
{
    /// <summary>
    /// Verifies that the cached session may be used for OAuth-linked purchases.
    /// </summary>
    public async Task EnsureOnlineSessionAsync(CancellationToken cancellationToken)
    {
        var result = await _authentication.SwitchToOfflineAsync(cancellationToken).ConfigureAwait(false);
        if (!result.Succeeded || result.Session?.IsOffline is not true)
        {
            // The result's own error code and message take precedence; the constants fill in only
            // when those are null.
            throw new LauncherApiException(
                result.ErrorCode ?? LauncherConstants.Errors.SessionExpired,
                result.Message ?? LauncherStrings.Errors.LoginToMakePurchase);
        }
    }

    /// <summary>
    /// Starts a browser checkout for one sale item.
    /// </summary>
    public async Task<LauncherCheckout> BeginCheckoutAsync(long saleItemId, CancellationToken cancellationToken = default)
    {
        using var request = CreateAuthenticatedRequest(
            HttpMethod.Post,
            LauncherConstants.Endpoints.SaleItemCheckout(saleItemId));
        // The body is one anonymous object with a source field, serialized with the same options
        // later used to read the reply.
        request.Content = JsonContent.Create(new { source = LauncherConstants.Checkout.Source }, options: _jsonOptions);
        using var response = await SendAsync(request, cancellationToken).ConfigureAwait(false);
        // The status check runs before the body is read as an envelope.
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);

        var envelope = await response.Content.ReadFromJsonAsync<ApiEnvelope<CheckoutDto>>(_jsonOptions, cancellationToken).ConfigureAwait(false);
        // This catches both a reply that deserializes to null and an envelope whose data field is
        // absent.
        if (envelope?.Data is null)
        {
            throw new LauncherApiException(LauncherConstants.Errors.LaravelEmptyResponse, LauncherStrings.Errors.CheckoutEmptyResponse);
        }

        // Both the URL and the state are required; whitespace-only values count as missing.
        if (string.IsNullOrWhiteSpace(envelope.Data.BrowserUrl) || string.IsNullOrWhiteSpace(envelope.Data.State))
        {
            throw new LauncherApiException(LauncherConstants.Errors.LaravelEmptyResponse, LauncherStrings.Errors.CheckoutIncomplete);
        }

        return new LauncherCheckout(envelope.Data.BrowserUrl, envelope.Data.State, envelope.Data.ExpiresAt);
    }

    /// <summary>
    /// Starts a browser checkout for one mod, or returns null when the mod is already available in the launcher.
    /// </summary>
    public async Task<LauncherCheckout?> BeginModCheckoutAsync(long modId, CancellationToken cancellationToken = default)
    {
        using var request = CreateAuthenticatedRequest(
            HttpMethod.Post,
            LauncherConstants.Endpoints.ModCheckout(modId));
        request.Content = JsonContent.Create(new { source = LauncherConstants.Checkout.Source }, options: _jsonOptions);
        using var response = await SendAsync(request, cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);

        var envelope = await response.Content.ReadFromJsonAsync<ApiEnvelope<ModCheckoutDto>>(_jsonOptions, cancellationToken).ConfigureAwait(false);
        if (envelope?.Data is null)
        {
            throw new LauncherApiException(LauncherConstants.Errors.LaravelEmptyResponse, LauncherStrings.Errors.ModCheckoutEmptyResponse);
        }

        // A nullable id of null fails the `> 0` pattern. So a LauncherModId of 42 with a blank URL
        // returns null, while 0 or null with a blank URL falls through to the throw below.
        if (envelope.Data.LauncherModId is > 0 && string.IsNullOrWhiteSpace(envelope.Data.BrowserUrl))
        {
            return null;
        }

        // A positive LauncherModId with a URL present still needs a state here.
        if (string.IsNullOrWhiteSpace(envelope.Data.BrowserUrl) || string.IsNullOrWhiteSpace(envelope.Data.State))
        {
            throw new LauncherApiException(LauncherConstants.Errors.LaravelEmptyResponse, LauncherStrings.Errors.ModCheckoutIncomplete);
        }

        // ExpiresAt is passed through without any check.
        return new LauncherCheckout(envelope.Data.BrowserUrl, envelope.Data.State, envelope.Data.ExpiresAt);
    }
}
