namespace RenriDex.Infrastructure.Auth;

// The cache's folders under the launcher's local data folder.
public sealed partial class OfflineImageCache
{
    /// <summary>
    /// Renaming any of these moves the cache; files under the old names are no longer found.
    /// </summary>
    private const string ImageCacheRoot = "ImageCache";
    private const string ProductImageDirectoryName = "products";
    private const string ModImageDirectoryName = "mods";
    private const string SlideImageDirectoryName = "slides";
}
