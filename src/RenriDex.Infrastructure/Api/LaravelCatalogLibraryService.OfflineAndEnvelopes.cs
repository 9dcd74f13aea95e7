/*
 * Provides shared helpers for the catalog and library service: byte sizes rendered as Persian
 * text, a required signed-in user, and a fallback to a per-account saved copy.
 * WithOfflineCopyAsync fetches from the server and saves the result under the current user id. On
 * a qualifying failure it reads that user's saved copy instead. When the session is offline,
 * LicensedIfOffline and FilterLicensedProducts narrow products to the session's offline product
 * ids. The private envelope and DTO records describe API payloads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using RenriDex.Core.Contracts;
using RenriDex.Core.Models;

namespace RenriDex.Infrastructure.Api;

public sealed partial class LaravelCatalogLibraryService : ICatalogService, ILibraryService, ILauncherCommerceService, IDisposable
{
    private static string FormatBytes(long value)
    {
        // Zero and negative sizes both show as a dash rather than a number.
        if (value <= 0)
        {
            return "—";
        }

        // Thresholds are 1024-based, so 1_572_864 is at least 1_048_576, divides to 1.5 and
        // formats with one decimal as "1.5 مگابایت".
        var formatted = value >= 1_073_741_824L
            ? $"{value / 1_073_741_824D:N1} گیگابایت"
            : value >= 1_048_576L
                ? $"{value / 1_048_576D:N1} مگابایت"
                : value >= 1024L
                    ? $"{value / 1024D:N1} کیلوبایت"
                    : $"{value} بایت";

        // Continuing the example, the result becomes "۱٫۵ مگابایت".
        return ToPersianDigits(formatted);
    }

    private static string ToPersianDigits(string value)
    {
        // Only ASCII digits and the period are replaced, each by its Persian form; every other
        // character passes through unchanged.
        return value
            .Replace('0', '۰')
            .Replace('1', '۱')
            .Replace('2', '۲')
            .Replace('3', '۳')
            .Replace('4', '۴')
            .Replace('5', '۵')
            .Replace('6', '۶')
            .Replace('7', '۷')
            .Replace('8', '۸')
            .Replace('9', '۹')
            .Replace('.', '٫');
    }

    private long RequireCurrentUserId()
    {
        // With no session this throws code "unauthenticated", so WithOfflineCopyAsync fails before
        // any server call.
        var session = _authentication.CurrentSession ?? throw new LauncherApiException("unauthenticated", "برای ادامه وارد حساب کاربری شوید.");
        return session.User.Id;
    }

    /// <summary>
    /// An offline session allows the cache for any API error; an online one only for the two
    /// network-related codes.
    /// </summary>
    private bool CanUseOfflineCache(LauncherApiException exception) =>
        _authentication.CurrentSession?.IsOffline == true ||
        exception.Code is "network_unavailable" or "api_timeout";

    /// <summary>
    /// The server's answer, saved for the signed-in account; when the server cannot be reached (or the session is
    /// offline), what this account last saved, limited by <paramref name="limitSaved"/>, or the error when nothing was saved.
    /// </summary>
    private async Task<IReadOnlyList<T>> WithOfflineCopyAsync<T>(
        Func<Task<T[]>> fromServer,
        Func<long, IReadOnlyList<T>, CancellationToken, Task> save,
        Func<long, CancellationToken, Task<IReadOnlyList<T>>> saved,
        CancellationToken cancellationToken,
        Func<IReadOnlyList<T>, IReadOnlyList<T>>? limitSaved = null)
    {
        // The id is read once so the save and the fallback lookup are keyed to the same account.
        var userId = RequireCurrentUserId();
        try
        {
            var items = await fromServer();
            // The fresh list is saved before it is returned, so a later failure can fall back to
            // it.
            await save(userId, items, cancellationToken);
            return items;
        }
        catch (LauncherApiException exception) when (CanUseOfflineCache(exception))
        {
            var cached = await saved(userId, cancellationToken);
            if (cached.Count == 0)
            {
                // A bare throw rethrows the original exception with its code and stack.
                throw;
            }

            // limitSaved trims only cached data; fresh server results are returned whole.
            return limitSaved is null ? cached : limitSaved(cached);
        }
    }

    private IReadOnlyList<ProductSummary> LicensedIfOffline(IReadOnlyList<ProductSummary> products) =>
        _authentication.CurrentSession?.IsOffline == true ? FilterLicensedProducts(products) : products;

    /// <summary>
    /// Exceptions that are not LauncherApiException never allow the snapshot.
    /// </summary>
    private bool CanUseOfflineSnapshot(Exception exception) =>
        exception is LauncherApiException apiException && CanUseOfflineCache(apiException);

    private IReadOnlyList<ProductSummary> FilterLicensedProducts(IReadOnlyList<ProductSummary> products)
    {
        // A null id set, from no session or no recorded licenses, keeps no products at all.
        var ids = _authentication.CurrentSession?.OfflineProductIds;
        var licensed = ids is null
            ? []
            : products.Where(p => ids.Contains(p.Id)).ToArray();

        // Logs both id sets and the kept count so an empty offline catalog can be traced.
        ApiDiagnosticsLog.Write(
            $"FilterLicensed: catalog_ids=[{string.Join(",", products.Select(p => p.Id))}] license_ids=[{(ids is null ? "null" : string.Join(",", ids))}] kept={licensed.Length} offline_expires_at={_authentication.CurrentSession?.OfflineExpiresAt:O}");

        return licensed;
    }

    public void Dispose() => _httpClient.Dispose();

    private sealed record ApiEnvelope<T>(T Data);

    /// <summary>
    /// Meta's CurrentPage and LastPage let a caller tell whether more pages remain.
    /// </summary>
    private sealed record PagedEnvelope<T>(
        IReadOnlyList<T> Data,
        PageMetaDto Meta);

    private sealed record PageMetaDto(int CurrentPage, int LastPage);

    private sealed record ApiErrorDto(string Code, string Message);

    private sealed partial record CatalogItemDto(
        long Id,
        long ProductId,
        string Title,
        string? Excerpt,
        string? Version,
        string? EditionKey,
        string? HeroUrl,
        string? CardImageUrl,
        bool IsFree,
        OwnershipDto Ownership,
        ActionsDto Actions,
        string? WebUrl,
        CapabilitiesDto Capabilities,
        SupportDto Support,
        UsageGuideDto UsageGuide,
        TutorialsDto Tutorials,
        VipAccessDto? VipAccess = null,
        GameSettingsDto? GameSettings = null);
}
