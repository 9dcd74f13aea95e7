/*
 * Builds the downloads queue and carries out the user's pause, resume, cancel and dismiss actions
 * on one queue id at a time. The queue is read under _stateLock from three maps (product, update
 * and mod states); each is filtered to rows that are in flight or finished-but-not-dismissed,
 * turned into DownloadItem rows by CreateQueueItem and ordered by id. The actions share
 * bookkeeping sets keyed by queue id: _activeQueueOperations, _manuallyPausedQueueOperations,
 * _cancelledQueueOperations, _resumeQueueOperations and _finishedQueueOperations, which this file
 * touches only while holding _stateLock. Resume runs the operation in the background through
 * RunQueueOperationAsync, and a failure there marks the row paused unless CancelAsync flagged the
 * id first, so a cancel leaves the reset state it wrote.
 */
using RenriDex.Core.Models;

namespace RenriDex.Infrastructure.Runtime;

/// <summary>
/// The downloads queue (IDownloadService): a row per product, update or mod download that is running, paused,
/// failed or installing, and per download finished in this run until the user dismisses it. A product's queue
/// id is its access id; updates and mods have the ids of <see cref="CreateUpdateQueueId"/> and <see cref="CreateModQueueId"/>.
/// </summary>
public sealed partial class LaravelProductOperationService
{
    /// <summary>Queue ids whose download finished in this run and whose row the user has not dismissed.</summary>
    private readonly HashSet<long> _finishedQueueOperations = [];

    /// <summary>
    /// Runs synchronously and returns an already completed task.
    /// </summary>
    public Task<IReadOnlyList<DownloadItem>> GetQueueAsync(CancellationToken cancellationToken = default)
    {
        lock (_stateLock)
        {
            // A product row shows while in any in-flight state, or as Downloaded only while its
            // access id is in the finished set; the running text is Preparing's for a preparing
            // product and Downloading's for every other state.
            var products = _states.Values
                .Where(state => state.State is ProductLocalState.Downloading or ProductLocalState.Paused or ProductLocalState.Preparing or ProductLocalState.Failed or ProductLocalState.Installing
                                || (state.State == ProductLocalState.Downloaded && _finishedQueueOperations.Contains(state.AccessId)))
                .Select(state => CreateQueueItem(state.AccessId, state.ProductId, state.Title, FormatProductQueueDetail(state), state.DownloadedBytes, state.TotalBytes, state.BytesPerSecond,
                    state.State == ProductLocalState.Installing, state.State == ProductLocalState.Downloaded, state.State == ProductLocalState.Failed,
                    StateToText(state.State == ProductLocalState.Preparing ? state.State : ProductLocalState.Downloading)));
            // Update rows take the product id of their owning product state, or 0 when that
            // product has no state; Queued and Preparing keep their own running text, other states
            // show Downloading's.
            var updates = _updateStates.Values
                .Select(state => (Id: CreateUpdateQueueId(state.AccessId, state.UpdateId), State: state))
                .Where(item => item.State.State is ProductUpdateLocalState.Downloading or ProductUpdateLocalState.Paused or ProductUpdateLocalState.Queued or ProductUpdateLocalState.Preparing
                                   or ProductUpdateLocalState.Failed or ProductUpdateLocalState.Installing
                               || (item.State.State == ProductUpdateLocalState.Completed && _finishedQueueOperations.Contains(item.Id)))
                .Select(item => CreateQueueItem(item.Id, _states.GetValueOrDefault(item.State.AccessId)?.ProductId ?? 0, $"به‌روزرسانی {item.State.ProductTitle} — نسخهٔ {item.State.Version}",
                    FormatUpdateQueueDetail(item.State), item.State.DownloadedBytes, item.State.TotalBytes, item.State.BytesPerSecond,
                    item.State.State == ProductUpdateLocalState.Installing, item.State.State == ProductUpdateLocalState.Completed, item.State.State == ProductUpdateLocalState.Failed,
                    UpdateStateToText(item.State.State is ProductUpdateLocalState.Queued or ProductUpdateLocalState.Preparing ? item.State.State : ProductUpdateLocalState.Downloading)));
            // Mod rows keep the Queued or WaitingForFiles text and show Running's for the rest.
            var mods = _modStates.Values
                .Where(state => state.State is ModOperationLocalState.Queued or ModOperationLocalState.Running or ModOperationLocalState.Paused or ModOperationLocalState.Failed
                    or ModOperationLocalState.WaitingForFiles or ModOperationLocalState.Installing
                    || (state.State == ModOperationLocalState.Installed && _finishedQueueOperations.Contains(state.QueueId)))
                .Select(state => CreateQueueItem(state.QueueId, state.ProductId, $"{state.ModTitle} — {state.ProductTitle}", FormatQueueBytes(state.DownloadedBytes, state.TotalBytes),
                    state.DownloadedBytes, state.TotalBytes, state.BytesPerSecond, state.State == ModOperationLocalState.Installing, state.State == ModOperationLocalState.Installed, state.State == ModOperationLocalState.Failed,
                    ModStateToText(state.State is ModOperationLocalState.Queued or ModOperationLocalState.WaitingForFiles ? state.State : ModOperationLocalState.Running)));
            // The queries are deferred, so ToArray must run here, inside the lock, for the maps to
            // be read while locked.
            return Task.FromResult<IReadOnlyList<DownloadItem>>(products.Concat(updates).Concat(mods).OrderBy(item => item.Id).ToArray());
        }
    }

    /// <summary>A queue row: running while its operation is active, else paused (or failed); installing and finished rows cannot be managed.</summary>
    private DownloadItem CreateQueueItem(long id, long productId, string title, string detail, long downloadedBytes, long totalBytes, double bytesPerSecond, bool installing, bool finished, bool failed, string runningText)
    {
        // Running is decided by a registered operation for this id, not by the stored state.
        var running = _activeQueueOperations.ContainsKey(id);
        // A failed row that is not running also counts as paused; it only shows the failed text.
        var paused = !running && !installing && !finished;
        // Precedence is installing, finished, running, failed, paused: a Failed product that was
        // resumed shows its running text.
        var status = installing ? "نصب" : finished ? "تکمیل شده" : running ? runningText : failed ? Runtime.IT.Strings.Failed() : Runtime.IT.Strings.Paused();
        // Percent is clamped to 0..100, e.g. 50 of 200 bytes gives 25, and a total of 0 gives 0;
        // the speed text appears only while running with a positive rate.
        return new DownloadItem(
            id,
            productId,
            title,
            detail,
            totalBytes > 0 ? Math.Clamp(downloadedBytes * 100d / totalBytes, 0, 100) : 0,
            running && bytesPerSecond > 0 ? FormatQueueByteValue((long)bytesPerSecond) + "/ثانیه" : "",
            status,
            paused,
            !installing && !finished,
            finished);
    }

    /// <summary>
    /// The manual-pause mark is set only when an operation is running for the id.
    /// </summary>
    public Task PauseAsync(long queueId)
    {
        CancellationTokenSource? operation;
        lock (_stateLock)
        {
            if (_activeQueueOperations.TryGetValue(queueId, out operation))
            {
                _manuallyPausedQueueOperations.Add(queueId);
            }

            // Only a product's state is saved as Paused here; update and mod rows are left to what
            // their operation does on cancellation.
            if (_states.TryGetValue(queueId, out var state) && state.State is ProductLocalState.Downloading or ProductLocalState.Preparing)
            {
                SaveStateUnsafe(state with { State = ProductLocalState.Paused, BytesPerSecond = 0, UpdatedAt = DateTimeOffset.UtcNow });
            }
        }

        // Cancelling outside the lock keeps callbacks registered on the token, which Cancel runs
        // synchronously, from running while _stateLock is held.
        CancelQuietly(operation);
        return Task.CompletedTask;
    }

    /// <summary>Continues a paused download in the background; a product paused before this start is read again from the catalog.</summary>
    public Task ResumeAsync(long queueId)
    {
        // Runs before any state changes, so if it throws, the id's bookkeeping is untouched.
        EnsureOnlineForContentChange();
        Func<CancellationToken, Task>? resume;
        lock (_stateLock)
        {
            // A running id is left alone, so a second operation is never started for it.
            if (_activeQueueOperations.ContainsKey(queueId))
            {
                return Task.CompletedTask;
            }

            _manuallyPausedQueueOperations.Remove(queueId);
            // A stored resume delegate wins; otherwise only a product in one of these states can
            // restart, with a Progress that has no handler, so its reports go nowhere. Updates and
            // mods without a stored delegate get null.
            resume = _resumeQueueOperations.GetValueOrDefault(queueId)
                     ?? (_states.TryGetValue(queueId, out var state) && state.State is ProductLocalState.Paused or ProductLocalState.Failed or ProductLocalState.Downloading or ProductLocalState.Preparing
                         ? token => DownloadProductByAccessIdAsync(queueId, new Progress<ProductOperationProgress>(), token)
                         : null);
        }

        if (resume is null)
        {
            // Thrown after the lock is released.
            throw new InvalidOperationException("این مورد از صف ادامه نمی‌یابد؛ آن را از صفحهٔ محصول ادامه دهید.");
        }

        // Not awaited: RunQueueOperationAsync catches the operation's exceptions itself.
        _ = RunQueueOperationAsync(queueId, resume);
        return Task.CompletedTask;
    }

    private async Task RunQueueOperationAsync(long queueId, Func<CancellationToken, Task> operation)
    {
        try
        {
            // The token is the service's disposal token, so disposing the service stops the
            // operation.
            await Task.Run(() => operation(_disposeCancellation.Token)).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            LogRuntime($"Queue {queueId}: {exception.Message}");
            // A cancellation leaves the error empty; any other failure keeps its message on the
            // paused row.
            MarkQueueItemPaused(queueId, exception is OperationCanceledException ? null : exception.Message);
        }
    }

    /// <summary>A stopped product or update download shows paused, with its error; a cancelled one stays as its cancellation left it.</summary>
    private void MarkQueueItemPaused(long queueId, string? error)
    {
        lock (_stateLock)
        {
            // Remove consumes the flag CancelAsync set, so the state it writes is not overwritten
            // by Paused.
            if (_cancelledQueueOperations.Remove(queueId))
            {
                return;
            }

            // Product ids are checked first; an update is found by scanning for the id that
            // matches.
            if (_states.TryGetValue(queueId, out var state))
            {
                SaveStateUnsafe(state with { State = ProductLocalState.Paused, BytesPerSecond = 0, Error = error, UpdatedAt = DateTimeOffset.UtcNow });
            }
            else if (_updateStates.Values.FirstOrDefault(update => CreateUpdateQueueId(update.AccessId, update.UpdateId) == queueId) is { } update)
            {
                // Update states store an empty string where product states store null for no
                // error.
                _updateStates[UpdateKey(update.AccessId, update.UpdateId)] = update with { State = ProductUpdateLocalState.Paused, BytesPerSecond = 0, Error = error ?? "", UpdatedAt = DateTimeOffset.UtcNow };
                SaveUpdateStatesUnsafe();
            }
        }
    }

    /// <summary>Stops a download and removes what it downloaded: the product or update is to be downloaded again from the start.</summary>
    public async Task CancelAsync(long queueId)
    {
        CancellationTokenSource? operation;
        ProductRuntimeState? product;
        ProductUpdateRuntimeState? update;
        ModRuntimeState? mod;
        lock (_stateLock)
        {
            // Only a running id is flagged as cancelled, so MarkQueueItemPaused skips just that
            // run.
            if (_activeQueueOperations.TryGetValue(queueId, out operation))
            {
                _cancelledQueueOperations.Add(queueId);
            }

            // All other bookkeeping for the id is cleared, so a stored delegate cannot resume it
            // and a finished row stops showing.
            _manuallyPausedQueueOperations.Remove(queueId);
            _resumeQueueOperations.Remove(queueId);
            _finishedQueueOperations.Remove(queueId);
            // These snapshots are used after the lock is released; the state written at the end is
            // re-read, not taken from them.
            product = _states.GetValueOrDefault(queueId);
            update = _updateStates.Values.FirstOrDefault(item => CreateUpdateQueueId(item.AccessId, item.UpdateId) == queueId);
            mod = _modStates.Values.FirstOrDefault(item => item.QueueId == queueId);
        }

        CancelQuietly(operation);
        // A running mod operation cleans up itself; only an idle mod is reset to Absent and its
        // download deleted here.
        if (mod is not null)
        {
            // A running mod operation removes its own download when it sees the cancellation.
            if (operation is null)
            {
                lock (_stateLock)
                {
                    _modStates[ModKey(mod.AccessId, mod.ModId, mod.Version)] = mod with { State = ModOperationLocalState.Absent, DownloadedBytes = 0, BytesPerSecond = 0, UpdatedAt = DateTimeOffset.UtcNow };
                    SaveModStatesUnsafe();
                }

                DeleteModDownload(mod);
            }

            return;
        }

        // The download lets go of its files before they are removed.
        var operationLock = GetDownloadOperationLock(queueId);
        // Acquiring and releasing at once only waits for the current holder; the deletion below
        // runs without holding it.
        await operationLock.WaitAsync().ConfigureAwait(false);
        operationLock.Release();
        // With no owning product state there is nothing to locate, and the stored state is also
        // left unchanged.
        var owner = product ?? (update is null ? null : _states.GetValueOrDefault(update.AccessId));
        if (owner is null)
        {
            return;
        }

        try
        {
            // The catalog entry gives the download root, manifest and update folder.
            var details = await _catalog.GetProductAsync(owner.ProductId).ConfigureAwait(false);
            // A product cancel handles each manifest file one at a time; an update cancel removes
            // the whole update download folder.
            if (HasInstallLocation(details) && update is null)
            {
                foreach (var file in RequireManifest(details).Files)
                {
                    DeleteStaleDownloadIdentity(SafeCombine(GetDownloadRoot(details), file.FileName));
                }
            }
            else if (update is not null && HasInstallLocation(details) && Directory.Exists(UpdateDownloadDirectory(details, update.UpdateId)))
            {
                Directory.Delete(UpdateDownloadDirectory(details, update.UpdateId), recursive: true);
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // A failed deletion is logged, and the state is still reset below.
            LogRuntime($"Queue {queueId}: the cancelled download's files stay: {exception.Message}");
        }

        lock (_stateLock)
        {
            // The current state is re-read so changes made during the wait survive, apart from the
            // fields reset here.
            if (update is not null && _updateStates.TryGetValue(UpdateKey(update.AccessId, update.UpdateId), out var currentUpdate))
            {
                _updateStates[UpdateKey(update.AccessId, update.UpdateId)] = currentUpdate with { State = ProductUpdateLocalState.NotDownloaded, DownloadedBytes = 0, BytesPerSecond = 0, CurrentFile = "", Error = "", UpdatedAt = DateTimeOffset.UtcNow };
                SaveUpdateStatesUnsafe();
            }
            else if (update is null && _states.TryGetValue(queueId, out var current))
            {
                // A cancelled product goes back to Available with nothing downloaded and no error.
                SaveStateUnsafe(current with { State = ProductLocalState.Available, DownloadedBytes = 0, BytesPerSecond = 0, CurrentFile = "", Error = null, UpdatedAt = DateTimeOffset.UtcNow });
            }
        }
    }

    /// <summary>
    /// Only drops the finished mark, so a completed row leaves the queue; a running operation is
    /// unaffected.
    /// </summary>
    public Task DismissAsync(long queueId)
    {
        lock (_stateLock)
        {
            _finishedQueueOperations.Remove(queueId);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// A null source is ignored.
    /// </summary>
    private static void CancelQuietly(CancellationTokenSource? operation)
    {
        try
        {
            operation?.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // The operation ended meanwhile.
        }
    }
}
