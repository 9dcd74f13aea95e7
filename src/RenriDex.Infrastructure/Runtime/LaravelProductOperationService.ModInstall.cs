/*
 * Installs and enables one mod of a product. It checks the session, refreshes product data when
 * online, and validates the mod and the base installation. Then, under a product mutation lease
 * and a per-mod lock, it fetches the package, copies or moves its payload into a target root,
 * writes an installed marker and adjusts storage accounting. Queue dictionaries guarded by
 * _stateLock hold this run's cancellation source and a resume callback, so other code can cancel,
 * pause or resume it by queue id. Each failure records Paused, Failed or Absent state before
 * rethrowing.
 */
using System.IO.Compression;
using System.IO.MemoryMappedFiles;
using System.IO.Pipes;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using RenriDex.Core.Constants;
using RenriDex.Core.Contracts;
using RenriDex.Core.Models;

namespace RenriDex.Infrastructure.Runtime;

public sealed partial class LaravelProductOperationService : IProductOperationService, IProductUpdateService, IDownloadService, IDisposable
{
    public async Task InstallAndEnableModAsync(
        ProductDetails product,
        ModSummary mod,
        IProgress<ProductOperationProgress> progress,
        CancellationToken cancellationToken = default)
    {
        await EnsureSessionAuthorizationAsync(cancellationToken);
        // When offline, only a mod that is already installed may proceed, because nothing new can
        // be downloaded.
        if (_authentication.CurrentSession?.IsOffline ?? false)
        {
            if (!IsModInstalled(product, mod))
                throw new InvalidOperationException(AppText.Get("runtime.must_be_online_to_install_new_mods"));
        }
        else if (_authentication.CurrentSession?.IsOffline != true)
        {
            // Online runs reload the product and look the mod up again by Id, so later steps use
            // current data. A mod no longer listed stops the install here.
            product = await RefreshProductForOperationAsync(product, cancellationToken);
            mod = product.Mods.FirstOrDefault(item => item.Id == mod.Id)
                  ?? throw new InvalidOperationException(AppText.Get("runtime.mod_was_not_found"));
        }

        if (mod.IsLocked)
            throw new InvalidOperationException(AppText.Get("runtime.selected_mod_is_locked"));
        ValidateMod(mod);
        if (!HasBaseInstallation(product))
            throw new InvalidOperationException(AppText.Get("runtime.install_base_before_mods"));
        using var activityLease = await AcquireProductMutationAsync(product, AppText.Get("runtime.install"), cancellationToken);

        // The total is at least 1, so a mod whose file sizes sum to 0 reports 1 of 1 bytes instead
        // of 0 of 0.
        var totalBytes = Math.Max(1L, mod.Files.Sum(x => x.SizeBytes));
        var runtime = GetOrCreateModState(product, mod);
        SetModDesiredAction(product, mod, true);
        // The lock is keyed by access id, mod id and version, which serializes operations on the
        // same mod version. The finally block releases it on every exit after the wait succeeds.
        var modLock = GetModOperationLock(runtime.AccessId, mod.Id, mod.Version);
        await modLock.WaitAsync(cancellationToken);
        // The linked source lets the queue cancel this run alone through operationCts, while the
        // caller's token still cancels it too.
        using var operationCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        try
        {
            // This snapshot is compared with a second one taken after installation to apply the
            // storage change.
            var before = CaptureModStorageSnapshot(product, mod);
            // An already enabled mod is only marked Installed. The early return still runs the
            // finally block.
            if (IsModEnabled(product, mod))
            {
                UpdateModState(product, mod, ModOperationLocalState.Installed, totalBytes, totalBytes, AppText.Get("storage.installed"), 0, null);
                return;
            }

            // Stale cancel and pause flags for this queue id are cleared so they cannot affect the
            // new run. The cancellation source and a resume callback are registered for the queue.
            lock (_stateLock)
            {
                _cancelledQueueOperations.Remove(runtime.QueueId);
                _manuallyPausedQueueOperations.Remove(runtime.QueueId);
                _activeQueueOperations[runtime.QueueId] = operationCts;
                _resumeQueueOperations[runtime.QueueId] = resumeToken => ResumeModInstallAsync(product, mod, progress, resumeToken);
            }
            UpdateModState(product, mod, ModOperationLocalState.Working, runtime.DownloadedBytes, totalBytes, runtime.CurrentFile, 0, null);
            var packageRoot = await EnsureModPackageAsync(product, mod, progress, operationCts.Token);
            UpdateModState(product, mod, ModOperationLocalState.Installing, totalBytes, totalBytes, AppText.Get("storage.installed"), 0, null);
            var sourceRoot = FindPayloadDirectory(packageRoot, ModPackageFolders.ModPayloadDirectory);
            // For non-permanent mods the enable payload directory is also looked up, and the
            // result is discarded.
            if (!mod.IsPermanent)
                _ = FindPayloadDirectory(packageRoot, ModPackageFolders.EnablePayloadDirectory);
            var targetKind = ResolveTargetKind(mod, sourceRoot);
            var targetRoot = GetModTargetRoot(product, targetKind);
            // Permanent mods move the payload out of the package, while others copy it. Progress
            // is reported in the 82 to 99 percent range.
            var copyResult = mod.IsPermanent
                ? MovePayload(sourceRoot, targetRoot, operationCts.Token, progress, ProductOperationStage.Installing, 82, 99)
                : CopyPayload(sourceRoot, targetRoot, operationCts.Token, progress, ProductOperationStage.Installing, 82, 99);
            var markerSizeBefore = GetModMarkerFileSize(product);
            SaveModMarker(product, new InstalledModMarker(mod.Id, mod.Version, true, DateTimeOffset.UtcNow, copyResult.Files, targetKind, GetModPackageFingerprint(mod), mod.IsPermanent));
            // Metadata cost is the marker file's growth. For example, 4000 bytes before and 4300
            // after gives 300.
            var metadataBytes = GetModMarkerFileSize(product) - markerSizeBefore;
            if (mod.IsPermanent)
            {
                // The install has already succeeded at this point, so errors while deleting the
                // leftover download folder are ignored.
                try
                {
                    var rootDirectory = GetInstallDirectory(product);
                    var obsoleteDownload = Path.Combine(rootDirectory, AppText.Get("runtime.download_dir"), mod.Id.ToString());
                    DeleteDirectoryIfExists(obsoleteDownload);
                }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException)
                {
                }
                LogRuntime(AppText.Format("runtime.permanent_mod_ready", mod.Id, mod.Version, copyResult.Files.Count, targetKind));
            }
            RemoveOldModCaches(product, mod);
            // Only a "game" target counts payload bytes. For example, a delta of 5000000 plus 300
            // metadata bytes gives 5000300, and any other target counts just 300.
            var storageDelta = string.Equals(targetKind, "game", StringComparison.OrdinalIgnoreCase)
                ? copyResult.TargetDeltaBytes + metadataBytes
                : metadataBytes;
            ApplyModStorageDelta(product, before, CaptureModStorageSnapshot(product, mod), storageDelta);
            UpdateModState(product, mod, ModOperationLocalState.Installed, totalBytes, totalBytes, AppText.Get("storage.installed"), 0, null);
            // After success the resume callback is dropped and the queue id is recorded as
            // finished.
            lock (_stateLock)
            {
                _resumeQueueOperations.Remove(runtime.QueueId);
                _finishedQueueOperations.Add(runtime.QueueId);
            }

            progress.Report(new ProductOperationProgress(ProductOperationStage.Ready, 100, totalBytes, totalBytes, 0, mod.Title));
        }
        catch (OperationCanceledException)
        {
            // A cancellation flag set for this queue id means the user cancelled. In that case the
            // mod resets to Absent with 0 bytes and its download folder is deleted. Any other
            // cancellation leaves it Paused with its downloaded bytes kept.
            bool queueCancelled;
            lock (_stateLock)
                queueCancelled = _cancelledQueueOperations.Remove(runtime.QueueId);
            var currentRuntime = GetModRuntimeState(product, mod) ?? runtime;
            UpdateModState(product, mod, queueCancelled ? ModOperationLocalState.Absent : ModOperationLocalState.Paused, queueCancelled ? 0 : currentRuntime.DownloadedBytes, totalBytes,
                "", 0, null);
            if (queueCancelled)
            {
                try
                {
                    DeleteDirectoryIfExists(GetModDownloadRoot(product, mod));
                }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException)
                {
                }
            }
            throw;
        }
        catch (DownloadRetryExhaustedException error)
        {
            // Exhausted retries leave the mod Paused with the error message rather than Failed.
            var currentRuntime = GetModRuntimeState(product, mod) ?? runtime;
            UpdateModState(product, mod, ModOperationLocalState.Paused, currentRuntime.DownloadedBytes, totalBytes,
                currentRuntime.CurrentFile, 0, error.Message);
            throw;
        }
        catch (Exception error)
        {
            var currentRuntime = GetModRuntimeState(product, mod) ?? runtime;
            UpdateModState(product, mod, ModOperationLocalState.Failed, currentRuntime.DownloadedBytes, totalBytes,
                currentRuntime.CurrentFile, 0, error.Message);
            throw;
        }
        finally
        {
            lock (_stateLock)
            {
                // The entry is removed only if it still holds this run's source, so an entry
                // registered by another run under the same queue id is left in place.
                if (_activeQueueOperations.TryGetValue(runtime.QueueId, out var activeOperation)
                    && ReferenceEquals(activeOperation, operationCts))
                {
                    _activeQueueOperations.Remove(runtime.QueueId);
                }
            }

            modLock.Release();
        }
    }
}
