/*
 * Downloads the files of one update for an installed product into a folder kept for that update,
 * and saves a copy of the player's files before a mod upload. The public method refreshes the
 * product and takes a non-blocking lock for the update's queue id. It then registers a cancel
 * source and a resume delegate under `_stateLock` and hands off to the core routine. The core
 * routine checks free space, tallies the parts already on disk, and downloads each file in order,
 * retrying until it passes. Update state is saved and progress reported before, during and after
 * each file.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;
using RenriDex.Core.Configuration;
using RenriDex.Core.Contracts;
using RenriDex.Core.Models;

namespace RenriDex.Infrastructure.Runtime;

public sealed partial class LaravelProductOperationService : IProductOperationService, IProductUpdateService, IDownloadService, IDisposable
{
    public async Task DownloadUpdateAsync(
        ProductDetails product,
        ProductUpdate update,
        IProgress<ProductOperationProgress> progress,
        CancellationToken cancellationToken)
    {
        // The product is fetched again, so the update is matched by Id against the fresh list; an
        // update that is no longer listed throws.
        EnsureOnlineForContentChange(AppStrings.OperationNeedsInternet);
        product = await RefreshProductForOperationAsync(product, cancellationToken);
        update = (product.Updates ?? Array.Empty<ProductUpdate>()).FirstOrDefault(item => item.Id == update.Id)
            ?? throw new InvalidOperationException(AppStrings.DownloadUpdateUnavailable);

        var queueId = CreateUpdateQueueId(RequireManifest(product).AccessId, update.Id);
        var operationLock = GetDownloadOperationLock(queueId);
        // A timeout of zero makes this a non-blocking try: if another run of the same update holds
        // the lock, this call returns quietly without downloading.
        if (!await operationLock.WaitAsync(0, cancellationToken))
        {
            return;
        }

        var downloadCompleted = false;
        // The linked source lets the queue cancel this run through `_activeQueueOperations`
        // without cancelling the caller's token.
        using var linkedCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        lock (_stateLock)
        {
            _manuallyPausedQueueOperations.Remove(queueId);
            _activeQueueOperations[queueId] = linkedCancellation;
            // The resume delegate re-enters this method with the refreshed product and update. It
            // is removed only on success, so after a failure or cancellation it stays registered.
            _resumeQueueOperations[queueId] = ct => DownloadUpdateAsync(product, update, progress, ct);
        }

        try
        {
            await DownloadUpdateCoreAsync(product, update, progress, linkedCancellation.Token);
            downloadCompleted = true;
        }
        finally
        {
            // The inner try/finally releases the lock even if building or saving the completed
            // state throws.
            try
            {
                lock (_stateLock)
                {
                    _activeQueueOperations.Remove(queueId);
                    if (downloadCompleted)
                    {
                        var state = GetOrCreateUpdateState(product, update);
                        _updateStates[UpdateKey(state.AccessId, state.UpdateId)] = state with
                        {
                            State = ProductUpdateLocalState.Completed,
                            DownloadedBytes = update.TotalSizeBytes,
                            TotalBytes = update.TotalSizeBytes,
                            CurrentFile = AppStrings.OperationDone,
                            BytesPerSecond = 0,
                            Error = null,
                            UpdatedAt = DateTimeOffset.UtcNow
                        };
                        _resumeQueueOperations.Remove(queueId);
                        _finishedQueueOperations.Add(queueId);
                        // This is called while `_stateLock` is held, so the completed state and
                        // the queue sets change together.
                        SaveUpdateStatesUnsafe();
                    }
                }
            }
            finally
            {
                operationLock.Release();
            }
        }
    }

    private async Task DownloadUpdateCoreAsync(
        ProductDetails product,
        ProductUpdate update,
        IProgress<ProductOperationProgress> progress,
        CancellationToken cancellationToken)
    {
        // Preconditions are a valid update and an installed base product; either failure throws
        // before any folder or state is written.
        ValidateUpdate(update);
        if (!HasBaseInstallation(product))
        {
            throw new InvalidOperationException(AppStrings.UpdateRequiresInstalledBase);
        }

        var installDirectory = GetInstallDirectory(product);
        var destinationRoot = UpdateDownloadDirectory(product, update.Id);
        // The bytes already on disk for this update's files are passed to the space requirement,
        // which is checked against the install folder and this download folder.
        var existingBytes = CalculateExistingDownloadBytes(destinationRoot, update.Files);
        var requirement = ProductSpaceCalculator.ForUpdate(update, existingBytes);
        EnsureOperationFreeSpace(installDirectory, requirement, AppStrings.StorageProductFiles, AppStrings.StorageDownloadsAndCache, destinationRoot);

        Directory.CreateDirectory(destinationRoot);
        SaveUpdateState(GetOrCreateUpdateState(product, update) with
        {
            State = ProductUpdateLocalState.Queued,
            TotalBytes = update.TotalSizeBytes,
            Error = null,
            UpdatedAt = DateTimeOffset.UtcNow
        });

        var initialValidation = ValidateExistingParts(destinationRoot, update.Files);
        // The log text is French and counts verified files, files awaiting a SHA-256 check,
        // partial files and missing files.
        LogRuntime($"Mise a jour {update.Id}, preparation du telechargement: {initialValidation.Total} fichiers, {initialValidation.Verified} verifies, {initialValidation.NeedsHash} a verifier SHA-256, {initialValidation.Partial} partiels, {initialValidation.Missing} manquants, octets deja prets: {initialValidation.ReadyBytes}");

        long reportedBytes;
        string preparedMessage;
        // Ready bytes are clamped to the update size. For example, 1200 ready bytes against a
        // 1000-byte update report 1000.
        reportedBytes = Math.Min(initialValidation.ReadyBytes, update.TotalSizeBytes);
        if (reportedBytes > 0)
        {
            // Files that are verified and files still awaiting a hash check both count as ready
            // here.
            preparedMessage = $"{initialValidation.Verified + initialValidation.NeedsHash} / {initialValidation.Total} fichiers deja prets";
        }
        else
        {
            preparedMessage = AppStrings.PreparingUpdateDownload;
        }

        UpdateUpdateState(product, update, ProductUpdateLocalState.Queued, reportedBytes, preparedMessage);
        progress.Report(new ProductOperationProgress(ProductOperationStage.Preparing, reportedBytes * 100d / update.TotalSizeBytes, reportedBytes, update.TotalSizeBytes, 0, preparedMessage));

        long completedBytes = 0;
        // Files are taken by their Order value. `completedBytes` sums only the sizes of files
        // finished in this loop.
        foreach (var file in update.Files.OrderBy(x => x.Order))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var destination = SafeCombine(destinationRoot, file.FileName);
            var completedBeforeFile = completedBytes;
            // The floor keeps progress from dropping below the value shown while preparing. With
            // 600 bytes reported and nothing finished yet, 100 bytes received on the first file
            // shows 700.
            var displayFloor = Math.Max(completedBeforeFile, reportedBytes);
            var integrityRepairs = 0;
            // The loop repeats until the resilient download returns true. The last argument passes
            // the current repair count and then increments it, so successive attempts receive 0,
            // 1, 2 and so on.
            while (!await DownloadFileResilientAsync(
                destination,
                file.SizeBytes,
                file.Sha256,
                ct => PrepareUpdateDownloadAsync(RequireManifest(product), update.Id, file, destination, ct),
                download =>
                {
                    // Received bytes are capped at the file's size, so a long response cannot push
                    // one file past its share.
                    UpdateUpdateState(product, update, ProductUpdateLocalState.Downloading, displayFloor + Math.Min(download.ReceivedBytes, file.SizeBytes), file.FileName);
                    progress.Report(new ProductOperationProgress(
                        ProductOperationStage.Downloading,
                        (displayFloor + Math.Min(download.ReceivedBytes, file.SizeBytes)) * 100d / update.TotalSizeBytes,
                        displayFloor + Math.Min(download.ReceivedBytes, file.SizeBytes),
                        update.TotalSizeBytes,
                        download.BytesPerSecond,
                        string.IsNullOrWhiteSpace(download.Message) ? file.FileName : $"{file.FileName} - {download.Message}"));
                },
                PersistUpdateStates,
                cancellationToken,
                integrityRepairs++))
            {
            }

            // The file's full size is added only after it passes, and states are persisted before
            // the next file starts.
            completedBytes += file.SizeBytes;
            PersistUpdateStates();
            var completedDownloadBytes = Math.Max(completedBytes, reportedBytes);
            UpdateUpdateState(product, update, ProductUpdateLocalState.Downloading, completedDownloadBytes, AppStrings.FileDownloaded);
            progress.Report(new ProductOperationProgress(ProductOperationStage.Downloading, completedDownloadBytes * 100d / update.TotalSizeBytes, completedDownloadBytes, update.TotalSizeBytes, 0, file.FileName));
            // The file's session sidecar is deleted only after its completed progress is saved and
            // reported.
            DeleteSessionSidecar(destination);
        }

        // Completed state is written here without the lock; the public method writes it again
        // under `_stateLock` and updates the queue sets.
        SaveUpdateState(GetOrCreateUpdateState(product, update) with
        {
            State = ProductUpdateLocalState.Completed,
            DownloadedBytes = update.TotalSizeBytes,
            TotalBytes = update.TotalSizeBytes,
            CurrentFile = AppStrings.OperationDone,
            BytesPerSecond = 0,
            Error = null,
            UpdatedAt = DateTimeOffset.UtcNow
        });
        progress.Report(new ProductOperationProgress(ProductOperationStage.Completed, 100, update.TotalSizeBytes, update.TotalSizeBytes, 0, AppStrings.OperationDone));
    }

    /// <summary>
    /// Copies the install's files subfolder into the mod-upload recovery root unless the recovery
    /// copy already holds the same manifest snapshot.
    /// </summary>
    private async Task SaveModUploadRecoveryCopyAsync(string installRoot, string productTitle, CancellationToken token)
    {
        var filesRoot = Path.Combine(installRoot, PackageLayout.FilesSubdirectory);
        if (!Directory.Exists(filesRoot))
        {
            // With no files subfolder there is nothing to back up, so the method returns without
            // logging.
            return;
        }

        try
        {
            var currentSnapshotPath = Path.Combine(filesRoot, PackageLayout.ManifestFileName);
            // The snapshot is the trimmed manifest text. When the manifest is absent it is the
            // missing-manifest string instead, so it is never null.
            var currentSnapshot = File.Exists(currentSnapshotPath)
                ? File.ReadAllText(currentSnapshotPath).Trim()
                : AppStrings.LocalManifestMissing;
            var hasRecoveryMarker = File.Exists(Path.Combine(PackageLayout.ModUploadRecoveryRoot, PackageLayout.RecoveryMarkerFileName));
            var recoveryManifestCurrent = Path.Combine(PackageLayout.ModUploadRecoveryRoot, PackageLayout.ManifestFileName);
            var recoverySnapshot = File.Exists(recoveryManifestCurrent)
                ? File.ReadAllText(recoveryManifestCurrent).Trim()
                : null;
            // A recovery marker without a manifest counts as inconsistent. The folder is moved
            // aside under a local-time suffix, and if the move fails nothing is copied.
            if (hasRecoveryMarker && recoverySnapshot == null)
            {
                var archivedCurrentRecoveryPath = PackageLayout.ModUploadRecoveryRoot + "-before-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
                try
                {
                    Directory.Move(PackageLayout.ModUploadRecoveryRoot, archivedCurrentRecoveryPath);
                    LogRuntime($"{productTitle} - {PackageLayout.ModUploadRecoveryRoot} avait un snapshot manifest incoherent et a ete mis de cote avant une nouvelle sauvegarde: {archivedCurrentRecoveryPath}.");
                }
                catch (Exception x) when (x is IOException or UnauthorizedAccessException)
                {
                    LogRuntime($"{productTitle} - {PackageLayout.ModUploadRecoveryRoot} incoherent, impossible de le deplacer: {x.Message}.");
                    return;
                }
            }

            // After an inconsistent folder is moved aside, `recoverySnapshot` is still null while
            // `currentSnapshot` is not. The ordinal comparison therefore fails and the copy goes
            // ahead.
            if (hasRecoveryMarker && string.Equals(recoverySnapshot, currentSnapshot, StringComparison.Ordinal))
            {
                LogRuntime($"{productTitle} - {PackageLayout.ModUploadRecoveryRoot}, manifest {currentSnapshot}: sauvegarde des fichiers joueur deja a jour.");
                return;
            }

            await CopyDirectoryAsync(filesRoot, PackageLayout.ModUploadRecoveryRoot, token);
            LogRuntime($"{productTitle} - {PackageLayout.ModUploadRecoveryRoot}, manifest {currentSnapshot}: sauvegarde mise a jour.");
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown to the caller, while I/O and permission errors below are
            // only logged and the method returns normally.
            throw;
        }
        catch (Exception x) when (x is IOException or UnauthorizedAccessException)
        {
            LogRuntime($"{productTitle} - {PackageLayout.ModUploadRecoveryRoot}: impossible de mettre la sauvegarde a jour: {x.Message}.");
        }
    }
}
