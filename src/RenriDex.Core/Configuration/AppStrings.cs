/*
 * Holds the fixed Persian user texts for product operations and the fixed names of a product's
 * package layout. The texts are constants, so they are compiled into any code that reads them.
 * PackageLayout's recovery root is worked out once, on the class's first use, from the user's
 * local application data folder.
 */
namespace RenriDex.Core.Configuration;

/// <summary>User texts of product operations.</summary>
public static class AppStrings
{
    public const string OperationNeedsInternet = "برای این کار به اینترنت نیاز است.";
    public const string DownloadUpdateUnavailable = "این به‌روزرسانی دیگر برای این محصول در دسترس نیست.";
    public const string UpdateRequiresInstalledBase = "ابتدا خود بازی را نصب کنید، سپس به‌روزرسانی را.";
    public const string StorageProductFiles = "فایل‌های بازی";
    public const string StorageDownloadsAndCache = "دانلودها و فایل‌های موقت";
    public const string PreparingUpdateDownload = "آماده‌سازی دانلود به‌روزرسانی...";
    public const string FileDownloaded = "فایل دانلود و بررسی شد";
    public const string OperationDone = "انجام شد";
    public const string LocalManifestMissing = "مانیفست محلی پیدا نشد";
}

/// <summary>Where a product keeps its player files and their recovery copy.</summary>
public static class PackageLayout
{
    public const string FilesSubdirectory = "Files";
    public const string ManifestFileName = "manifest.json";
    public const string RecoveryMarkerFileName = ".recovery";

    /// <summary>
    /// Resolves to &lt;local application data&gt;/RenriDex/mod-upload-recovery; the folder is not
    /// created here.
    /// </summary>
    public static string ModUploadRecoveryRoot { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RenriDex", "mod-upload-recovery");
}
