/*
 * Immutable records hold launcher notifications, guides, a checkout's browser link and state, and
 * a checkout's purchase result.
 */
namespace RenriDex.Core.Models;

public sealed record LauncherNotification(
    long Id,
    string Title,
    string Message,
    string Type,
    string? ActionText,
    string? ActionUrl,
    DateTimeOffset? PublishedAt,
    bool IsRead);

public sealed record LauncherGuide(
    long Id,
    string Title,
    string Summary,
    string Content,
    int SortOrder,
    DateTimeOffset? PublishedAt = null);

public sealed record LauncherCheckout(
    string BrowserUrl,
    string State,
    DateTimeOffset? ExpiresAt);

public sealed record LauncherCheckoutResult(
    long PurchaseAccessId,
    long SaleItemId,
    long? LauncherModId = null,
    string? ModGrantSource = null)
{
    /// <summary>
    /// The pattern is false for null, zero or negative ids; for example, LauncherModId = 7 yields
    /// true.
    /// </summary>
    public bool IsModPurchase => LauncherModId is > 0;
}
