namespace RenriDex.Modules.Home;

public static class HomeStrings
{
    /// <summary>
    /// Size shown for an installed product whose installed byte count is missing or zero.
    /// </summary>
    public const string SizeUnknown = "—";
    public const string SlideButtonText = "مشاهده";
    public const string SlideOpenFailed = "باز کردن لینک اسلاید ممکن نشد.";
}
