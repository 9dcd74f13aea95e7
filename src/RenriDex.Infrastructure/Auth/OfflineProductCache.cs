/*
 * Stores per-account launcher data (products, owned products, per-product details, slides,
 * notifications and guides) as one JSON document, encrypted with Windows DPAPI for the current
 * user. Every save is a read-modify-write inside UpdateAsync: it loads the document, starts an
 * empty one if none is readable or it belongs to another account, applies a `with` transform, and
 * then encrypts and commits it through a temporary file. Reads go through LoadAsync and return
 * empty results or null unless the stored UserId matches the caller. A single semaphore serializes
 * all loads and updates, and reads fall back to a ".bak" copy when the main file cannot be
 * decrypted or parsed.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RenriDex.Infrastructure.Api;
using RenriDex.Core.Models;

namespace RenriDex.Infrastructure.Auth;

/// <summary>
/// Keeps an encrypted copy of the launcher catalog for offline use. The copy is bound to one account;
/// saving for another account replaces it.
/// </summary>
public sealed class OfflineProductCache
{
    /// <summary>
    /// Path of the committed encrypted file; the ".tmp" and ".bak" siblings are derived from it by
    /// appending suffixes.
    /// </summary>
    private readonly string _storagePath;
    /// <summary>
    /// Allows one holder at a time, so two saves cannot interleave their load and replace steps and
    /// lose each other's changes. It is not reentrant, so code that already holds it must call
    /// LoadCoreAsync rather than LoadAsync.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Fixed secondary entropy passed to both Protect and Unprotect; data protected with other
    /// entropy fails to decrypt and is treated as unreadable.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Fernsicht-Offline-Products-v2");

    /// <summary>
    /// Initializes the cache at the local-application-data path used across app restarts.
    /// </summary>
    public OfflineProductCache()
    {
        var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Fernsicht");
        _storagePath = Path.Combine(directory, "products.cache.json");
    }

    public Task SaveLauncherProductsAsync(long userId, IReadOnlyList<ProductSummary> products, CancellationToken cancellationToken = default)
        => UpdateAsync(userId, cache => cache with { LauncherProducts = products }, cancellationToken);

    public Task SaveOwnedProductsAsync(long userId, IReadOnlyList<ProductSummary> products, CancellationToken cancellationToken = default)
        => UpdateAsync(userId, cache => cache with { OwnedProducts = products }, cancellationToken);

    /// <summary>
    /// Stores product details without archive passwords in the manifest, updates and mods.
    /// </summary>
    public Task SaveProductDetailsAsync(long userId, ProductDetails details, CancellationToken cancellationToken = default)
        => UpdateAsync(userId, cache =>
        {
            // Clears ArchivePassword on every mod, on the manifest and on every update before
            // caching; a null manifest or null update list stays null.
            var cachedDetails = details with
            {
                Mods = details.Mods.Select(mod => mod with { ArchivePassword = null }).ToArray(),
                Manifest = details.Manifest is null
                        ? null
                        : details.Manifest with { ArchivePassword = null },
                Updates = details.Updates?.Select(update => update with { ArchivePassword = null }).ToArray()
            };
            // Copies the loaded dictionary so the new record gets its own instance rather than
            // mutating the one taken from the previous document.
            var updatedDetails = cache.Details.ToDictionary(item => item.Key, item => item.Value);
            // Keyed by summary id, so saving details for product 7 twice leaves a single entry
            // holding the later details.
            updatedDetails[details.Summary.Id] = cachedDetails;
            return cache with { Details = updatedDetails };
        }, cancellationToken);

    public Task SaveLauncherSlidesAsync(long userId, IReadOnlyList<LauncherSlide> slides, CancellationToken cancellationToken = default)
        => UpdateAsync(userId, cache => cache with { LauncherSlides = slides }, cancellationToken);

    public Task SaveLauncherNotificationsAsync(long userId, IReadOnlyList<LauncherNotification> notifications, CancellationToken cancellationToken = default)
        => UpdateAsync(userId, cache => cache with { LauncherNotifications = notifications }, cancellationToken);

    public Task SaveLauncherGuidesAsync(long userId, IReadOnlyList<LauncherGuide> guides, CancellationToken cancellationToken = default)
        => UpdateAsync(userId, cache => cache with { LauncherGuides = guides }, cancellationToken);

    /// <summary>
    /// A missing notification list is treated as empty; each notification whose id is in the set
    /// gets IsRead = true, and ids with no matching notification are ignored.
    /// </summary>
    public Task MarkLauncherNotificationsReadAsync(long userId, IReadOnlyCollection<long> notificationIds, CancellationToken cancellationToken = default)
        => UpdateAsync(userId, cache => cache with
        {
            LauncherNotifications = (cache.LauncherNotifications ?? Array.Empty<LauncherNotification>())
                .Select(item => notificationIds.Contains(item.Id) ? item with { IsRead = true } : item)
                .ToArray()
        }, cancellationToken);

    public async Task<IReadOnlyList<ProductSummary>> GetLauncherProductsAsync(long userId, CancellationToken cancellationToken = default)
    {
        var cache = await LoadAsync(cancellationToken);
        // Yields an empty array both when nothing could be loaded and when the cache belongs to a
        // different account.
        return cache?.UserId == userId ? cache.LauncherProducts : Array.Empty<ProductSummary>();
    }

    public async Task<IReadOnlyList<ProductSummary>> GetOwnedProductsAsync(long userId, CancellationToken cancellationToken = default)
    {
        var cache = await LoadAsync(cancellationToken);
        return cache?.UserId == userId ? cache.OwnedProducts : Array.Empty<ProductSummary>();
    }

    public async Task<ProductDetails?> GetProductDetailsAsync(long userId, long productId, CancellationToken cancellationToken = default)
    {
        var cache = await LoadAsync(cancellationToken);
        // Null when there is no cache, the account differs, or the product has no stored details.
        return cache is not null && cache.UserId == userId && cache.Details.TryGetValue(productId, out var details) ? details : null;
    }

    public async Task<IReadOnlyList<LauncherSlide>> GetLauncherSlidesAsync(long userId, CancellationToken cancellationToken = default)
    {
        var cache = await LoadAsync(cancellationToken);
        // Lists deserialized as null, as the optional record members can be, are returned as empty
        // arrays.
        return cache?.UserId == userId ? cache.LauncherSlides ?? Array.Empty<LauncherSlide>() : Array.Empty<LauncherSlide>();
    }

    public async Task<IReadOnlyList<LauncherNotification>> GetLauncherNotificationsAsync(long userId, CancellationToken cancellationToken = default)
    {
        var cache = await LoadAsync(cancellationToken);
        return cache?.UserId == userId ? cache.LauncherNotifications ?? Array.Empty<LauncherNotification>() : Array.Empty<LauncherNotification>();
    }

    public async Task<IReadOnlyList<LauncherGuide>> GetLauncherGuidesAsync(long userId, CancellationToken cancellationToken = default)
    {
        var cache = await LoadAsync(cancellationToken);
        return cache?.UserId == userId ? cache.LauncherGuides ?? Array.Empty<LauncherGuide>() : Array.Empty<LauncherGuide>();
    }

    private async Task UpdateAsync(long userId, Func<CacheDocument, CacheDocument> update, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var cache = await LoadCoreAsync(cancellationToken);
            // A missing, unreadable or foreign-account document is discarded here, so the
            // transform always runs against this account's data.
            if (cache is null || cache.UserId != userId)
            {
                // Distinguishes a file that exists but failed to load from a first run, where no
                // file exists and nothing is logged.
                if (cache is null && File.Exists(_storagePath))
                {
                    ApiDiagnosticsLog.Write($"Offline catalog for account {userId} could not be safely read; replacing it with this account's verified catalog.");
                }
                else if (cache is not null)
                {
                    ApiDiagnosticsLog.Write($"Offline catalog for account {userId} replaced {cache.UserId}");
                }
                cache = new CacheDocument(userId, Array.Empty<ProductSummary>(), Array.Empty<ProductSummary>(), new(), Array.Empty<LauncherSlide>(), Array.Empty<LauncherNotification>(), Array.Empty<LauncherGuide>());
            }
            // The transform's result is what gets written; the document it received is used
            // afterwards only for the backup check.
            var bytes = JsonSerializer.SerializeToUtf8Bytes(update(cache));
            // CurrentUser scope binds the ciphertext to the signed-in Windows user, so another
            // user cannot decrypt the file.
            var protectedBytes = ProtectedData.Protect(bytes, Entropy, DataProtectionScope.CurrentUser);
            // Wipes the plaintext JSON buffer once the encrypted copy exists.
            CryptographicOperations.ZeroMemory(bytes);
            Directory.CreateDirectory(Path.GetDirectoryName(_storagePath)!);
            // Writing to a temporary file first means a write interrupted by an error or
            // cancellation never touches the committed file.
            var temporaryPath = _storagePath + ".tmp";
            await File.WriteAllBytesAsync(temporaryPath, protectedBytes, cancellationToken);
            // Keep the previously committed file, when it is readable, as a backup before it is replaced.
            // The backup is account-bound on read, so keeping it cannot satisfy another account.
            if (cache.OwnedProducts.Count > 0 && await LoadFileAsync(_storagePath, cancellationToken) is not null)
            {
                // Backup copy failures are ignored, so the save still commits.
                try { File.Copy(_storagePath, _storagePath + ".bak", overwrite: true); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
            // The overwriting move commits the new document; reads never look at the ".tmp" file.
            File.Move(temporaryPath, _storagePath, overwrite: true);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Read path for the public getters; waits for any save in progress before reading.
    /// </summary>
    private async Task<CacheDocument?> LoadAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try { return await LoadCoreAsync(cancellationToken); }
        finally { _gate.Release(); }
    }

    private async Task<CacheDocument?> LoadCoreAsync(CancellationToken cancellationToken)
    {
        // Never interpret .tmp as a cache. If the committed file cannot be restored, the backup is used.
        var primary = await LoadFileAsync(_storagePath, cancellationToken);
        // The backup is consulted only when the primary file is missing or fails to load.
        if (primary is not null) return primary;
        var backup = await LoadFileAsync(_storagePath + ".bak", cancellationToken);
        if (backup is not null)
        {
            ApiDiagnosticsLog.Write($"Offline backup restored for account {backup.UserId}, owned products: {backup.OwnedProducts.Count}");
        }
        return backup;
    }

    /// <summary>
    /// Returns null for a missing file or for any of the listed I/O, permission, decryption or JSON
    /// failures; other exceptions propagate to the caller.
    /// </summary>
    private static async Task<CacheDocument?> LoadFileAsync(string path, CancellationToken cancellationToken)
    {
        if (!File.Exists(path)) return null;
        try
        {
            var protectedBytes = await File.ReadAllBytesAsync(path, cancellationToken);
            var bytes = ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.CurrentUser);
            // JSON holding only "null" also deserializes to null, which callers treat like an
            // unreadable file.
            var document = JsonSerializer.Deserialize<CacheDocument>(bytes);
            CryptographicOperations.ZeroMemory(bytes);
            return document;
        }
        // Truncated or manipulated cache content is replaced on the next save.
        catch (Exception exception) when (exception is IOException or JsonException or CryptographicException or UnauthorizedAccessException or NotSupportedException)
        {
            // Logs the file name and exception type so a restore from ".bak" can be traced back to
            // the failure that caused it.
            ApiDiagnosticsLog.Write($"Offline {Path.GetFileName(path)} could not be restored ({exception.GetType().Name}): {exception.Message}.");
            return null;
        }
    }

    /// <summary>
    /// The whole serialized document; UserId is the account binding that every read and update
    /// checks, and the three trailing lists may be null in stored data.
    /// </summary>
    private sealed record CacheDocument(
        long UserId,
        IReadOnlyList<ProductSummary> LauncherProducts,
        IReadOnlyList<ProductSummary> OwnedProducts,
        Dictionary<long, ProductDetails> Details,
        IReadOnlyList<LauncherSlide>? LauncherSlides = null,
        IReadOnlyList<LauncherNotification>? LauncherNotifications = null,
        IReadOnlyList<LauncherGuide>? LauncherGuides = null);
}
