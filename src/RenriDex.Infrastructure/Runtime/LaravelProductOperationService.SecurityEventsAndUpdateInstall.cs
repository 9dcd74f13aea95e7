/*
 * Handles four jobs for the product operation service: shutdown, a local queue of security events,
 * a background scan for unencrypted protected files, and the state and installation of product
 * updates. Security events are merged into a DPAPI-encrypted file guarded by _securityQueueGate,
 * then posted in batches, and the file is reconciled against what the server took. Update state
 * lives in _updateStates under _stateLock and is checked against the archives on disk and against
 * the .renridex-updates.json marker in the install folder, which records applied updates.
 * Installing an update holds the game-data mutation gate, extracts into a work folder, places
 * files through an UpdateTransaction that is rolled back on failure, and then writes the marker.
 */
using System.Buffers;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using RenriDex.Core;
using RenriDex.Core.Contracts;
using RenriDex.Core.Models;
using RenriDex.Infrastructure.Runtime.LaravelOperations;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace RenriDex.Infrastructure.Runtime;

public sealed partial class LaravelProductOperationService : IProductOperationService, IProductUpdateService, IDownloadService, IDisposable
{
    /// <summary>
    /// While installing, shows the current file or a plain installing text; otherwise shows "file |
    /// downloaded/total" or just the byte counts when no file is set.
    /// </summary>
    private static string FormatProductQueueDetail(ProductRuntimeState x) => x.State == ProductLocalState.Installing
        ? string.IsNullOrWhiteSpace(x.CurrentFile) ? "در حال نصب" : $"در حال نصب: {x.CurrentFile}"
        : string.IsNullOrWhiteSpace(x.CurrentFile) ? FormatQueueBytes(x.DownloadedBytes, x.TotalBytes) : $"{x.CurrentFile} | {FormatQueueBytes(x.DownloadedBytes, x.TotalBytes)}";

    /// <summary>
    /// Mirrors the product formatter, but the installing branch is keyed on the Extracting state,
    /// which is the state update installation reports.
    /// </summary>
    private static string FormatUpdateQueueDetail(ProductUpdateRuntimeState x) => x.State == ProductUpdateLocalState.Extracting
        ? string.IsNullOrWhiteSpace(x.CurrentFile) ? "در حال نصب آپدیت" : $"در حال نصب آپدیت: {x.CurrentFile}"
        : string.IsNullOrWhiteSpace(x.CurrentFile) ? FormatQueueBytes(x.DownloadedBytes, x.TotalBytes) : $"{x.CurrentFile} | {FormatQueueBytes(x.DownloadedBytes, x.TotalBytes)}";

    /// <summary>
    /// Picks the largest unit the value reaches. For example, 1,536 becomes "1.5" kilobytes, 500
    /// stays in bytes, and 3,221,225,472 becomes "3" gigabytes, since at or above OneGib the value
    /// is divided by 1,073,741,824.
    /// </summary>
    private static string FormatQueueByteValue(long value) =>
        value >= OneGib ? $"{value / 1_073_741_824D:0.##} گیگابایت" :
        value >= 1024L * 1024L ? $"{value / 1_048_576D:0.#} مگابایت" :
        value >= 1024 ? $"{value / 1024D:0.#} کیلوبایت" : $"{value} بایت";

    /// <summary>
    /// Snapshots sessions and queue tokens under the lock and persists downloads as Paused, so the
    /// next start offers resume. Cancellation and process shutdown then run outside the lock.
    /// </summary>
    public void Dispose()
    {
        ProductLaunchSession[] sessions;
        CancellationTokenSource[] activeOperations;
        lock (_stateLock)
        {
            sessions = _launchSessions.Values.ToArray();
            _launchSessions.Clear();
            _launchingProducts.Clear();
            // Distinct is needed because several queue ids can map to one shared
            // CancellationTokenSource, and each token should be cancelled once.
            activeOperations = _activeQueueOperations.Values.Distinct().ToArray();

            // Keys are copied to an array because the dictionary is written inside the loop, and
            // enumerating it directly would throw.
            foreach (var id in _states.Keys.ToArray())
            {
                if (_states[id].State == ProductLocalState.Downloading)
                {
                    _states[id] = _states[id] with { State = ProductLocalState.Paused, BytesPerSecond = 0, UpdatedAt = DateTimeOffset.UtcNow };
                }
            }
            foreach (var key in _updateStates.Keys.ToArray())
            {
                if (_updateStates[key].State == ProductUpdateLocalState.Downloading)
                {
                    _updateStates[key] = _updateStates[key] with { State = ProductUpdateLocalState.Paused, BytesPerSecond = 0, UpdatedAt = DateTimeOffset.UtcNow };
                }
            }
            foreach (var key in _modStates.Keys.ToArray())
            {
                if (_modStates[key].State == ModOperationLocalState.Downloading)
                {
                    _modStates[key] = _modStates[key] with { State = ModOperationLocalState.Paused, BytesPerSecond = 0, UpdatedAt = DateTimeOffset.UtcNow };
                }
            }

            // Each save is best-effort, so a failure writing one state file does not stop the
            // others or the rest of shutdown.
            try { SaveStatesUnsafe(); } catch { }
            try { SaveUpdateStatesUnsafe(); } catch { }
            try { SaveModStatesUnsafe(); } catch { }
        }
        // The shared dispose token is cancelled before the per-operation tokens, so work watching
        // either one stops.
        _disposeCancellation.Cancel();
        foreach (var operation in activeOperations)
        {
            // A token may already have been disposed by its finished operation, and that case is
            // ignored.
            try { operation.Cancel(); }
            catch (ObjectDisposedException) { }
        }
        foreach (var session in sessions)
        {
            if (session.Sider is not null)
            {
                StopProcess(session.Sider);
                if (!string.IsNullOrWhiteSpace(session.SiderExecutablePath))
                {
                    // Also stops other running processes started from the same executable, passing
                    // the tracked process id alongside the path.
                    StopMatchingSiderProcesses(session.SiderExecutablePath, session.Sider.Id);
                }
            }
            session.Game.Dispose();
            session.Sider?.Dispose();
            session.ContentKeyPipe?.Dispose();
        }
        _api.Dispose();
    }

    private string SecurityQueueFile => Path.Combine(Path.GetDirectoryName(_stateFile)!, "security-events.queue.bin");

    /// <summary>
    /// Merges an event into the persisted queue by exact type, subject and hash, with null treated
    /// as empty. A repeat raises Count, capped at 10,000. A new kind is dropped once
    /// MaxQueuedSecurityEvents entries exist. Failures are logged, not thrown, so callers never
    /// fail because of reporting.
    /// </summary>
    private void RecordSecurityEvent(string type, string? subject = null, string? sha256 = null)
    {
        try
        {
            lock (_securityQueueGate)
            {
                var queue = LoadSecurityQueue();
                var existing = queue.FindIndex(x =>
                    string.Equals(x.Type, type, StringComparison.Ordinal) &&
                    string.Equals(x.Subject ?? "", subject ?? "", StringComparison.Ordinal) &&
                    string.Equals(x.Sha256 ?? "", sha256 ?? "", StringComparison.Ordinal));
                if (existing >= 0)
                {
                    queue[existing] = queue[existing] with { Count = Math.Min(queue[existing].Count + 1, 10_000) };
                }
                else if (queue.Count < MaxQueuedSecurityEvents)
                {
                    queue.Add(new(type, subject, sha256, 1));
                }
                SaveSecurityQueue(queue);
            }
        }
        catch (Exception ex)
        {
            LogRuntime("ثبت رویداد امنیتی در صف لوکال همچنان با خطا مواجه شد: " + ex.Message);
        }
    }

    /// <summary>
    /// The Interlocked exchange lets only one flush run at a time. A call made while a flush is
    /// running returns at once, and the flag is cleared in finally, even when the flush throws.
    /// </summary>
    private void FlushSecurityEventsInBackground()
    {
        if (Interlocked.Exchange(ref _securityFlushRunning, 1) == 1)
        {
            return;
        }
        _ = Task.Run(async () =>
        {
            try { await FlushSecurityEventsAsync(); }
            finally { Volatile.Write(ref _securityFlushRunning, 0); }
        });
    }

    /// <summary>
    /// Reads a snapshot under the gate, posts without holding it, then reloads and subtracts what
    /// was handled. Events recorded during the posts are therefore kept. If the post throws,
    /// nothing is subtracted and the queue stays as it was.
    /// </summary>
    private async Task FlushSecurityEventsAsync()
    {
        List<QueuedSecurityEvent> pending;
        lock (_securityQueueGate)
        {
            pending = LoadSecurityQueue()
                .Where(x => !string.IsNullOrWhiteSpace(x.Type) && x.Count > 0)
                .Take(MaxQueuedSecurityEvents)
                .ToList();
        }
        if (pending.Count == 0)
        {
            return;
        }

        var accepted = new List<QueuedSecurityEvent>(pending.Count);
        foreach (var evt in pending)
        {
            // Sends counts in chunks of at most 500. For example, Count 1,200 is posted as 500,
            // 500 and 200.
            for (var remaining = evt.Count; remaining > 0; remaining -= 500)
            {
                var batch = Math.Min(remaining, 500);
                using var response = await _api.PostAsJsonAsync("api/v1/security/events/metric", new
                {
                    type = evt.Type,
                    subject = evt.Subject,
                    sha256 = evt.Sha256,
                    count = batch
                });
                if (!response.IsSuccessStatusCode)
                {
                    // Secure rejections or authentication failures are not transient.
                    // Discard them so a long outage cannot loop forever on the same row.
                    if ((int)response.StatusCode != 429 && (int)response.StatusCode < 500)
                    {
                        // Adds the whole unsent remainder on a non-retryable status. With 1,200
                        // queued and the second chunk rejected with 403, 500 + 700 are subtracted
                        // and the row is removed. A 429 or 5xx adds nothing here, so only the 500
                        // already sent are subtracted, leaving 700.
                        accepted.Add(evt with { Count = remaining });
                    }
                    // Stops this event after the first failure. The other events are still tried.
                    break;
                }
                accepted.Add(evt with { Count = batch });
            }
        }
        if (accepted.Count == 0)
        {
            return;
        }
        lock (_securityQueueGate)
        {
            var current = LoadSecurityQueue();
            foreach (var item in accepted)
            {
                // Matches by the same type/subject/hash key as RecordSecurityEvent. A row that
                // disappeared meanwhile is skipped.
                var index = current.FindIndex(x => string.Equals(x.Type, item.Type, StringComparison.Ordinal) &&
                    string.Equals(x.Subject ?? "", item.Subject ?? "", StringComparison.Ordinal) &&
                    string.Equals(x.Sha256 ?? "", item.Sha256 ?? "", StringComparison.Ordinal));
                if (index < 0)
                {
                    continue;
                }
                // Subtracts only what was sent. A row that grew from 1,200 to 1,250 during the
                // flush keeps 50 after 1,200 are taken off.
                var reduced = Math.Max(0, current[index].Count - item.Count);
                if (reduced == 0)
                {
                    current.RemoveAt(index);
                }
                else
                {
                    current[index] = current[index] with { Count = reduced };
                }
            }
            SaveSecurityQueue(current);
        }
    }

    /// <summary>
    /// Returns at once when the policy marks no folders or paths. Otherwise it walks the install
    /// tree on a pool thread and reports protected files that lack the expected encryption header.
    /// </summary>
    private void ScanForPlaintextProtectedContentInBackground(string root, string? siderExecutablePath, string? contentKeyId, ContentProtectionPolicy policy)
    {
        if (policy is null || (policy.FolderMarkers.Count == 0 && policy.ExactPaths.Count == 0))
        {
            return;
        }
        _ = Task.Run(() =>
        {
            var accepted = new List<(string Path, string Hash)>();
            // The initial delay and the 10 ms pause per file spread the scan over time. At most
            // 50,000 files are looked at.
            Thread.Sleep(250);
            var items = new DirectoryInfo(root).EnumerateFiles("*", SearchOption.AllDirectories).Take(50_000);
            foreach (var item in items)
            {
                Thread.Sleep(10);
                var relative = Path.GetRelativePath(root, item.FullName);
                // Files outside the policy are skipped. When no sider executable path is given,
                // every file is skipped, so nothing is reported.
                if (!policy.IsProtectedPath(relative) || string.IsNullOrWhiteSpace(siderExecutablePath))
                {
                    continue;
                }
                var signature = new byte[16];
                using (var stream = item.OpenRead())
                {
                    var count = stream.Read(signature);
                    // A file is treated as protected only when all 16 header bytes are read and
                    // carry the encrypted signature. If a content key id is expected, the header's
                    // key id must also match it. A shorter read counts as plaintext.
                    if (count == 16 && SiderEncryption.IsEncryptedFile(signature) &&
                        (string.IsNullOrWhiteSpace(contentKeyId) || string.Equals(SiderEncryption.ReadKeyId(signature), contentKeyId, StringComparison.Ordinal)))
                    {
                        continue;
                    }
                }
                // Empty files and files over 512 MiB are not hashed.
                if (item.Length is <= 0 or > 512L * 1024 * 1024)
                {
                    continue;
                }
                string hash;
                using (var stream = item.OpenRead())
                {
                    hash = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
                }
                accepted.Add((relative, hash));
                // Stops after 50 findings, which bounds both the scan time and the length of the
                // joined hash string.
                if (accepted.Count >= 50)
                {
                    break;
                }
            }
            if (accepted.Count > 0)
            {
                // All findings go into one event, with the lowercase hex hashes joined by commas
                // in the sha256 field.
                RecordSecurityEvent("plaintext-content-detected", "الگوی محافظت‌شده پوشه", string.Join(",", accepted.Select(x => x.Hash)));
                FlushSecurityEventsInBackground();
            }
        });
    }

    /// <summary>
    /// Decrypts with DPAPI for the current user and the fixed entropy. A missing, unreadable,
    /// undecryptable or malformed file yields an empty list, so the next save replaces it.
    /// </summary>
    private List<QueuedSecurityEvent> LoadSecurityQueue()
    {
        try
        {
            if (!File.Exists(SecurityQueueFile))
            {
                return [];
            }
            var encrypted = File.ReadAllBytes(SecurityQueueFile);
            var json = ProtectedData.Unprotect(encrypted, SecurityQueueEntropy, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<List<QueuedSecurityEvent>>(json, _json) ?? [];
        }
        catch (Exception ex) when (ex is IOException or CryptographicException or JsonException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    /// <summary>
    /// Writes to a .tmp file and then moves it over the queue file, so a reader never sees a
    /// half-written queue.
    /// </summary>
    private void SaveSecurityQueue(List<QueuedSecurityEvent> queue)
    {
        var plain = JsonSerializer.SerializeToUtf8Bytes(queue, _json);
        var encrypted = ProtectedData.Protect(plain, SecurityQueueEntropy, DataProtectionScope.CurrentUser);
        var tempFile = SecurityQueueFile + ".tmp";
        File.WriteAllBytes(tempFile, encrypted);
        File.Move(tempFile, SecurityQueueFile, overwrite: true);
    }

    /// <summary>
    /// Reconciles stored update state with the disk and with the active queue, and persists any
    /// correction. The marker is checked first, so the branches below only run when the update is
    /// not confirmed as installed.
    /// </summary>
    public ProductUpdateLocalState GetUpdateState(ProductDetails product, ProductUpdate update)
    {
        if (IsUpdateInstalled(product, update))
        {
            return ProductUpdateLocalState.Installed;
        }
        var manifest = RequireManifest(product);
        var runtime = GetOrCreateUpdateState(product, update);
        bool hasActiveTask;
        lock (_stateLock)
        {
            // hasActiveTask is read under the lock and used by every branch below. It decides
            // whether Downloading is still true or should become Paused.
            hasActiveTask = _activeQueueOperations.ContainsKey(CreateUpdateQueueId(manifest.AccessId, update.Id));
        }

        // A restart or relaunched app should show what is actually on disk. A
        // running operation remains authoritative until its cancellation finishes.
        if (runtime.State == ProductUpdateLocalState.Installed)
        {
            // State says Installed but the marker does not confirm it. Complete archives mean the
            // update can be installed again (Extracted); otherwise it starts from NotDownloaded.
            var hasCompleteArchives = HasInstallLocation(product) &&
                CalculateExistingDownloadBytes(UpdateDownloadDirectory(product, update.Id), update.Files) >= update.TotalSizeBytes;
            var repairedState = runtime with
            {
                State = hasCompleteArchives ? ProductUpdateLocalState.Extracted : ProductUpdateLocalState.NotDownloaded,
                DownloadedBytes = hasCompleteArchives ? update.TotalSizeBytes : 0,
                TotalBytes = update.TotalSizeBytes,
                UpdatedAt = DateTimeOffset.UtcNow
            };
            SaveUpdateState(repairedState);
            return repairedState.State;
        }

        // Extracted or Installing with no running task needs every archive byte on disk. Partial
        // archives become Paused so the download can continue, and no bytes become NotDownloaded.
        if ((runtime.State is ProductUpdateLocalState.Extracted or ProductUpdateLocalState.Installing)
            && !hasActiveTask
            && HasInstallLocation(product))
        {
            var existingBytes = CalculateExistingDownloadBytes(UpdateDownloadDirectory(product, update.Id), update.Files);
            if (existingBytes < update.TotalSizeBytes)
            {
                var repaired = runtime with
                {
                    State = existingBytes > 0 ? ProductUpdateLocalState.Paused : ProductUpdateLocalState.NotDownloaded,
                    DownloadedBytes = existingBytes,
                    TotalBytes = update.TotalSizeBytes,
                    BytesPerSecond = 0,
                    UpdatedAt = DateTimeOffset.UtcNow
                };
                LogRuntime($"آپدیت {update.Id} با وجود وضعیت قبلی، فایل‌های ناقص دارد و برای تکمیل آماده است: {existingBytes}");
                SaveUpdateState(repaired);
                return repaired.State;
            }
        }

        if (runtime.State is not (ProductUpdateLocalState.Downloading or ProductUpdateLocalState.Paused))
        {
            return runtime.State;
        }

        // Without an install location the disk cannot be measured, so the stored byte count is
        // kept.
        var diskBytes = HasInstallLocation(product)
            ? CalculateExistingDownloadBytes(UpdateDownloadDirectory(product, update.Id), update.Files)
            : runtime.DownloadedBytes;
        var state = hasActiveTask ? ProductUpdateLocalState.Downloading : ProductUpdateLocalState.Paused;
        // Saves only when something changed. When no task runs, a leftover speed is reset to 0.
        if (state != runtime.State || diskBytes != runtime.DownloadedBytes || (!hasActiveTask && runtime.BytesPerSecond != 0))
        {
            SaveUpdateState(runtime with
            {
                State = state,
                DownloadedBytes = diskBytes,
                BytesPerSecond = hasActiveTask ? runtime.BytesPerSecond : 0,
                UpdatedAt = DateTimeOffset.UtcNow
            });
        }
        return state;
    }

    /// <summary>
    /// Removes only this update's id from the marker and keeps its archives. The state is reset to
    /// NotDownloaded with a waiting note. If the marker holds no parsable entries, an empty array
    /// is written.
    /// </summary>
    public void ForgetInstalledUpdate(ProductDetails product, ProductUpdate update)
    {
        if (!HasInstallLocation(product))
        {
            return;
        }
        var markerPath = Path.Combine(GetInstallDirectory(product), ".renridex-updates.json");
        try
        {
            if (File.Exists(markerPath))
            {
                var remaining = JsonSerializer.Deserialize<InstalledUpdateMarker[]>(File.ReadAllText(markerPath), _json)?
                    .Where(x => x.Id != update.Id).ToArray() ?? [];
                File.WriteAllText(markerPath, JsonSerializer.Serialize(remaining, _json));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            LogRuntime($"پاک‌سازی نشانگر محلی آپدیت {update.Id} با خطا مواجه شد: {ex.Message}");
        }

        // Keep the archive directory intact. Only its marker makes the current
        // launcher treat an already observed version as unapplied again.
        var runtime = GetOrCreateUpdateState(product, update);
        SaveUpdateState(runtime with
        {
            State = ProductUpdateLocalState.NotDownloaded,
            DownloadedBytes = 0,
            CurrentFile = "در انتظار تأیید نصب/به‌روزرسانی ریموت",
            Error = null,
            UpdatedAt = DateTimeOffset.UtcNow
        });
        LogRuntime($"آپدیت {update.Id} به دلیل وضعیت نامعتبر نصب از آخرین مشاهده محلی خارج شد. نسخه: {update.Version}");
    }

    /// <summary>
    /// True only when the marker has an entry with the same id and the same SHA-256, compared
    /// ignoring case. A marker for the same id with a different hash counts as not installed, and
    /// any read or parse error also returns false.
    /// </summary>
    public bool IsUpdateInstalled(ProductDetails product, ProductUpdate update)
    {
        if (!HasInstallLocation(product))
        {
            return false;
        }
        var markerPath = Path.Combine(GetInstallDirectory(product), ".renridex-updates.json");
        if (!File.Exists(markerPath))
        {
            return false;
        }
        try
        {
            var markers = JsonSerializer.Deserialize<InstalledUpdateMarker[]>(File.ReadAllText(markerPath), _json) ?? [];
            return markers.Any(x => x.Id == update.Id && string.Equals(x.Sha256, update.Sha256, StringComparison.OrdinalIgnoreCase));
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// When the operation id is in _cancelledQueueOperations, it is removed and nothing is saved.
    /// This consumes a cancellation once, so the Paused state does not overwrite what the cancel
    /// path recorded.
    /// </summary>
    public void MarkUpdatePaused(ProductDetails product, ProductUpdate update, string? error = null)
    {
        var runtime = GetOrCreateUpdateState(product, update);
        var manifest = RequireManifest(product);
        var operationId = CreateUpdateQueueId(manifest.AccessId, update.Id);
        lock (_stateLock)
        {
            if (_cancelledQueueOperations.Remove(operationId))
            {
                return;
            }
        }
        SaveUpdateState(runtime with { State = ProductUpdateLocalState.Paused, Error = error, UpdatedAt = DateTimeOffset.UtcNow });
    }
    /// <summary>
    /// After a fresh base install, drops every update state for this access id and deletes the
    /// marker, so no earlier update is considered applied.
    /// </summary>
    public void ResetUpdatesAfterBaseInstall(ProductDetails product)
    {
        var manifest = RequireManifest(product);
        lock (_stateLock)
        {
            foreach (var key in _updateStates.Values.Where(x => x.AccessId == manifest.AccessId).Select(x => UpdateKey(x.AccessId, x.UpdateId)).ToArray())
            {
                _updateStates.Remove(key);
            }
            SaveUpdateStatesUnsafe();
        }
        var marker = Path.Combine(GetInstallDirectory(product), ".renridex-updates.json");
        if (File.Exists(marker))
        {
            File.Delete(marker);
        }
    }

    public Task PauseUpdateAsync(ProductDetails product, ProductUpdate update)
    {
        var manifest = RequireManifest(product);
        return PauseAsync(CreateUpdateQueueId(manifest.AccessId, update.Id));
    }

    /// <summary>
    /// Changes only the in-memory record, not the state file, and does nothing if the key was never
    /// created. Callers here already hold _stateLock; taking it again works because Monitor locks
    /// are re-entrant.
    /// </summary>
    private void UpdateUpdateStateInMemory(long accessId, long updateId, ProductUpdateLocalState state, long downloadedBytes, long totalBytes, string? currentFile)
    {
        lock (_stateLock)
        {
            var key = UpdateKey(accessId, updateId);
            if (!_updateStates.TryGetValue(key, out var current))
            {
                return;
            }
            _updateStates[key] = current with
            {
                State = state,
                DownloadedBytes = downloadedBytes,
                TotalBytes = totalBytes,
                CurrentFile = currentFile,
                UpdatedAt = DateTimeOffset.UtcNow
            };
        }
    }

    /// <summary>
    /// Waits on the gate before entering try, so the gate is released only when it was actually
    /// acquired. Installs are serialized with any other game-data change that uses the same gate.
    /// </summary>
    public async Task InstallUpdateAsync(ProductDetails product, ProductUpdate update, bool deleteArchivesAfterInstall, IProgress<ProductOperationProgress> progress, CancellationToken cancellationToken = default)
    {
        await _gameDataMutationGate.WaitAsync(cancellationToken);
        try
        {
            await InstallUpdateCoreAsync(product, update, deleteArchivesAfterInstall, progress, cancellationToken);
        }
        finally
        {
            ReleaseGameDataMutation();
        }
    }

    /// <summary>
    /// Order matters: validate, check space, extract into a work folder, check space again for
    /// placement, place through the transaction, then write the marker. The marker is written only
    /// after placement succeeds, so a failed install is never recorded as applied.
    /// </summary>
    private async Task InstallUpdateCoreAsync(ProductDetails product, ProductUpdate update, bool deleteArchivesAfterInstall, IProgress<ProductOperationProgress> progress, CancellationToken cancellationToken = default)
    {
        var manifest = RequireManifest(product);
        if (!HasInstallLocation(product))
        {
            throw new InvalidDataException("مسیر نصب المنت را انتخاب کنید و بعداً از همین دکمه نصب استفاده کنید.");
        }
        ValidateUpdate(update);
        EnsureOperationFreeSpace(
            GetInstallDirectory(product),
            ProductSpaceCalculator.ForUpdate(update),
            "استخراج و نصب به‌روزرسانی",
            "حفظ آرشیو به‌روزرسانی");
        var runtime = GetOrCreateUpdateState(product, update);
        var expectedDownloadDirectory = UpdateDownloadDirectory(product, update.Id);
        // The work folder is created inside the install directory and deleted in finally, whether
        // the install succeeds or fails.
        var workDirectory = Path.Combine(GetInstallDirectory(product), ra.aaw.@as());
        var transaction = new UpdateTransaction();
        try
        {
            EnsureOwnedInstallDirectory(product);
            lock (_stateLock)
            {
                UpdateUpdateStateInMemory(manifest.AccessId, update.Id, ProductUpdateLocalState.Extracting, update.TotalSizeBytes, update.TotalSizeBytes, null);
            }
            var result = await Task.Run(async () =>
            {
                var phaseBytes = update.TotalSizeBytes;
                var currentPhase = "فایل‌های شما در حال استخراج";
                lock (_stateLock)
                {
                    UpdateUpdateStateInMemory(
                        manifest.AccessId,
                        update.Id,
                        ProductUpdateLocalState.Extracting,
                        update.TotalSizeBytes,
                        phaseBytes,
                        currentPhase);
                }
                // Each extraction report rebuilds the phase text, adding speed and ETA when an
                // estimate exists, and posts it to the in-memory state under the lock. Callbacks
                // may run on other threads.
                var phase = new Progress<OperationResult>(item =>
                {
                    currentPhase = string.IsNullOrWhiteSpace(item.EstimatedSeconds)
                        ? item.Status
                        : $"{item.Status}: {item.BytesPerSecond} | {item.EstimatedSeconds}";
                    lock (_stateLock)
                    {
                        UpdateUpdateStateInMemory(
                            manifest.AccessId,
                            update.Id,
                            ProductUpdateLocalState.Extracting,
                            update.TotalSizeBytes,
                            phaseBytes,
                            currentPhase);
                    }
                });
                var extracted = await ExtractUpdateArchivesAsync(
                    product,
                    update,
                    expectedDownloadDirectory,
                    Path.Combine(workDirectory, "package"),
                    progress: phase,
                    cancellationToken);
                var totalRequiredBytes = 0L;
                // Only destinations that already exist add to the space check. checked makes an
                // overflowing sum throw, which goes to the rollback path.
                foreach (var item in extracted.Destinations)
                {
                    var destinationPath = Path.Combine(GetInstallDirectory(product), item.RelativePath);
                    var destination = new DirectoryInfo(destinationPath);
                    if (!destination.Exists)
                    {
                        continue;
                    }
                    checked
                    {
                        totalRequiredBytes += item.RequiredIncreaseBytes;
                    }
                }
                EnsureFreeSpace(GetInstallDirectory(product), totalRequiredBytes, "جایگذاری به‌روزرسانی");
                await PlaceUpdateAsync(product, update, workDirectory, transaction, progress, cancellationToken);
                return extracted;
            }, cancellationToken);
            LogRuntime(result.Status);
            var markerPath = Path.Combine(GetInstallDirectory(product), ".renridex-updates.json");
            var markers = new List<InstalledUpdateMarker>();
            try
            {
                if (File.Exists(markerPath))
                {
                    markers = JsonSerializer.Deserialize<InstalledUpdateMarker[]>(File.ReadAllText(markerPath), _json)?.ToList() ?? [];
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                LogRuntime($"نشانگر به‌روزرسانی قبلی خوانده نشد و از آن چشم‌پوشی شد: {ex.GetType().Name}: {ex.Message}");
            }
            // Replaces any earlier entry for this id, so reinstalling keeps one marker per update.
            // A marker that cannot be read is ignored and rebuilt from this entry alone.
            markers.RemoveAll(x => x.Id == update.Id);
            markers.Add(new(update.Id, update.Version, update.Sha256, DateTimeOffset.UtcNow));
            await File.WriteAllTextAsync(markerPath, JsonSerializer.Serialize(markers.OrderBy(x => x.InstalledAt), _json), cancellationToken);
            if (deleteArchivesAfterInstall)
            {
                DeleteDirectoryIfExists(expectedDownloadDirectory);
            }
            progress.Report(new(result.Status, null, null));
            LogRuntime($"نصب به‌روزرسانی {update.Id} کامل شد.");
            lock (_stateLock)
            {
                // Deleting the archives leaves NotDownloaded with 0 bytes. Keeping them leaves
                // Installed with a note that the files remain ready for reinstall.
                var finalState = deleteArchivesAfterInstall ? ProductUpdateLocalState.NotDownloaded : ProductUpdateLocalState.Installed;
                UpdateUpdateStateInMemory(manifest.AccessId, update.Id, finalState, 0, update.TotalSizeBytes, deleteArchivesAfterInstall ? null : "آخرین فایل‌های دانلودشده، به حالت آماده برای نصب دوباره، در پوشه برنامه باقی ماندند.");
            }
        }
        catch (Exception ex)
        {
            // Undoes placed files first. The state is then saved as Extracted with the error, so
            // the user can retry from the archives, and the exception is rethrown to the caller.
            transaction.Rollback();
            try { SaveUpdateState(runtime with { State = ProductUpdateLocalState.Extracted, DownloadedBytes = update.TotalSizeBytes, TotalBytes = update.TotalSizeBytes, CurrentFile = "فایل‌های دانلودشده آماده نصب هستند.", Error = ex.Message, UpdatedAt = DateTimeOffset.UtcNow }); } catch { }
            LogRuntime($"نصب به‌روزرسانی انجام نشد: {ex.GetType().Name}: {ex.Message}");
            lock (_stateLock)
            {
                UpdateUpdateStateInMemory(manifest.AccessId, update.Id, ProductUpdateLocalState.Extracted, update.TotalSizeBytes, update.TotalSizeBytes, "فایل‌های دانلودشده آماده نصب هستند.");
            }
            throw;
        }
        finally
        {
            DeleteDirectoryIfExists(workDirectory);
        }
    }

    private static void ValidateUpdate(ProductUpdate update)
    {
        // Rejects a zero total or an empty file list. Each file also needs a positive size, a name
        // and a 64-digit hex SHA-256.
        if (update.TotalSizeBytes <= 0 || update.Files.Count == 0)
        {
            throw new InvalidDataException("به‌روزرسانی بازی خالی است.");
        }
        foreach (var file in update.Files)
        {
            if (file.SizeBytes <= 0 || file.Sha256.Length != 64 || !file.Sha256.All(Uri.IsHexDigit) || string.IsNullOrWhiteSpace(file.FileName))
            {
                throw new InvalidDataException($"اطلاعات بسته آپدیت برای «{file.Title}» معتبر نیست.");
            }
        }
    }

    /// <summary>
    /// Skips the check when the path has no root or the drive is not ready, so only a measurable
    /// shortfall throws.
    /// </summary>
    private static void EnsureFreeSpace(string path, long requiredBytes, string operation = "این عملیات")
    {
        var root = Path.GetPathRoot(Path.GetFullPath(path));
        if (string.IsNullOrWhiteSpace(root)) return;
        var drive = new DriveInfo(root);
        if (drive.IsReady && drive.AvailableFreeSpace < requiredBytes)
        {
            throw new IOException($"فضای خالی درایو {root.TrimEnd(Path.DirectorySeparatorChar)} برای {operation} کافی نیست. حدود {FormatSpaceBytes(requiredBytes)} نیاز است و {FormatSpaceBytes(drive.AvailableFreeSpace)} آزاد است.");
        }
    }

    /// <summary>
    /// Splits the requirement across volumes. Example: 10 GB needed with 4 GB still to download
    /// onto D: while installing on E:, so D: must hold 4 GB and E: 6 GB. If Documents is also on E:
    /// with 1 MB of option files, E: must hold 6 GB + 1 MB.
    /// </summary>
    private static void EnsureOperationFreeSpace(
        string installPath,
        ProductSpaceRequirement requirement,
        string operation,
        string optionFileOperation,
        string? downloadPath = null)
    {
        var installVolume = GetVolumeRoot(installPath);
        var myDocumentsPath = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        var myDocumentsVolume = GetVolumeRoot(myDocumentsPath);
        var optionFileUsesInstallVolume = requirement.OptionFileBytes > 0 &&
            !string.IsNullOrWhiteSpace(installVolume) &&
            string.Equals(installVolume, myDocumentsVolume, StringComparison.OrdinalIgnoreCase);
        var downloadVolume = GetVolumeRoot(downloadPath);
        var separateDownloadDrive = requirement.RemainingDownloadBytes > 0 &&
            !string.IsNullOrWhiteSpace(downloadVolume) &&
            !string.Equals(downloadVolume, installVolume, StringComparison.OrdinalIgnoreCase);
        var installRequired = separateDownloadDrive
            ? Math.Max(0, requirement.AdditionalRequiredBytes - requirement.RemainingDownloadBytes)
            : requirement.AdditionalRequiredBytes;
        if (separateDownloadDrive)
        {
            EnsureFreeSpace(downloadPath!, requirement.RemainingDownloadBytes, "ادامه دانلود پیش از نصب");
        }
        var additionalRequired = optionFileUsesInstallVolume
            ? SaturatingAddSpace(installRequired, requirement.OptionFileBytes)
            : installRequired;
        EnsureFreeSpace(installPath, additionalRequired, operation);
        if (requirement.OptionFileBytes > 0 && !optionFileUsesInstallVolume && !string.IsNullOrWhiteSpace(myDocumentsPath))
        {
            EnsureFreeSpace(myDocumentsPath, requirement.OptionFileBytes, optionFileOperation);
        }
    }

    /// <summary>
    /// Returns null for empty or invalid paths, so the comparisons above treat such a volume as
    /// unknown rather than throwing.
    /// </summary>
    private static string? GetVolumeRoot(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }
        try
        {
            return Path.GetPathRoot(Path.GetFullPath(path));
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// Adds without overflow. For example, long.MaxValue - 10 plus 20 gives long.MaxValue, and 5
    /// plus -3 gives 5, because negatives count as 0.
    /// </summary>
    private static long SaturatingAddSpace(long left, long right)
    {
        return right <= 0 || left <= long.MaxValue - right
            ? left + Math.Max(0, right)
            : long.MaxValue;
    }

    /// <summary>
    /// Unlike the queue formatter, there is no byte unit. Anything under 1 MiB is shown in
    /// kilobytes, and negative values show as 0.
    /// </summary>
    private static string FormatSpaceBytes(long value)
    {
        return value >= OneGib
            ? $"{value / 1_073_741_824D:0.##} گیگابایت"
            : value >= 1024 * 1024
                ? $"{value / 1_048_576D:0.#} مگابایت"
                : $"{Math.Max(0, value) / 1024D:0.#} کیلوبایت";
    }

    private string UpdateDownloadDirectory(ProductDetails product, long updateId) => Path.Combine(GetDownloadRoot(product), "_updates", updateId.ToString());

    /// <summary>
    /// The NUL separator keeps keys unambiguous: (1, 23) gives "1\023" and (12, 3) gives "12\03".
    /// </summary>
    private static string UpdateKey(long accessId, long updateId) => $"{accessId}\0{updateId}";

    private static long CreateUpdateQueueId(long accessId, long updateId)
    {
        // A stable high-negative ID avoids collisions with Laravel product IDs.
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(UpdateKey(accessId, updateId)));
        // Masking the sign bit gives a non-negative value. The modulo maps it into [0, 5e17), so
        // ids fall between -9e18 and -8.5e18 - 1, which is inside the long range.
        var unsigned = BitConverter.ToInt64(bytes, 0) & long.MaxValue;
        return -9_000_000_000_000_000_000L + (unsigned % 500_000_000_000_000_000L);
    }
}
