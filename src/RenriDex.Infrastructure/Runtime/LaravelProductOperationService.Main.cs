/*
 * Keeps per-product, per-update and per-mod runtime state and answers questions about installed
 * products: where a product is installed, which version is installed, and its CPU-fix and affinity
 * settings. The constructor sets the state-file paths under the local application data folder and
 * loads every persisted table before any other member runs. Afterwards the tables change only
 * under _stateLock, and file I/O is done outside it wherever the code first copies the needed
 * values out. Update states are saved by writing a temporary file and moving it over the real one.
 * The runtime log rotates when it grows too large. Several private members only forward to their
 * counterparts under the names their callers use.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using RenriDex.Core.Configuration;
using RenriDex.Core.Contracts;
using RenriDex.Core.Models;
using RenriDex.Infrastructure.Api;
using RenriDex.Infrastructure.Auth;

namespace RenriDex.Infrastructure.Runtime;

/// <summary>
/// Downloads, installs, launches and updates the user's products. Its local state (per product, update and mod,
/// the storage-usage cache and a runtime log) lives in files under the user's local application data; every
/// in-memory table is guarded by <see cref="_stateLock"/>.
/// </summary>
public sealed partial class LaravelProductOperationService
{
    private const string InternalFolder = "_internal";
    private const string RenriDexFolder = "RenriDex";
    /// <summary>
    /// Name of the marker file in an install folder; GetInstalledManifestId reads the manifest id
    /// from it.
    /// </summary>
    private const string InstallMarkerFileName = ".mw-install.json";

    /// <summary>
    /// Shared serializer settings for the state files and markers: web defaults, snake_case
    /// lower-case property names, and case-insensitive reading.
    /// </summary>
    private readonly JsonSerializerOptions _json = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
    };

    private readonly object _stateLock = new();
    private readonly object _securityQueueGate = new();
    private readonly object _runtimeLogLock = new();
    /// <summary>
    /// Keyed by access id. The update and mod tables below use string keys, such as
    /// UpdateKey(accessId, updateId).
    /// </summary>
    private readonly Dictionary<long, ProductRuntimeState> _states = [];
    private readonly Dictionary<string, ProductUpdateRuntimeState> _updateStates = [];
    private readonly Dictionary<string, ModRuntimeState> _modStates = [];
    private readonly Dictionary<long, ProductStorageUsageCache> _storageUsageCache = [];
    private readonly Dictionary<long, CancellationTokenSource> _activeQueueOperations = [];
    private readonly Dictionary<long, Func<CancellationToken, Task>> _resumeQueueOperations = [];
    private readonly HashSet<long> _manuallyPausedQueueOperations = [];
    private readonly HashSet<long> _cancelledQueueOperations = [];
    private readonly HashSet<long> _launchingProducts = [];
    private readonly Dictionary<long, ProductLaunchSession> _launchSessions = [];
    private readonly Dictionary<long, SemaphoreSlim> _storageScanLocks = [];
    private readonly Dictionary<string, SemaphoreSlim> _modOperationLocks = [];
    private readonly Dictionary<long, SemaphoreSlim> _operationLocks = [];
    private readonly HashSet<string> _reconciledModDownloads = [];
    private readonly Dictionary<string, DateTime> _throttledLogTimes = [];
    private readonly CancellationTokenSource _disposeCancellation = new();
    /// <summary>
    /// These two semaphores start full and cap, across all products, how many files and how many
    /// connections download at once.
    /// </summary>
    private readonly SemaphoreSlim _downloadFileScheduler = new(MaximumConcurrentDownloadFiles, MaximumConcurrentDownloadFiles);
    private readonly SemaphoreSlim _downloadConnectionScheduler = new(MaximumConcurrentDownloadConnections, MaximumConcurrentDownloadConnections);
    private readonly SemaphoreSlim _gameDataMutationGate = new(1, 1);

    public LaravelProductOperationService(LauncherApiOptions options, IAuthenticationService authentication, LaravelCatalogLibraryService catalog)
    {
        _authentication = authentication;
        _catalog = catalog;
        // HttpClient's own timeout is turned off so long transfers are not cut short; the
        // cancellation tokens passed to each call are the only way to stop a request.
        _api = new HttpClient { BaseAddress = options.BaseAddress, Timeout = Timeout.InfiniteTimeSpan };
        _api.DefaultRequestHeaders.Add("X-Launcher-Version", options.AppVersion);

        // The path is LocalApplicationData/<Manufacturer>/products. CreateDirectory does nothing
        // if the folder already exists.
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppIdentity.Manufacturer, "products");
        Directory.CreateDirectory(folder);
        _stateFile = Path.Combine(folder, "product-states.json");
        _updateStateFile = Path.Combine(folder, "update-states.json");
        _modStateFile = Path.Combine(folder, "mod-states.json");
        _storageCacheFile = Path.Combine(folder, "storage-usage.json");
        _runtimeLogFile = Path.Combine(folder, "runtime.log");
        // The loads run after every file path above is set, because each reads its own file.
        LoadStates();
        LoadUpdateStates();
        LoadModStates();
        LoadStorageUsageCache();
    }

    /// <summary>Parallel connections per download; the start-up bootstrap sets it from the server (1-8).</summary>
    public static int DownloadMaxConnections
    {
        get => Volatile.Read(ref _downloadMaxConnections);
        // Stored through Volatile so threads can read it without a lock. The value is clamped on
        // write, so 0 becomes 1 and 12 becomes 8.
        set => Volatile.Write(ref _downloadMaxConnections, Math.Clamp(value, 1, 8));
    }

    public Task DownloadAsync(ProductDetails product, IProgress<ProductOperationProgress> progress, CancellationToken cancellationToken = default)
        => DownloadProductAsync(product, progress, cancellationToken);

    public string GetInstallDirectory(ProductDetails product)
    {
        var accessId = RequireManifest(product).AccessId;
        lock (_stateLock)
        {
            // Throws when the product has no state or a blank install directory, so every caller
            // needs an install location chosen first.
            return _states.TryGetValue(accessId, out var state) && !string.IsNullOrWhiteSpace(state.InstallDirectory)
                ? state.InstallDirectory
                : throw new InvalidOperationException(Runtime.IT.Strings.ChooseInstallLocationFirst());
        }
    }

    public string? GetInstalledVersion(ProductSummary product)
    {
        string? installDirectory;
        lock (_stateLock)
        {
            // Searches the values by AccessId and copies the directory out of the lock, so the
            // file reads below run without holding _stateLock.
            installDirectory = _states.Values.FirstOrDefault(state => state.AccessId == product.AccessId)?.InstallDirectory;
        }

        if (!HasInstalledPayload(installDirectory ?? ""))
        {
            return null;
        }

        try
        {
            var updates = Path.Combine(installDirectory!, ".renridex-updates.json");
            var installed = File.Exists(updates) ? JsonSerializer.Deserialize<InstalledUpdateMarker[]>(File.ReadAllText(updates), _json) : null;
            // The marker with the latest InstalledAt supplies the version: markers 1.1 (older) and
            // 1.2 (newer) give "1.2". A missing file or an empty array falls back to the catalog
            // version.
            return installed?.OrderBy(marker => marker.InstalledAt).LastOrDefault()?.Version ?? product.Version;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            // An unreadable or malformed marker file also reports the catalog version rather than
            // failing.
            return product.Version;
        }
    }

    public bool? GetCpuFixOverride(ProductDetails product)
    {
        var manifest = RequireManifest(product);
        lock (_stateLock)
        {
            // A saved choice counts only while the manifest's current default mode matches the one
            // recorded with it. If the default changes, for example from "off" to "auto", the
            // method returns null until the user chooses again.
            return _states.TryGetValue(manifest.AccessId, out var state)
                   && string.Equals(state.CpuFixOverrideDefaultMode, manifest.Launch.CpuCompatibility.DefaultMode, StringComparison.OrdinalIgnoreCase)
                ? state.CpuFixEnabledOverride
                : null;
        }
    }

    public void SetCpuFixOverride(ProductDetails product, bool enabled)
    {
        var mode = RequireManifest(product).Launch.CpuCompatibility.DefaultMode;
        lock (_stateLock)
        {
            // Records the default mode in force when the choice is made, so GetCpuFixOverride can
            // tell later whether that default has changed. It is called while holding _stateLock,
            // like the other *Unsafe savers.
            SaveStateUnsafe(GetOrCreateState(product) with { CpuFixEnabledOverride = enabled, CpuFixOverrideDefaultMode = mode });
        }
    }

    public IReadOnlyList<CpuCoreInfo> GetCpuCores() => CpuCompatibilityService.GetCores();

    public IReadOnlyList<int> GetManualCpuAffinity(ProductDetails product)
    {
        var accessId = RequireManifest(product).AccessId;
        lock (_stateLock)
        {
            // A product with no state, or no stored affinity, reads as an empty list.
            return _states.TryGetValue(accessId, out var state) ? state.ManualCpuAffinity ?? [] : [];
        }
    }

    public void SetManualCpuAffinity(ProductDetails product, IReadOnlyList<int>? logicalIndices)
    {
        var known = GetCpuCores().Select(core => core.LogicalIndex).ToHashSet();
        // Drops indices this machine does not have, removes duplicates and sorts the rest. On an
        // 8-core machine, [3, 1, 3, 99] becomes [1, 3].
        var chosen = logicalIndices?.Where(known.Contains).Distinct().Order().ToArray();
        lock (_stateLock)
        {
            // An empty result is stored as null, so passing null, [] or only unknown indices
            // clears the manual affinity.
            SaveStateUnsafe(GetOrCreateState(product) with { ManualCpuAffinity = chosen is { Length: > 0 } ? chosen : null });
        }
    }

    public void MarkDownloadPaused(ProductDetails product, string? error = null)
    {
        // The state is built outside the lock; TryAdd keeps an entry that already exists instead
        // of replacing it.
        var state = GetOrCreateState(product);
        lock (_stateLock)
        {
            _states.TryAdd(state.AccessId, state);
        }

        MarkQueueItemPaused(state.AccessId, error);
    }

    // The same members under the names their callers use.
    private static Task<FileStream> OpenDownloadFileAsync(string path, FileMode mode, FileAccess access, FileShare share, int bufferSize, FileOptions options, CancellationToken token)
        => OpenLockedFileStreamAsync(path, mode, access, share, bufferSize, options, token);

    /// <summary>
    /// Forwards with the parameters reordered: destination and chunkIndex sit in different
    /// positions in the target method.
    /// </summary>
    private static Task FlushChunkCheckpointAsync(string destination, FileStream stream, int chunkIndex, MultiChunkRuntime runtime, SemaphoreSlim gate, Action persist, CancellationToken token)
        => SyncMultiChunkCheckpointAsync(stream, runtime, chunkIndex, destination, gate, persist, token);

    private static Task FlushDownloadCheckpointAsync(FileStream stream, Action persist, CancellationToken token)
        => SyncSequentialCheckpointAsync(stream, persist, token);

    private static Task<string> ComputeSha256HexAsync(FileStream stream, CancellationToken token) => HashOpenFileAsync(stream, token);

    private Task<ProductActivityLease> AcquireProductMutationAsync(ProductDetails product, string operation, CancellationToken token)
        => AcquireProductActivityAsync(product, token, operation);

    /// <summary>
    /// The slug is the catalog id in invariant culture, the same form ProductSummarySlug writes. A
    /// non-numeric slug makes long.Parse throw FormatException.
    /// </summary>
    private Task<ProductDetails> GetProductAsync(string slug, CancellationToken token)
        => _catalog.GetProductAsync(long.Parse(slug, CultureInfo.InvariantCulture), token);

    /// <summary>The manifest id written into the product's install folder when it was installed.</summary>
    private string? GetInstalledManifestId(string slug)
    {
        string? installDirectory;
        lock (_stateLock)
        {
            // Matches the state whose ProductId, formatted the same way, equals the slug.
            installDirectory = _states.Values.FirstOrDefault(state => state.ProductId.ToString(CultureInfo.InvariantCulture) == slug)?.InstallDirectory;
        }

        try
        {
            var marker = Path.Combine(installDirectory ?? "", InstallMarkerFileName);
            // Returns null when the marker is missing, or when it cannot be read or parsed.
            return File.Exists(marker) ? JsonSerializer.Deserialize<InstallMarker>(File.ReadAllText(marker), _json)?.ManifestId : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    private void EnsureOnlineForContentChange(string? message = null)
    {
        // Only an offline session blocks the change. When there is no session at all, the
        // null-coalescing makes the check pass.
        if (_authentication.CurrentSession?.IsOffline ?? false)
        {
            throw new InvalidOperationException(message ?? AppStrings.OperationNeedsInternet);
        }
    }

    /// <summary>One download at a time per queue id (a product's access id, or an update's or mod's queue id).</summary>
    private SemaphoreSlim GetDownloadOperationLock(long queueId)
    {
        lock (_stateLock)
        {
            // Created lazily inside _stateLock, so concurrent callers for the same id always get
            // the same semaphore.
            if (!_operationLocks.TryGetValue(queueId, out var semaphore))
            {
                _operationLocks[queueId] = semaphore = new SemaphoreSlim(1, 1);
            }

            return semaphore;
        }
    }

    /// <summary>
    /// A file that does not exist counts as zero bytes.
    /// </summary>
    private static long GetDownloadFileLength(string path) => File.Exists(path) ? new FileInfo(path).Length : 0;

    /// <summary>
    /// With a size of 0 and no hash, any saved chunk state whose format version matches is
    /// accepted.
    /// </summary>
    private static ChunkDownloadState? TryReadChunkState(string path) => TryReadChunkState(path, 0, null);

    /// <summary>The chunk progress saved beside a multi-connection download; a size of 0 or no hash accepts any file.</summary>
    private static ChunkDownloadState? TryReadChunkState(string path, long expectedSize, string? sha256)
    {
        try
        {
            var statePath = path + ChunkStateSuffix;
            var state = File.Exists(statePath) ? JsonSerializer.Deserialize<ChunkDownloadState>(File.ReadAllText(statePath), ChunkStateJson) : null;
            // The saved format version must match, and the size and hash must match when they are
            // given; otherwise the state is ignored, so a download never resumes from chunks that
            // belong to another file.
            return state is not null
                   && state.Version == ChunkStateVersion
                   && (expectedSize <= 0 || state.ExpectedSize == expectedSize)
                   && (sha256 is null || string.Equals(state.Sha256, sha256, StringComparison.OrdinalIgnoreCase))
                ? state
                : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    /// <summary>The bytes of a package file already on disk that a download can continue from.</summary>
    private static long GetResumableDownloadedBytes(string path, long expectedSize, string? sha256)
    {
        var chunks = TryReadChunkState(path, expectedSize, sha256);
        // When chunk state exists, progress is the sum of the chunks' DownloadedBytes instead of
        // the file's length.
        var bytes = chunks is null ? GetDownloadFileLength(path) : chunks.Chunks.Sum(chunk => chunk.DownloadedBytes);
        // Clamping caps progress at the expected size: an expected size of 100 with 150 bytes on
        // disk gives 100. A negative expectedSize makes Math.Clamp throw ArgumentException.
        return Math.Clamp(bytes, 0, expectedSize);
    }

    /// <summary>The storage of an install folder, plus a download folder the user chose outside it.</summary>
    private static ProductStorageUsage ComputeStorageUsage(string root, string? externalDownloadRoot)
    {
        var usage = CalculateStorageUsage(root, CancellationToken.None);
        // The external folder is added only if it is named, lies outside root and exists, so bytes
        // already counted under root are not counted twice.
        return string.IsNullOrWhiteSpace(externalDownloadRoot) || IsSameOrInside(externalDownloadRoot, root) || !Directory.Exists(externalDownloadRoot)
            ? usage
            : usage with { DownloadCacheBytes = usage.DownloadCacheBytes + CalculateDownloadDirectorySize(externalDownloadRoot, CancellationToken.None) };
    }

    private ProductUpdateRuntimeState GetOrCreateUpdateState(ProductDetails product, ProductUpdate update)
    {
        var manifest = RequireManifest(product);
        lock (_stateLock)
        {
            // A missing entry yields a fresh NotDownloaded state that is not stored; it is kept
            // only once SaveUpdateState or UpdateUpdateState writes it.
            return _updateStates.TryGetValue(UpdateKey(manifest.AccessId, update.Id), out var current)
                ? current
                : new(manifest.AccessId, update.Id, product.Summary.Title, update.Version, ProductUpdateLocalState.NotDownloaded, 0, update.TotalSizeBytes, "", 0, "", DateTimeOffset.UtcNow);
        }
    }

    private void SaveUpdateState(ProductUpdateRuntimeState state)
    {
        lock (_stateLock)
        {
            _updateStates[UpdateKey(state.AccessId, state.UpdateId)] = state;
            // Saving under the same lock keeps the file in step with the table it was written
            // from.
            SaveUpdateStatesUnsafe();
        }
    }

    private void PersistUpdateStates()
    {
        lock (_stateLock)
        {
            SaveUpdateStatesUnsafe();
        }
    }

    private void SaveUpdateStatesUnsafe()
    {
        try
        {
            var temporaryPath = _updateStateFile + Runtime.IT.Strings.TemporarySuffix();
            // Writing to a temporary file and then moving it means the state file is replaced
            // whole, never half-written. I/O errors are swallowed, so the in-memory table remains
            // the record until the next save succeeds.
            File.WriteAllText(temporaryPath, JsonSerializer.Serialize(_updateStates.Values.ToArray(), _json));
            File.Move(temporaryPath, _updateStateFile, true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }

    private void UpdateUpdateState(ProductDetails product, ProductUpdate update, ProductUpdateLocalState state, long downloadedBytes, string currentFile)
    {
        var current = GetOrCreateUpdateState(product, update);
        lock (_stateLock)
        {
            // Changes memory only and leaves BytesPerSecond unchanged; nothing reaches disk until
            // PersistUpdateStates or SaveUpdateState runs.
            _updateStates[UpdateKey(current.AccessId, current.UpdateId)] = current with { State = state, DownloadedBytes = downloadedBytes, CurrentFile = currentFile, UpdatedAt = DateTimeOffset.UtcNow };
        }
    }

    private void LogRuntime(string message)
    {
        try
        {
            lock (_runtimeLogLock)
            {
                // When the log exceeds MaximumRuntimeLogBytes it is renamed to ".old", replacing
                // any earlier one, so at most one older log is kept.
                if (File.Exists(_runtimeLogFile) && new FileInfo(_runtimeLogFile).Length > MaximumRuntimeLogBytes)
                {
                    File.Move(_runtimeLogFile, _runtimeLogFile + ".old", overwrite: true);
                }

                // Each line is prefixed with local time to the millisecond.
                File.AppendAllText(_runtimeLogFile, $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}");
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // If the log file cannot be written, the message goes to debug output instead, so
            // logging never throws for I/O or access errors.
            Debug.WriteLine(message);
        }
    }

    private void LoadUpdateStates()
    {
        // With no file, the update table starts empty.
        if (!File.Exists(_updateStateFile)) return;
        try
        {
            foreach (var item in JsonSerializer.Deserialize<ProductUpdateRuntimeState[]>(File.ReadAllText(_updateStateFile), _json) ?? [])
            {
                // States that were in progress when the previous run ended come back as Paused
                // with a speed of 0, since no download is running at start-up. For example,
                // Downloading becomes Paused, while Installed stays as it is.
                _updateStates[UpdateKey(item.AccessId, item.UpdateId)] = item.State is ProductUpdateLocalState.Downloading or ProductUpdateLocalState.Queued or ProductUpdateLocalState.Preparing
                    ? item with { State = ProductUpdateLocalState.Paused, BytesPerSecond = 0 }
                    : item;
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException) { }
    }
}

/// <summary>A product's key in the runtime's ledgers and launch handshakes: its catalog id.</summary>
internal static class ProductSummarySlug
{
    /// <summary>
    /// A C# extension block that gives ProductSummary a Slug property.
    /// </summary>
    extension(ProductSummary product)
    {
        // Formatted in invariant culture so GetProductAsync can parse it back with long.Parse.
        public string Slug => product.Id.ToString(CultureInfo.InvariantCulture);
    }
}
