/*
 * Downloads remote product, mod and launcher-slide images into per-kind folders under the local
 * application data directory, and rewrites each model's image URL to a file URI that points at the
 * local copy. The three public methods fan out over their items in parallel, and each item goes
 * through CacheAsync. CacheAsync resolves the source to an HTTPS address, names the file by a
 * SHA-256 hash of that address, and reuses any non-empty file already stored under that name. New
 * downloads share a four-slot semaphore, stream into a temporary file under a size cap, and are
 * moved into place only once complete; WebP bodies are converted to PNG when possible. A failure
 * keeps the original URL and appends a line to an error log, while a caller's own cancellation
 * propagates.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using RenriDex.Core.Models;
using RenriDex.Infrastructure.Api;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.Formats.Webp;

namespace RenriDex.Infrastructure.Auth;

public sealed partial class OfflineImageCache
{
    /// <summary>
    /// Download cap of 25 MiB (25 × 1,048,576 bytes), checked against both the advertised
    /// Content-Length and the bytes actually read.
    /// </summary>
    private const long MaximumImageBytes = 26_214_400;
    /// <summary>
    /// One client is shared by every instance, so its headers and 30-second timeout apply to all
    /// image requests.
    /// </summary>
    private static readonly HttpClient Client = CreateClient();

    // Only WebP is decoded.
    private static readonly Configuration WebpOnlyDecoder = new(new WebpConfigurationModule());

    /// <summary>
    /// WebP files above 15 MiB are kept as WebP rather than decoded into memory for PNG conversion.
    /// </summary>
    private const long MaxTranscodeBytes = 15_728_640;

    /// <summary>
    /// Scheme and authority of the API address plus a trailing slash. Relative image paths are
    /// resolved against it, and only its host gets the http-to-https upgrade.
    /// </summary>
    private readonly Uri _webRoot;
    private readonly string _cacheRoot;
    private readonly string _productImageDirectory;
    private readonly string _modImageDirectory;
    private readonly string _slideImageDirectory;
    private readonly SemaphoreSlim _downloadGate = new(4, 4);

    public OfflineImageCache(Uri apiBaseAddress)
    {
        // GetLeftPart(Authority) drops the path, so an API base ending in /api/v2 yields only its
        // scheme and host followed by "/".
        _webRoot = new Uri(apiBaseAddress.GetLeftPart(UriPartial.Authority) + "/", UriKind.Absolute);
        _cacheRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            AppIdentity.Manufacturer,
            ImageCacheRoot);
        _productImageDirectory = Path.Combine(_cacheRoot, ProductImageDirectoryName);
        _modImageDirectory = Path.Combine(_cacheRoot, ModImageDirectoryName);
        _slideImageDirectory = Path.Combine(_cacheRoot, SlideImageDirectoryName);
        // Creating the folders up front lets lookups assume they exist; CacheAsync still recreates
        // the target folder before writing.
        Directory.CreateDirectory(_productImageDirectory);
        Directory.CreateDirectory(_modImageDirectory);
        Directory.CreateDirectory(_slideImageDirectory);
    }

    public async Task<IReadOnlyList<ProductSummary>> CacheProductImagesAsync(
        IReadOnlyList<ProductSummary> products,
        CancellationToken cancellationToken = default)
    {
        if (products.Count == 0)
        {
            return products;
        }

        // Task.WhenAll keeps results in input order, so the returned list lines up index by index
        // with products. The hero and card images of one product are fetched one after the other,
        // while different products proceed in parallel up to the semaphore limit.
        ProductSummary[] cached = await Task.WhenAll(products.Select(async product =>
        {
            string heroUrl = await CacheAsync(product.HeroUrl, _productImageDirectory, cancellationToken).ConfigureAwait(false);
            string cardUrl = await CacheAsync(product.CardImageUrl, _productImageDirectory, cancellationToken).ConfigureAwait(false);
            // CacheAsync returns the source on failure, and a blank result only comes from a blank
            // source, so these checks keep the existing value.
            return product with
            {
                HeroUrl = string.IsNullOrWhiteSpace(heroUrl) ? product.HeroUrl : heroUrl,
                CardImageUrl = string.IsNullOrWhiteSpace(cardUrl) ? product.CardImageUrl : cardUrl,
            };
        })).ConfigureAwait(false);
        return cached;
    }

    public async Task<IReadOnlyList<ModSummary>> CacheModImagesAsync(
        IReadOnlyList<ModSummary> mods,
        CancellationToken cancellationToken = default)
    {
        if (mods.Count == 0)
        {
            return mods;
        }

        ModSummary[] cached = await Task.WhenAll(mods.Select(async mod =>
        {
            string imageUrl = await CacheAsync(mod.ImageUrl, _modImageDirectory, cancellationToken).ConfigureAwait(false);
            // The record is copied only when there is a URL to set; otherwise the same instance is
            // returned.
            return string.IsNullOrWhiteSpace(imageUrl) ? mod : mod with { ImageUrl = imageUrl };
        })).ConfigureAwait(false);
        return cached;
    }

    public async Task<IReadOnlyList<LauncherSlide>> CacheLauncherSlideImagesAsync(
        IReadOnlyList<LauncherSlide> slides,
        CancellationToken cancellationToken = default)
    {
        if (slides.Count == 0)
        {
            return slides;
        }

        LauncherSlide[] cached = await Task.WhenAll(slides.Select(async slide =>
        {
            string imageUrl = await CacheAsync(slide.ImageUrl, _slideImageDirectory, cancellationToken).ConfigureAwait(false);
            return string.IsNullOrWhiteSpace(imageUrl) ? slide : slide with { ImageUrl = imageUrl };
        })).ConfigureAwait(false);
        return cached;
    }

    private async Task<string> CacheAsync(string? source, string destinationDirectory, CancellationToken cancellationToken)
    {
        // Null or blank sources come back unchanged, which callers treat as nothing to replace.
        if (string.IsNullOrWhiteSpace(source)) return source!;
        // A file URI, such as one this cache returned earlier, is kept only while its file still
        // exists; otherwise the original string is returned.
        if (Uri.TryCreate(source, UriKind.Absolute, out Uri? existingUri) && existingUri.IsFile)
        {
            return File.Exists(existingUri.LocalPath) ? existingUri.AbsoluteUri : source;
        }
        if (!TryResolveRemoteUri(source, out Uri uri)) return source;

        // The key is the lowercase hex SHA-256 of the final HTTPS URI, 64 characters, so a
        // relative path and an upgraded http link to the same image share one file.
        string key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(uri.AbsoluteUri))).ToLowerInvariant();
        // A hit here skips both the semaphore and the network.
        if (FindCachedPath(destinationDirectory, key) is { } existing) return ToFileUri(existing);

        // At most four downloads run at once for this cache.
        await _downloadGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        // WaitAsync sits before this try, so the finally releases a slot only after one was
        // acquired, and cancellation while waiting propagates.
        try
        {
            // Checked again because another task for the same URL may have finished the file while
            // this one waited.
            if (FindCachedPath(destinationDirectory, key) is { } raced) return ToFileUri(raced);

            using HttpResponseMessage response = await Client.GetAsync(
                uri,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken).ConfigureAwait(false);
            string? mediaType = response.Content.Headers.ContentType?.MediaType;
            string? extension = ResolveCacheExtension(uri, mediaType);
            // An unrecognised type, a non-success status or an advertised length over the cap ends
            // the attempt before anything touches the disk.
            if (!response.IsSuccessStatusCode || extension is null
                || response.Content.Headers.ContentLength is > MaximumImageBytes)
            {
                LogFailure(uri, $"HTTP {(int)response.StatusCode} type={mediaType ?? "(none)"} length={response.Content.Headers.ContentLength?.ToString() ?? "(none)"}");
                return source;
            }

            Directory.CreateDirectory(destinationDirectory);
            string destination = Path.Combine(destinationDirectory, key + extension);
            // A unique temp name keeps concurrent writers apart, and a partial file never carries
            // a name FindCachedPath would match.
            string tempPath = destination + ".part." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                long written = 0;
                await using (Stream stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false))
                await using (FileStream output = new(
                    tempPath,
                    FileMode.CreateNew,
                    FileAccess.Write,
                    FileShare.None,
                    81_920,
                    FileOptions.Asynchronous | FileOptions.WriteThrough))
                {
                    byte[] buffer = new byte[81_920];
                    int read;
                    while ((read = await stream.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
                    {
                        written += read;
                        // Bodies with no Content-Length, or an understated one, are stopped here
                        // once past the cap; the finally below removes the partial file.
                        if (written > MaximumImageBytes)
                        {
                            return source;
                        }

                        await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                    }

                    await output.FlushAsync(cancellationToken).ConfigureAwait(false);
                }

                // A 200 that advertised no length can still yield a zero-byte body - that file must
                // never shadow a later healthy fetch through FindCachedPath.
                if (written == 0)
                {
                    return source;
                }

                // WebP is stored as PNG when it can be transcoded.
                if (string.Equals(extension, ".webp", StringComparison.OrdinalIgnoreCase))
                {
                    string pngPath = Path.Combine(destinationDirectory, key + ".png");
                    // On success the PNG already sits at its final name and the WebP temp is
                    // discarded; on failure the WebP is kept under its .webp name.
                    if (TryTranscodeWebpToPng(tempPath, pngPath))
                    {
                        File.Delete(tempPath);
                        return ToFileUri(pngPath);
                    }
                }

                // overwrite lets a later download replace an existing file of the same name.
                File.Move(tempPath, destination, overwrite: true);
                return ToFileUri(destination);
            }
            finally
            {
                // Runs on every exit, including the early returns, so only a file moved into place
                // survives.
                try { if (File.Exists(tempPath)) File.Delete(tempPath); }
                catch (IOException)
                {
                    // A temp file that is still locked is left behind.
                }
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or UnauthorizedAccessException
            || (ex is OperationCanceledException && !cancellationToken.IsCancellationRequested))
        {
            // The filter rethrows the caller's own cancellation, while any other cancellation,
            // such as the client's 30-second timeout, is logged as a failed download.
            LogFailure(uri, $"{ex.GetType().Name}: {ex.Message}");
            return source;
        }
        finally
        {
            _downloadGate.Release();
        }
    }

    private bool TryTranscodeWebpToPng(string webpPath, string pngPath)
    {
        try
        {
            // Size is checked before opening, so oversized files are never decoded.
            if (new FileInfo(webpPath).Length > MaxTranscodeBytes)
            {
                // The log entry carries only the temp file's name; LogFailure writes it via
                // OriginalString because the Uri is relative.
                LogFailure(new Uri(Path.GetFileName(webpPath), UriKind.Relative), "webp-too-large");
                return false;
            }

            using FileStream file = File.OpenRead(webpPath);
            using Image image = Image.Load(WebpOnlyDecoder, file);
            // Same temp-then-move pattern as downloads, so a failed encode leaves no partial PNG
            // under the final name.
            string tempPath = pngPath + ".part." + Guid.NewGuid().ToString("N") + ".tmp";
            using (FileStream output = File.Create(tempPath))
            {
                image.Save(output, new PngEncoder());
            }
            File.Move(tempPath, pngPath, overwrite: true);
            return true;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Any decode or encode failure other than out-of-memory is logged and reported as
            // false, so the caller keeps the WebP.
            LogFailure(new Uri(Path.GetFileName(webpPath), UriKind.Relative), "webp-transcode-failed: " + ex.Message);
            return false;
        }
    }

    private static string? FindCachedPath(string directory, string key)
    {
        if (!Directory.Exists(directory)) return null;
        // A transcoded .png is found before any .webp with the same key.
        foreach (string prefExtension in new[] { ".jpg", ".png", ".bmp", ".gif", ".tiff", ".webp" })
        {
            string path = Path.Combine(directory, key + prefExtension);
            // Zero-length files never count as hits, so an empty leftover cannot block a later
            // download.
            if (File.Exists(path) && new FileInfo(path).Length > 0) return path;
        }
        return null;
    }

    private bool TryResolveRemoteUri(string source, out Uri uri)
    {
        // A string that does not parse as absolute is treated as relative to the web root, with
        // leading slashes stripped first.
        if (!Uri.TryCreate(source, UriKind.Absolute, out uri)
            && !Uri.TryCreate(_webRoot, source.TrimStart('/'), out uri))
        {
            return false;
        }

        // Plain-http links to the API's own host are upgraded to HTTPS on the default port, so an
        // http address on port 8080 becomes https on 443.
        if (uri.Scheme == Uri.UriSchemeHttp
            && uri.Host.Equals(_webRoot.Host, StringComparison.OrdinalIgnoreCase))
        {
            UriBuilder forwarded = new(uri) { Scheme = Uri.UriSchemeHttps, Port = -1 };
            uri = forwarded.Uri;
        }

        // Anything still not HTTPS, including http links to other hosts, is rejected and the
        // source is kept.
        return uri.Scheme == Uri.UriSchemeHttps;
    }

    /// <summary>
    /// The Content-Type header decides first, and the URL path's extension decides only when the
    /// header is missing or unrecognised. For example, application/octet-stream with a .jpeg path
    /// yields .jpg. Null means the response is not cached.
    /// </summary>
    private static string? ResolveCacheExtension(Uri uri, string? mediaType) =>
        mediaType?.Trim().ToLowerInvariant() switch
        {
            "image/jpeg" or "image/jpg" or "image/pjpeg" => ".jpg",
            "image/png" => ".png",
            "image/bmp" => ".bmp",
            "image/gif" => ".gif",
            "image/tiff" or "image/x-tiff" => ".tiff",
            "image/webp" => ".webp",
            _ => Path.GetExtension(uri.AbsolutePath).ToLowerInvariant() switch
            {
                ".jpg" or ".jpeg" or ".jfif" => ".jpg",
                ".png" => ".png",
                ".bmp" => ".bmp",
                ".gif" => ".gif",
                ".tif" or ".tiff" => ".tiff",
                ".webp" => ".webp",
                _ => null,
            },
        };

    /// <summary>
    /// Produces a file URI string, the form CacheAsync recognises as already cached on a later
    /// pass.
    /// </summary>
    private static string ToFileUri(string path) => new Uri(path, UriKind.Absolute).AbsoluteUri;

    private void LogFailure(Uri uri, string message)
    {
        try
        {
            Directory.CreateDirectory(_cacheRoot);
            string log = Path.Combine(_cacheRoot, "image-cache-errors.log");
            // One tab-separated line per failure: local time in universal sortable format, the
            // URI, then the message.
            File.AppendAllText(log, $"{DateTimeOffset.Now:u}\t{(uri.IsAbsoluteUri ? uri.AbsoluteUri : uri.OriginalString)}\t{message}{Environment.NewLine}");
        }
        catch
        {
            // Cache diagnostics must never throw.
        }
    }

    private static HttpClient CreateClient()
    {
        HttpClient client = new(new HttpClientHandler
        {
            AutomaticDecompression = System.Net.DecompressionMethods.All,
        })
        {
            // A timeout surfaces as OperationCanceledException, which CacheAsync logs instead of
            // rethrowing.
            Timeout = TimeSpan.FromSeconds(30),
        };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("RenriDex/" + LauncherApiOptions.Production.AppVersion);
        // AVIF is listed, but an AVIF response maps to no cache extension and is not stored.
        client.DefaultRequestHeaders.Accept.ParseAdd("image/avif,image/webp,image/jpeg,image/png,image/gif,image/bmp;q=0.8,*/*;q=0.1");
        return client;
    }
}
