/*
 * Returns the runtime's fixed texts, file suffixes and folder names from methods; every method
 * except S1 takes no arguments.
 */
namespace RenriDex.Infrastructure.Runtime.IT;

/// <summary>The runtime's string table: texts, file suffixes and folder names.</summary>
internal static class Strings
{
    /// <summary>
    /// Embeds the given code in the access message, for example S1(5) puts 5 after "کد".
    /// </summary>
    public static string S1(int code) => $"برای این محصول دسترسی معتبری ندارید (کد {code}).";
    public static string Empty() => "";
    public static string CurrentFolder() => ".";
    /// <summary>
    /// The suffixes start with a dot, so appending one to a file name gives a new extension, for
    /// example "x" + ".mwsession".
    /// </summary>
    public static string DownloadSessionSuffix() => ".mwsession";
    public static string ModPackagesFolder() => "ModPackages";
    public static string ParentFolder() => "..";
    public static string InternalFolder() => "_internal";
    public static string ChunkStateSuffix() => ".mwchunks.json";
    public static string Paused() => "متوقف شده";
    public static string KeySeparator() => "|";
    public static string PreparationInterrupted() => "آماده‌سازی دانلود نیمه‌کاره ماند؛ دوباره تلاش کنید.";
    public static string InvalidInstallFolder() => "نام پوشهٔ نصب این محصول معتبر نیست.";
    public static string TemporarySuffix() => ".tmp";
    public static string ModQueued() => "در صف";
    public static string Downloading() => "در حال دانلود";
    public static string Preparing() => "در حال آماده‌سازی";
    public static string Failed() => "ناموفق";
    public static string UpdatePreparing() => "در حال آماده‌سازی";
    public static string UpdateQueued() => "در صف";
    public static string UpdateDownloading() => "در حال دانلود";
    public static string UpdateFailed() => "ناموفق";
    public static string ModWaitingForFiles() => "در انتظار فایل‌ها";
    public static string ModRunning() => "در حال نصب";
    public static string ModPaused() => "متوقف شده";
    public static string ModFailed() => "ناموفق";
    public static string TempFolderPrefix() => "_temp";
    public static string BackupFolderPrefix() => "_backup";
    public static string DownloadSourceStateSuffix() => ".mwsource.json";
    /// <summary>
    /// A spaced slash between two amounts: "1.2" + ProgressSeparator() + "4" gives "1.2 / 4".
    /// </summary>
    public static string ProgressSeparator() => " / ";
    /// <summary>
    /// The format keeps up to two decimals and drops trailing zeros: 1.5 gives "1.5", 2.0 gives
    /// "2", and 1.236 gives "1.24".
    /// </summary>
    public static string SizeFormat() => "0.##";
    /// <summary>
    /// Each unit begins with a space, so "1.5" + GigabyteUnit() reads with a gap before the unit.
    /// </summary>
    public static string GigabyteUnit() => " گیگابایت";
    public static string MegabyteUnit() => " مگابایت";
    public static string KilobyteUnit() => " کیلوبایت";
    public static string ByteUnit() => " بایت";
    public static string ChooseInstallLocationFirst() => "ابتدا محل نصب این محصول را انتخاب کنید.";
}
