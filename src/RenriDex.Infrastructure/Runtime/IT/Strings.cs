namespace RenriDex.Infrastructure.Runtime.IT;

/// <summary>The runtime's string table: texts, file suffixes and folder names.</summary>
internal static class Strings
{
    public static string S1(int code) => $"برای این محصول دسترسی معتبری ندارید (کد {code}).";
    public static string S16() => "";
    public static string S30() => ".";
    public static string S39() => ".mwsession";
    public static string S45() => "ModPackages";
    public static string S64() => "..";
    public static string S70() => "_internal";
    public static string S72() => ".mwchunks.json";
    public static string S110() => "متوقف شده";
    public static string S120() => "|";
    public static string S146() => "آماده‌سازی دانلود نیمه‌کاره ماند؛ دوباره تلاش کنید.";
    public static string S153() => "نام پوشهٔ نصب این محصول معتبر نیست.";
    public static string S155() => ".tmp";
    public static string S156() => "در صف";
    public static string S157() => "در حال دانلود";
    public static string S158() => "در حال آماده‌سازی";
    public static string S159() => "ناموفق";
    public static string S160() => "در حال آماده‌سازی";
    public static string S161() => "در صف";
    public static string S162() => "در حال دانلود";
    public static string S163() => "ناموفق";
    public static string S164() => "در انتظار فایل‌ها";
    public static string S166() => "در حال نصب";
    public static string S167() => "متوقف شده";
    public static string S168() => "ناموفق";
    public static string S1350() => "_temp";
    public static string S1351() => "_backup";
    public static string S1352() => ".mwsource.json";
    public static string S1353() => " / ";
    public static string S1354() => "0.##";
    public static string S1401() => " گیگابایت";
    public static string S1421() => " مگابایت";
    public static string S1441() => " کیلوبایت";
    public static string S1461() => " بایت";
    public static string S4046() => "ابتدا محل نصب این محصول را انتخاب کنید.";
}
