/*
 * Immutable records and a helper that carry sign-in, product and launcher data: the result of a
 * one-time-code request, a product card summary, a launcher slide, and the running app's version
 * string.
 */
namespace RenriDex.Core.Models;

public sealed record OtpRequestResult(
    bool Succeeded,
    bool AlreadySent,
    int RetryAfterSeconds,
    int ExpiresAfterSeconds,
    string Message)
{
    public static OtpRequestResult Success(bool alreadySent, int retryAfterSeconds, int expiresAfterSeconds, string message)
        => new(true, alreadySent, retryAfterSeconds, expiresAfterSeconds, message);

    /// <summary>
    /// Failure sets retry and expiry to zero, so those timings only mean something when Succeeded
    /// is true.
    /// </summary>
    public static OtpRequestResult Failure(string message)
        => new(false, false, 0, 0, message);
}

public static class RenriDexVersion
{
    public static string Current
    {
        get
        {
            var version = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version;
            return version is null ? "1.0.0" : $"{version.Major}.{version.Minor}.{version.Build}";
        }
    }
}

/// <summary>
/// The last four parameters have defaults, so callers may leave them out.
/// </summary>
public sealed record ProductSummary(
    long Id,
    string Title,
    string Version,
    string Subtitle,
    string HeroUrl,
    string CardImageUrl,
    ProductAccessKind AccessKind,
    ProductLocalState State,
    bool ModManagerEnabled,
    string SizeText,
    long? AccessId = null,
    bool VipAccessEnabled = false,
    bool UnlockedByVipSubscription = false,
    bool CanBuy = false);

public sealed record LauncherSlide(
    long Id,
    string Title,
    string Description,
    string ButtonText,
    string ImageUrl,
    string TargetType,
    long? TargetSaleItemId,
    string TargetUrl,
    int SortOrder);
