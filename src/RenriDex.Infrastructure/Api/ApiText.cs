/*
 * Gathers the launcher API's relative route strings, a header name, error codes and Persian error
 * texts. Routes have no leading slash, so combined with a base address ending in "/" (as
 * LauncherApiOptions builds it) they resolve beneath that address rather than at the host root.
 * LauncherConstants.Errors reuses ApiText's codes, so a comparison against either name matches the
 * same string.
 */
namespace RenriDex.Infrastructure.Api;

/// <summary>The catalog's paging, claim and checkout routes and the texts of its error answers.</summary>
internal static class ApiText
{
    /// <summary>
    /// Both paging routes ask for 100 items a page and end in "page=", so the page number is
    /// appended: CatalogItemsPath + 3 gives "api/launcher/catalog/items?per_page=100&amp;page=3".
    /// </summary>
    public const string CatalogItemsPath = "api/launcher/catalog/items?per_page=100&page=";
    public const string LibraryPath = "api/launcher/library?per_page=100&page=";
    /// <summary>
    /// A claim route is prefix, item id and suffix: id 7 gives "api/launcher/sale-items/7/claims".
    /// </summary>
    public const string LaunchpadTradeInsPrefix = "api/launcher/sale-items/";
    public const string LaunchpadTradeInsClaimsSuffix = "/claims";
    public const string ArcadeCheckoutsPath = "api/launcher/checkouts/consume";
    public const string IdempotencyHeader = "Idempotency-Key";

    /// <summary>
    /// Machine-readable codes, kept apart from the user texts they come with.
    /// </summary>
    public const string EmptyResponseCode = "empty_response";
    public const string ClaimResponseEmpty = "سرور نتیجهٔ دریافت محصول رایگان را نفرستاد.";
    public const string CheckoutResponseEmpty = "سرور نتیجهٔ پرداخت را نفرستاد.";
    public const string CatalogResponseEmpty = "سرور فهرست محصولات را نفرستاد.";
    public const string LibraryResponseEmpty = "سرور کتابخانهٔ شما را نفرستاد.";
    public const string SessionExpiredCode = "session_expired";
    public const string SessionInvalid = "نشست شما منقضی شده است. دوباره وارد شوید.";
    public const string ForbiddenCode = "forbidden";
    public const string NoAccess = "شما به این بخش دسترسی ندارید.";
    public const string UnexpectedError = "سرور با خطای غیرمنتظره پاسخ داد. دوباره تلاش کنید.";
}

/// <summary>The launcher portal's routes for guides, notifications, slides and the club.</summary>
internal static class LauncherPortalRoutes
{
    public static class Launcher
    {
        public const string Guides = "api/launcher/guides";
        public const string Notifications = "api/launcher/notifications";
        public const string Slides = "api/launcher/slides";
    }

    public static class Club
    {
        public const string Summary = "api/launcher/club/summary";
    }
}

/// <summary>Checkout routes and error codes.</summary>
internal static class LauncherConstants
{
    public static class Errors
    {
        /// <summary>
        /// Aliases of ApiText's codes rather than copies, so the two names can never drift apart.
        /// </summary>
        public const string SessionExpired = ApiText.SessionExpiredCode;
        public const string LaravelEmptyResponse = ApiText.EmptyResponseCode;
    }

    public static class Endpoints
    {
        /// <summary>
        /// The id is interpolated as plain digits: 12 gives "api/launcher/sale-items/12/checkout";
        /// ModCheckout builds the same shape under "mods".
        /// </summary>
        public static string SaleItemCheckout(long saleItemId) => $"api/launcher/sale-items/{saleItemId}/checkout";

        public static string ModCheckout(long modId) => $"api/launcher/mods/{modId}/checkout";
    }

    public static class Checkout
    {
        public const string Source = "launcher";
    }
}

/// <summary>The checkout's texts for the user.</summary>
internal static class LauncherStrings
{
    public static class Errors
    {
        public const string LoginToMakePurchase = "برای خرید، با اینترنت وارد حساب کاربری شوید.";
        public const string CheckoutEmptyResponse = "سرور پاسخ پرداخت را نفرستاد.";
        public const string CheckoutIncomplete = "پاسخ سرور برای پرداخت ناقص بود. دوباره تلاش کنید.";
        public const string ModCheckoutEmptyResponse = "سرور پاسخ خرید ماد را نفرستاد.";
        public const string ModCheckoutIncomplete = "پاسخ سرور برای خرید ماد ناقص بود. دوباره تلاش کنید.";
    }
}
