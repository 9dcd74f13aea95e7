/*
 * Tracks per-product and per-mod download state, persists it, and measures and caches how much
 * disk space an installed product uses. Product states live in _states keyed by access id, mod
 * states in _modStates keyed by ModKey, and storage results in _storageUsageCache; each is written
 * to its own JSON file through a temporary file and reloaded at startup with interrupted work
 * downgraded to a paused or failed state. Methods ending in Unsafe take no lock themselves, and
 * every shown caller already holds _stateLock. Storage scans run off the calling thread, one at a
 * time per product through a per-access-id semaphore, and later mod changes adjust the cached
 * figures instead of rescanning.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using RenriDex.Core.Contracts;
using RenriDex.Core.Models;
using System.IO.Compression;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace RenriDex.Infrastructure.Runtime;

public sealed partial class LaravelProductOperationService : IProductOperationService, IProductUpdateService, IDownloadService, IDisposable
{
    /// <summary>
    /// Returns true only when the process's main module path equals expectedPath after both are
    /// made full paths and compared case-insensitively; any exception while reading the module or
    /// normalizing the paths yields false rather than propagating.
    /// </summary>
    private static bool IsProcessExecutable(Process process, string expectedPath)
    {
        try
        {
            var mainModule = process.MainModule?.FileName;
            return !string.IsNullOrWhiteSpace(mainModule) && string.Equals(Path.GetFullPath(mainModule), Path.GetFullPath(expectedPath), StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>
    /// Requires a positive access id, a state other than Blocked, and a manifest whose AccessId
    /// matches the summary's; a null manifest makes the last comparison false, so a true result
    /// also guarantees Manifest is non-null.
    /// </summary>
    private static bool HasValidEntitlement(ProductDetails product) => product.Summary.AccessId is > 0 && product.Summary.State is not ProductLocalState.Blocked && product.Manifest?.AccessId == product.Summary.AccessId;

    /// <summary>
    /// Guard used before any operation that needs the manifest; because HasValidEntitlement rejects
    /// a null manifest, the returned value can be used without further null checks.
    /// </summary>
    private ProductManifest RequireManifest(ProductDetails product)
    {
        if (!HasValidEntitlement(product)) throw new UnauthorizedAccessException(Runtime.IT.Strings.S1(14120));
        return product.Manifest;
    }

    private static void ValidateInstallFolder(string folder)
    {
        // The folder must be a single name segment: blank values, invalid file-name characters,
        // either slash, and the exact values returned by ParentFolder and CurrentFolder are all
        // rejected, so the result cannot point outside the parent directory.
        var invalid = string.IsNullOrWhiteSpace(folder) || folder.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || folder.Contains('/') || folder.Contains('\\') || folder == Runtime.IT.Strings.ParentFolder() || folder == Runtime.IT.Strings.CurrentFolder();
        if (invalid) throw new InvalidOperationException(Runtime.IT.Strings.InvalidInstallFolder());
    }

    /// <summary>
    /// Returns the stored state when one exists; otherwise it builds a fresh Available state sized
    /// from the manifest but does not add it to _states, so a caller must pass it to SaveState for
    /// it to be tracked.
    /// </summary>
    private ProductRuntimeState GetOrCreateState(ProductDetails product)
    {
        var manifest = RequireManifest(product);
        lock (_stateLock)
        {
            if (_states.TryGetValue(manifest.AccessId, out var current)) return current;
            return new(product.Summary.Id, manifest.AccessId, product.Summary.Title, Runtime.IT.Strings.Empty(), Runtime.IT.Strings.Empty(), ProductLocalState.Available, 0, manifest.TotalSizeBytes, Runtime.IT.Strings.Empty(), 0, null, DateTimeOffset.UtcNow);
        }
    }

    /// <summary>
    /// Memory-only update that does nothing when no entry exists for accessId; it never creates
    /// one. A Downloading update for an operation in _manuallyPausedQueueOperations is recorded as
    /// Paused with zero speed, so late progress callbacks cannot undo a user's pause.
    /// </summary>
    private void UpdateStateInMemory(long accessId, ProductLocalState state, long downloadedBytes, long totalBytes, string currentFile = "", double bytesPerSecond = 0, string? error = null)
    {
        lock (_stateLock)
        {
            if (!_states.TryGetValue(accessId, out var current)) return;
            if (state == ProductLocalState.Downloading && _manuallyPausedQueueOperations.Contains(accessId)) { state = ProductLocalState.Paused; bytesPerSecond = 0; }
            _states[accessId] = current with { State = state, DownloadedBytes = downloadedBytes, TotalBytes = totalBytes, CurrentFile = currentFile, BytesPerSecond = bytesPerSecond, Error = error, UpdatedAt = DateTimeOffset.UtcNow };
        }
    }

    /// <summary>
    /// Writes the in-memory entry to disk; pairs with UpdateStateInMemory, which never persists by
    /// itself.
    /// </summary>
    private void PersistCurrentState(long accessId)
    {
        lock (_stateLock) if (_states.TryGetValue(accessId, out var current)) SaveStateUnsafe(current);
    }

    private void SaveState(ProductRuntimeState state) { lock (_stateLock) SaveStateUnsafe(state); }
    /// <summary>
    /// Stores the state and then rewrites the whole file, because the file always holds every
    /// entry, not just the changed one.
    /// </summary>
    private void SaveStateUnsafe(ProductRuntimeState state) { _states[state.AccessId] = state; SaveStatesUnsafe(); }

    private void SaveStatesUnsafe()
    {
        // Serializes to a temporary file and then moves it over the real file, so an interrupted
        // write leaves the previous file intact. IO and access errors are swallowed, so in-memory
        // state stays current even when saving fails.
        try { var temporaryPath = _stateFile + Runtime.IT.Strings.TemporarySuffix(); File.WriteAllText(temporaryPath, JsonSerializer.Serialize(_states.Values.ToArray(), _json)); File.Move(temporaryPath, _stateFile, true); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }

    private void LoadStates()
    {
        if (!File.Exists(_stateFile)) return;
        // Nothing is transferring after a restart, so Downloading entries come back as Paused and
        // Preparing entries as Failed with an interruption message. Any exception is swallowed,
        // and entries already loaded before the failure are kept.
        try { foreach (var state in JsonSerializer.Deserialize<ProductRuntimeState[]>(File.ReadAllText(_stateFile), _json) ?? []) _states[state.AccessId] = state.State == ProductLocalState.Downloading ? state with { State = ProductLocalState.Paused } : state.State == ProductLocalState.Preparing ? state with { State = ProductLocalState.Failed, Error = Runtime.IT.Strings.PreparationInterrupted() } : state; }
        catch { }
    }

    /// <summary>
    /// Removes the session lease, chunk state and download source state that sit next to an
    /// archive.
    /// </summary>
    private static void DeleteSessionSidecar(string archivePath) { DeleteDownloadSessionLease(archivePath); DeleteChunkState(archivePath); DeleteDownloadSourceState(archivePath); }

    private static void DeleteDownloadSessionLease(string archivePath)
    {
        // The lease file and its temporary-suffixed copy are both removed, so a write that was
        // interrupted before its move leaves nothing behind either.
        var sessionPath = archivePath + Runtime.IT.Strings.DownloadSessionSuffix();
        if (File.Exists(sessionPath)) File.Delete(sessionPath);
        var temporaryPath = sessionPath + Runtime.IT.Strings.TemporarySuffix();
        if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
    }

    /// <summary>
    /// The three text mappers return the Empty() text for any state without a listed label, such as
    /// Available for products.
    /// </summary>
    private static string StateToText(ProductLocalState state) => state switch { ProductLocalState.Downloading => Runtime.IT.Strings.Downloading(), ProductLocalState.Paused => Runtime.IT.Strings.Paused(), ProductLocalState.Preparing => Runtime.IT.Strings.Preparing(), ProductLocalState.Failed => Runtime.IT.Strings.Failed(), _ => Runtime.IT.Strings.Empty() };
    private static string UpdateStateToText(ProductUpdateLocalState state) => state switch { ProductUpdateLocalState.Preparing => Runtime.IT.Strings.UpdatePreparing(), ProductUpdateLocalState.Queued => Runtime.IT.Strings.UpdateQueued(), ProductUpdateLocalState.Downloading => Runtime.IT.Strings.UpdateDownloading(), ProductUpdateLocalState.Failed => Runtime.IT.Strings.UpdateFailed(), _ => Runtime.IT.Strings.Empty() };
    private static string ModStateToText(ModOperationLocalState state) => state switch { ModOperationLocalState.Queued => Runtime.IT.Strings.ModQueued(), ModOperationLocalState.Running => Runtime.IT.Strings.ModRunning(), ModOperationLocalState.Paused => Runtime.IT.Strings.ModPaused(), ModOperationLocalState.Failed => Runtime.IT.Strings.ModFailed(), ModOperationLocalState.WaitingForFiles => Runtime.IT.Strings.ModWaitingForFiles(), _ => Runtime.IT.Strings.Empty() };

    /// <summary>
    /// Returns the mod state, reconciling it with disk at most once per key while no queue
    /// operation for it is active. Running, Failed and WaitingForFiles become Paused, Paused and
    /// Queued keep their state, and downloaded bytes are recomputed from existing files when an
    /// install location is set.
    /// </summary>
    public ModRuntimeState? GetModRuntimeState(ProductDetails product, ModSummary mod)
    {
        if (product.Manifest is null) return null;
        var key = ModKey(product.Manifest.AccessId, mod.Id, mod.Version);
        ModRuntimeState? state;
        bool active, alreadyReconciled;
        // Reads the state, whether its queue operation is active, and whether it was already
        // reconciled under one lock, so the three values are consistent with each other.
        lock (_stateLock) { _modStates.TryGetValue(key, out state); active = state is not null && _activeQueueOperations.ContainsKey(state.QueueId); alreadyReconciled = _reconciledModDownloads.Contains(key); }
        if (state is null || active || state.State is not (ModOperationLocalState.Running or ModOperationLocalState.Failed or ModOperationLocalState.WaitingForFiles or ModOperationLocalState.Paused or ModOperationLocalState.Queued) || alreadyReconciled) return state;
        // The disk measurement runs outside _stateLock, so the file scan does not block other
        // state updates.
        var requestedBytes = HasInstallLocation(product) ? CalculateExistingModDownloadBytes(product, mod) : state.DownloadedBytes;
        var reconciledState = state.State is ModOperationLocalState.Running or ModOperationLocalState.Failed or ModOperationLocalState.WaitingForFiles ? ModOperationLocalState.Paused : state.State;
        // Clamps to between 0 and max(1, TotalBytes); with TotalBytes 0 and 500 measured bytes the
        // result is 1, and a negative count becomes 0.
        var reconciledBytes = Math.Clamp(requestedBytes, 0, Math.Max(1, state.TotalBytes));
        lock (_stateLock)
        {
            // The key is marked before the no-change check, so an unchanged state is also not
            // scanned again.
            _reconciledModDownloads.Add(key);
            // Skips the file write when reconciliation changed nothing.
            if (reconciledState == state.State && reconciledBytes == state.DownloadedBytes && state.BytesPerSecond == 0) return state;
            state = state with { State = reconciledState, DownloadedBytes = reconciledBytes, BytesPerSecond = 0, UpdatedAt = DateTimeOffset.UtcNow };
            _modStates[key] = state;
            SaveModStatesUnsafe();
        }
        return state;
    }

    /// <summary>
    /// Both helpers may create and persist a new NotInstalled mod state when none exists, so that
    /// the queue id can be derived.
    /// </summary>
    public Task PauseModAsync(ProductDetails product, ModSummary mod) => PauseAsync(GetOrCreateModState(product, mod).QueueId);
    public Task CancelModAsync(ProductDetails product, ModSummary mod) => CancelAsync(GetOrCreateModState(product, mod).QueueId);

    public ProductStorageUsage? GetCachedStorageUsage(ProductSummary product)
    {
        // A missing or non-positive access id has no cache entry, so null is returned without
        // taking the lock.
        if (product.AccessId is not > 0) return null;
        lock (_stateLock)
        {
            var state = _states.Values.FirstOrDefault(candidate => candidate.AccessId == product.AccessId);
            if (state is null || string.IsNullOrWhiteSpace(state.InstallDirectory)) return null;
            // A cached value is used only when it was measured for the same install directory that
            // the state currently records.
            return TryGetCachedStorageUsageUnsafe(product.AccessId.Value, state.InstallDirectory, out var cached) ? cached : null;
        }
    }

    public void InvalidateStorageUsageCache(ProductDetails product)
    {
        if (product.Manifest is null) return;
        // The cache file is rewritten only when an entry was actually removed.
        lock (_stateLock) if (_storageUsageCache.Remove(product.Manifest.AccessId)) SaveStorageUsageCacheUnsafe();
    }

    public async Task<ProductStorageUsage> GetStorageUsageAsync(ProductDetails product, bool forceRefresh = false, CancellationToken cancellationToken = default)
    {
        // Throws when the entitlement is invalid or no install location is set, before any disk
        // work starts.
        var manifest = RequireManifest(product);
        if (!HasInstallLocation(product)) throw new InvalidOperationException(Runtime.IT.Strings.ChooseInstallLocationFirst());

        var root = GetInstallDirectory(product);
        // First cache check, made without waiting on the scan semaphore.
        if (!forceRefresh)
        {
            lock (_stateLock)
                if (TryGetCachedStorageUsageUnsafe(manifest.AccessId, root, out var cached)) return cached;
        }

        // Only one scan per product runs at a time; concurrent callers wait here instead of
        // walking the same tree in parallel.
        var semaphore = GetStorageScanLock(manifest.AccessId);
        await semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Checked again after the wait, because a scan that finished while this caller was
            // waiting has usually filled the cache already.
            if (!forceRefresh)
            {
                lock (_stateLock)
                    if (TryGetCachedStorageUsageUnsafe(manifest.AccessId, root, out var cached)) return cached;
            }

            // The recursive walk is synchronous, so it runs on the thread pool; cancellation is
            // observed between files and directories.
            var usage = await Task.Run(() => CalculateStorageUsage(root, cancellationToken), cancellationToken).ConfigureAwait(false);
            lock (_stateLock)
            {
                // A forced refresh overwrites the cache just as an ordinary miss does, recording
                // the directory that was measured.
                _storageUsageCache[manifest.AccessId] = new(manifest.AccessId, root, usage, DateTimeOffset.UtcNow);
                SaveStorageUsageCacheUnsafe();
            }
            return usage;
        }
        finally { semaphore.Release(); }
    }

    /// <summary>
    /// Matches only when both paths resolve to the same full path, ignoring case; a path that
    /// GetFullPath rejects counts as a miss, and misses return an all-zero usage.
    /// </summary>
    private bool TryGetCachedStorageUsageUnsafe(long accessId, string installDirectory, out ProductStorageUsage usage)
    {
        try
        {
            if (_storageUsageCache.TryGetValue(accessId, out var cache)
                && string.Equals(Path.GetFullPath(cache.InstallDirectory), Path.GetFullPath(installDirectory), StringComparison.OrdinalIgnoreCase))
            {
                usage = cache.Usage;
                return true;
            }
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException) { }

        usage = new ProductStorageUsage(0, 0, 0, 0);
        return false;
    }

    /// <summary>
    /// Adjusts the cached usage by the change a mod operation made instead of rescanning, and does
    /// nothing when no valid cached entry exists for the current directory. For example,
    /// InstalledBytes 100 with a delta of -150 becomes 0 because of the Max floor, and
    /// ModCacheBytes moves by after minus before.
    /// </summary>
    private void ApplyModStorageDelta(ProductDetails product, ModStorageSnapshot before, ModStorageSnapshot after, long installedDeltaBytes)
    {
        if (product.Manifest is null || !HasInstallLocation(product)) return;
        var accessId = product.Manifest.AccessId;
        var root = GetInstallDirectory(product);
        lock (_stateLock)
        {
            if (!TryGetCachedStorageUsageUnsafe(accessId, root, out var current) || !_storageUsageCache.TryGetValue(accessId, out var cache)) return;
            var updated = current with
            {
                InstalledBytes = Math.Max(0, current.InstalledBytes + installedDeltaBytes),
                ModCacheBytes = Math.Max(0, current.ModCacheBytes + after.ModCacheBytes - before.ModCacheBytes)
            };
            _storageUsageCache[accessId] = cache with { Usage = updated, MeasuredAt = DateTimeOffset.UtcNow };
            SaveStorageUsageCacheUnsafe();
        }
    }

    /// <summary>
    /// Semaphores are created lazily under _stateLock, so every caller for an access id gets the
    /// same instance; this method never removes them.
    /// </summary>
    private SemaphoreSlim GetStorageScanLock(long accessId)
    {
        lock (_stateLock)
        {
            if (_storageScanLocks.TryGetValue(accessId, out var semaphore)) return semaphore;
            semaphore = new SemaphoreSlim(1, 1);
            _storageScanLocks[accessId] = semaphore;
            return semaphore;
        }
    }

    private static ProductStorageUsage CalculateStorageUsage(string root, CancellationToken token)
    {
        // Files directly in the root count as installed, and each top-level directory is assigned
        // to one bucket by its name.
        long installed = 0, modularCache = 0, imageCache = 0, otherCached = 0;
        if (!Directory.Exists(root)) return new ProductStorageUsage(0, 0, 0, 0);

        foreach (var filePath in SafeEnumerateFiles(root))
        {
            token.ThrowIfCancellationRequested();
            try { installed += new FileInfo(filePath).Length; }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        foreach (var directoryPath in SafeEnumerateDirectories(root))
        {
            token.ThrowIfCancellationRequested();
            var name = Path.GetFileName(directoryPath);
            // The internal folder is measured by download progress rather than on-disk length, so
            // a partly downloaded archive is not counted at its full final size.
            var size = string.Equals(name, Runtime.IT.Strings.InternalFolder(), StringComparison.OrdinalIgnoreCase)
                ? CalculateDownloadDirectorySize(directoryPath, token)
                : CalculateDirectorySize(directoryPath, token);
            if (string.Equals(name, Runtime.IT.Strings.InternalFolder(), StringComparison.OrdinalIgnoreCase)) modularCache += size;
            else if (string.Equals(name, Runtime.IT.Strings.ModPackagesFolder(), StringComparison.OrdinalIgnoreCase)) imageCache += size;
            else if (name.StartsWith(Runtime.IT.Strings.TempFolderPrefix(), StringComparison.OrdinalIgnoreCase) || name.StartsWith(Runtime.IT.Strings.BackupFolderPrefix(), StringComparison.OrdinalIgnoreCase)) otherCached += size;
            else installed += size;
        }

        return new ProductStorageUsage(installed, modularCache, imageCache, otherCached);
    }

    /// <summary>
    /// Walks the tree with an explicit stack instead of recursion, so deep trees cannot overflow
    /// the call stack.
    /// </summary>
    private static long CalculateDirectorySize(string root, CancellationToken token)
    {
        long result = 0;
        var directories = new Stack<string>();
        directories.Push(root);
        while (directories.Count > 0)
        {
            token.ThrowIfCancellationRequested();
            var current = directories.Pop();
            foreach (var file in SafeEnumerateFiles(current))
            {
                token.ThrowIfCancellationRequested();
                try { result += new FileInfo(file).Length; }
                catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
            foreach (var directory in SafeEnumerateDirectories(current))
            {
                // Reparse points are not descended into, so links and junctions cannot loop or
                // pull in space that lies outside the tree; files that vanish or deny access are
                // skipped.
                try { if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) == 0) directories.Push(directory); }
                catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }
        return result;
    }

    private static long CalculateDownloadDirectorySize(string root, CancellationToken token)
    {
        // A partially downloaded modular archive keeps its complete future size in
        // the filesystem until its allocation is released. Count finalized downloads
        // and persisted per-chunk progress, rather than the complete sparse file.
        long result = 0;
        var directories = new Stack<string>();
        directories.Push(root);
        while (directories.Count > 0)
        {
            token.ThrowIfCancellationRequested();
            var current = directories.Pop();
            foreach (var file in SafeEnumerateFiles(current))
            {
                token.ThrowIfCancellationRequested();
                try
                {
                    // Sidecar state files are counted at their real length, and reading chunk
                    // state from them is skipped.
                    if (file.EndsWith(Runtime.IT.Strings.ChunkStateSuffix(), StringComparison.OrdinalIgnoreCase) || file.EndsWith(Runtime.IT.Strings.DownloadSourceStateSuffix(), StringComparison.OrdinalIgnoreCase))
                    {
                        result += new FileInfo(file).Length;
                        continue;
                    }
                    var sparseLength = Math.Max(0L, new FileInfo(file).Length);
                    // When chunk state can be read, the sum of per-chunk downloaded bytes is used;
                    // otherwise the file's length is used, as for a finished download.
                    var completedBytes = TryReadChunkState(file, 0, null)?.Chunks.Sum(chunk => chunk.DownloadedBytes) ?? sparseLength;
                    // Saturates at long.MaxValue instead of letting the sum overflow into a
                    // negative value.
                    if (result > long.MaxValue - completedBytes) return long.MaxValue;
                    result += completedBytes;
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
            foreach (var directory in SafeEnumerateDirectories(current))
            {
                try { if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) == 0) directories.Push(directory); }
                catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }
        return result;
    }

    private static IEnumerable<string> SafeEnumerateFiles(string root)
    {
        // ToArray forces the lazy enumeration inside the try, so errors raised while iterating are
        // also caught and turn into an empty list.
        try { return Directory.EnumerateFiles(root).ToArray(); }
        catch (IOException) { return []; }
        catch (UnauthorizedAccessException) { return []; }
    }

    private static IEnumerable<string> SafeEnumerateDirectories(string root)
    {
        try { return Directory.EnumerateDirectories(root).ToArray(); }
        catch (IOException) { return []; }
        catch (UnauthorizedAccessException) { return []; }
    }

    private void LoadStorageUsageCache()
    {
        if (!File.Exists(_storageCacheFile)) return;
        try
        {
            // Entries with a non-positive access id or a blank directory are dropped, and an
            // unreadable or malformed file leaves the cache with whatever entries were already
            // added.
            foreach (var cache in JsonSerializer.Deserialize<ProductStorageUsageCache[]>(File.ReadAllText(_storageCacheFile), _json) ?? [])
                if (cache.AccessId > 0 && !string.IsNullOrWhiteSpace(cache.InstallDirectory)) _storageUsageCache[cache.AccessId] = cache;
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        catch (JsonException) { }
    }

    /// <summary>
    /// Uses the same write-to-temporary-then-move pattern as the other state files, and expects the
    /// caller to hold _stateLock.
    /// </summary>
    private void SaveStorageUsageCacheUnsafe()
    {
        try
        {
            var temporaryPath = _storageCacheFile + Runtime.IT.Strings.TemporarySuffix();
            File.WriteAllText(temporaryPath, JsonSerializer.Serialize(_storageUsageCache.Values.ToArray(), _json));
            File.Move(temporaryPath, _storageCacheFile, true);
        }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// The version is trimmed and lowercased, so "1.0 " and "1.0" map to the same key.
    /// </summary>
    private static string ModKey(long accessId, long modId, string version) => $"{accessId}{Runtime.IT.Strings.KeySeparator()}{modId}{Runtime.IT.Strings.KeySeparator()}{version.Trim().ToLowerInvariant()}";

    /// <summary>
    /// Derives a stable queue id from the mod key. The first eight hash bytes are masked to a
    /// non-negative value, and the remainder modulo 10^18 is added to -4×10^18, so every id falls
    /// between -4×10^18 and -3×10^18 - 1. For example, a remainder of 5 gives -3999999999999999995.
    /// </summary>
    private static long CreateModQueueId(long accessId, long modId, string version)
    {
        var hash = SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(ModKey(accessId, modId, version)));
        var value = BitConverter.ToInt64(hash, 0) & long.MaxValue;
        return -4000000000000000000L + value % 1000000000000000000L;
    }

    /// <summary>
    /// A new state starts as NotInstalled with EnableAfterInstall set and a total of at least 1
    /// byte, even when the mod lists no file sizes, and it is saved right away.
    /// </summary>
    private ModRuntimeState GetOrCreateModState(ProductDetails product, ModSummary mod)
    {
        var manifest = RequireManifest(product);
        var key = ModKey(manifest.AccessId, mod.Id, mod.Version);
        lock (_stateLock)
        {
            if (_modStates.TryGetValue(key, out var existing)) return existing;
            var state = new ModRuntimeState(CreateModQueueId(manifest.AccessId, mod.Id, mod.Version), product.Summary.Id, manifest.AccessId, mod.Id, product.Summary.Title, mod.Title, mod.Version, ModOperationLocalState.NotInstalled, 0, Math.Max(1, mod.Files.Sum(x => x.SizeBytes)), Runtime.IT.Strings.Empty(), 0, null, DateTimeOffset.UtcNow)
            { EnableAfterInstall = true };
            _modStates[key] = state; SaveModStatesUnsafe(); return state;
        }
    }

    /// <summary>
    /// Returns one semaphore per mod key, so operations on the same mod version run one at a time.
    /// </summary>
    private SemaphoreSlim GetModOperationLock(long accessId, long modId, string version)
    {
        var key = ModKey(accessId, modId, version);
        lock (_stateLock)
        {
            if (_modOperationLocks.TryGetValue(key, out var semaphore)) return semaphore;
            semaphore = new SemaphoreSlim(1, 1); _modOperationLocks[key] = semaphore; return semaphore;
        }
    }

    private void UpdateModState(ProductDetails product, ModSummary mod, ModOperationLocalState state, long downloadedBytes, long totalBytes, string currentFile = "", double bytesPerSecond = 0, string? error = null, bool persist = false)
    {
        lock (_stateLock)
        {
            // Calling GetOrCreateModState while already holding _stateLock works because lock is
            // re-entrant on the same thread.
            var current = GetOrCreateModState(product, mod);
            if (state == ModOperationLocalState.Running && _manuallyPausedQueueOperations.Contains(current.QueueId)) { state = ModOperationLocalState.Paused; bytesPerSecond = 0; }
            // The total is floored at 1 and the downloaded count is clamped into [0, total], so
            // progress ratios never divide by zero or exceed 100 percent.
            var updated = current with { State = state, DownloadedBytes = Math.Clamp(downloadedBytes, 0, Math.Max(1, totalBytes)), TotalBytes = Math.Max(1, totalBytes), CurrentFile = currentFile, BytesPerSecond = bytesPerSecond, Error = error, UpdatedAt = DateTimeOffset.UtcNow };
            _modStates[ModKey(updated.AccessId, updated.ModId, updated.Version)] = updated;
            // Progress updates stay in memory unless persist is set, which avoids rewriting the
            // file on every progress callback.
            if (persist) SaveModStatesUnsafe();
        }
    }

    /// <summary>
    /// Records whether the mod should be enabled once installed; the change is saved at once.
    /// </summary>
    private void SetModDesiredAction(ProductDetails product, ModSummary mod, bool enableAfterInstall)
    {
        lock (_stateLock)
        {
            var current = GetOrCreateModState(product, mod);
            _modStates[ModKey(current.AccessId, current.ModId, current.Version)] = current with { EnableAfterInstall = enableAfterInstall, UpdatedAt = DateTimeOffset.UtcNow };
            SaveModStatesUnsafe();
        }
    }

    private void SaveModStatesUnsafe()
    {
        try { var temporaryPath = _modStateFile + Runtime.IT.Strings.TemporarySuffix(); File.WriteAllText(temporaryPath, JsonSerializer.Serialize(_modStates.Values.ToArray(), _json)); File.Move(temporaryPath, _modStateFile, true); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }

    private void PersistModStates() { lock (_stateLock) SaveModStatesUnsafe(); }

    private void LoadModStates()
    {
        if (!File.Exists(_modStateFile)) return;
        try
        {
            foreach (var item in JsonSerializer.Deserialize<ModRuntimeState[]>(File.ReadAllText(_modStateFile), _json) ?? [])
            {
                // No operation survives a restart, so Running, Failed and WaitingForFiles all come
                // back as Paused with zero speed; Failed mods therefore show as resumable rather
                // than failed.
                var state = item.State is ModOperationLocalState.Running or ModOperationLocalState.Failed or ModOperationLocalState.WaitingForFiles
                    ? item with { State = ModOperationLocalState.Paused, BytesPerSecond = 0 }
                    : item;
                _modStates[ModKey(state.AccessId, state.ModId, state.Version)] = state;
            }
        }
        catch { }
    }
    /// <summary>
    /// Produces "downloaded separator total", with each side shortened independently.
    /// </summary>
    private static string FormatQueueBytes(long downloaded, long total)
    {
        return FormatQueueByteValueShort(downloaded) + Runtime.IT.Strings.ProgressSeparator() + FormatQueueByteValueShort(total);
    }

    private static string FormatQueueByteValueShort(long value)
    {
        // Picks the largest unit the value reaches: 1536 is at least 1024 but below 1024², so it
        // prints 1.5 in SizeFormat followed by the kilobyte unit, while values under 1024 print as
        // whole bytes.
        if (value >= OneGib) return (value / (double)OneGib).ToString(Runtime.IT.Strings.SizeFormat()) + Runtime.IT.Strings.GigabyteUnit();
        if (value >= 1024L * 1024L) return (value / (1024D * 1024D)).ToString(Runtime.IT.Strings.SizeFormat()) + Runtime.IT.Strings.MegabyteUnit();
        if (value >= 1024L) return (value / 1024D).ToString(Runtime.IT.Strings.SizeFormat()) + Runtime.IT.Strings.KilobyteUnit();
        return $"{value}{Runtime.IT.Strings.ByteUnit()}";
    }
}
