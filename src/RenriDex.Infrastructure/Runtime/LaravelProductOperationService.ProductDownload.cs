/*
 * Downloads a product's manifest parts into a per-product download folder, resuming from parts
 * already on disk and checking each part against its SHA-256. DownloadProductAsync refreshes the
 * product, lets only one download run per access id, and records a linked cancellation source and
 * a resume delegate in shared dictionaries under _stateLock. DownloadProductCoreAsync checks free
 * space, marks the product Downloading, then fetches each part in Order through
 * DownloadFileResilientAsync. That method loops until a part is whole and verified, and throws if
 * a part still fails its hash after one reset.
 */
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;
using RenriDex.Core.Constants;
using RenriDex.Core.Contracts;
using RenriDex.Core.Models;

namespace RenriDex.Infrastructure.Runtime;

public sealed partial class LaravelProductOperationService : IProductOperationService, IProductUpdateService, IDownloadService, IDisposable
{
    /// <summary>
    /// Returns without error or progress if another download for the same access id already holds
    /// the lock.
    /// </summary>
    public async Task DownloadProductAsync(ProductDetails product, IProgress<ProductOperationProgress> progress, CancellationToken cancellationToken = default)
    {
        EnsureOnlineForContentChange();
        var freshProduct = await RefreshProductForOperationAsync(product, cancellationToken);
        var manifest = RequireManifest(freshProduct);
        var accessId = manifest.AccessId;
        var operationLock = GetDownloadOperationLock(accessId);
        // A zero timeout makes this a non-blocking try, so a duplicate call never waits behind the
        // running one.
        var ownsOperation = await operationLock.WaitAsync(0, cancellationToken);
        if (!ownsOperation)
        {
            return;
        }

        // The linked source is stored in _activeQueueOperations so another caller can cancel this
        // download without cancelling the caller's token.
        using var operationToken = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        try
        {
            lock (_stateLock)
            {
                _manuallyPausedQueueOperations.Remove(accessId);
                _activeQueueOperations[accessId] = operationToken;
                // The resume delegate outlives this call because the finally block clears only the
                // active entry.
                _resumeQueueOperations[accessId] = ct => DownloadProductByAccessIdAsync(accessId, progress, ct);
            }

            await DownloadProductFilesAsync(freshProduct, progress, operationToken.Token);
        }
        finally
        {
            lock (_stateLock)
            {
                _activeQueueOperations.Remove(accessId);
            }
            operationLock.Release();
        }
    }

    /// <summary>
    /// Progress never drops below the bytes already verified on disk before the loop, so a resumed
    /// download does not appear to restart at zero.
    /// </summary>
    private async Task DownloadProductCoreAsync(ProductDetails product, IProgress<ProductOperationProgress>? progress, CancellationToken cancellationToken)
    {
        var manifest = RequireManifest(product);
        ValidateManifest(manifest);
        var installDirectory = GetInstallDirectory(product);
        var downloadRoot = GetDownloadRoot(product);
        // Bytes already downloaded are passed to the space calculator so the free-space check can
        // take them into account.
        var existingDownloadBytes = CalculateExistingDownloadBytes(downloadRoot, manifest.Files);
        var spaceRequirement = ProductSpaceCalculator.ForProduct(manifest, existingDownloadBytes);
        EnsureOperationFreeSpace(installDirectory, spaceRequirement, "ZIP", "efetivacao", downloadRoot);
        Directory.CreateDirectory(downloadRoot);

        SaveState(GetOrCreateState(product) with
        {
            State = ProductLocalState.Downloading,
            TotalBytes = manifest.TotalSizeBytes,
            Error = null,
            UpdatedAt = DateTimeOffset.UtcNow
        });

        var existing = ValidateExistingParts(downloadRoot, manifest.Files);
        LogRuntime($"Retomada cliente {manifest.AccessId}: {existing.Total} partes, {existing.Verified} verificadas, {existing.NeedsHash} para hash, {existing.Partial} parciais, {existing.Missing} ausentes, {existing.ReadyBytes} bytes prontos.");

        // Capped at the manifest total so stale or oversized local parts cannot push progress past
        // 100%.
        var completedBeforeFile = Math.Min(existing.ReadyBytes, manifest.TotalSizeBytes);
        var initialProgressMessage = completedBeforeFile <= 0
            ? "Preparando partes"
            : $"Retomando {existing.Verified + existing.NeedsHash}/{existing.Total} partes";
        UpdateStateInMemory(manifest.AccessId, ProductLocalState.Downloading, completedBeforeFile, manifest.TotalSizeBytes, initialProgressMessage);
        progress?.Report(new ProductOperationProgress(ProductOperationStage.Download, manifest.TotalSizeBytes == 0 ? 0 : (completedBeforeFile * 100d) / manifest.TotalSizeBytes, completedBeforeFile, manifest.TotalSizeBytes, 0, initialProgressMessage));

        var completedBytes = 0L;
        foreach (var file in manifest.Files.OrderBy(x => x.Order))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var destination = SafeCombine(downloadRoot, file.FileName);
            var completedBeforeCurrentFile = completedBytes;
            // Example: with 600 of 1000 bytes already verified and the first 300-byte part at 100
            // bytes, the live value is 100 but 600 is reported.
            var displayFloor = Math.Max(completedBeforeCurrentFile, completedBeforeFile);

            var integrityRepairs = 0;
            // Loops until the part is complete and verified. The post-increment passes 0 on the
            // first try and 1 on every later try. A hash mismatch on a retry therefore throws
            // instead of looping without end.
            while (!await DownloadFileResilientAsync(
                destination,
                file.SizeBytes,
                file.Sha256,
                ct => PrepareDownloadWithFreshTokenAsync(manifest.AccessId, file.FileName, ct),
                downloadProgress =>
                {
                    // Clamped to the part size so a transfer that over-reports cannot count bytes
                    // toward later parts.
                    var completedForCurrentFile = Math.Min(file.SizeBytes, downloadProgress.CompletedBytes);
                    var liveCompletedBytes = Math.Min(manifest.TotalSizeBytes, completedBeforeCurrentFile + completedForCurrentFile);
                    var progressCompletedBytes = Math.Max(displayFloor, liveCompletedBytes);
                    UpdateStateInMemory(manifest.AccessId, ProductLocalState.Downloading, progressCompletedBytes, manifest.TotalSizeBytes, bytesPerSecond: downloadProgress.BytesPerSecond);
                    progress?.Report(new ProductOperationProgress(
                        ProductOperationStage.Download,
                        manifest.TotalSizeBytes == 0 ? 0 : (progressCompletedBytes * 100d) / manifest.TotalSizeBytes,
                        progressCompletedBytes,
                        manifest.TotalSizeBytes,
                        downloadProgress.BytesPerSecond,
                        downloadProgress.ProviderName,
                        downloadProgress.CurrentFile ?? file.FileName));
                },
                () => PersistCurrentState(manifest.AccessId),
                cancellationToken,
                integrityRepairs++))
            {
            }

            // The manifest size is added, not the bytes transferred, because a true result means
            // the part's length equals SizeBytes.
            completedBytes += file.SizeBytes;
            PersistCurrentState(manifest.AccessId);
            var liveProgressCompletedBytes = Math.Max(completedBytes, completedBeforeFile);
            progress?.Report(new ProductOperationProgress(
                ProductOperationStage.Verifying,
                manifest.TotalSizeBytes == 0 ? 0 : (liveProgressCompletedBytes * 100d) / manifest.TotalSizeBytes,
                liveProgressCompletedBytes,
                manifest.TotalSizeBytes,
                0,
                file.FileName));
        }

        // Sidecars are removed only after every part succeeded, so an interrupted run keeps its
        // resume data.
        foreach (var file in manifest.Files)
        {
            DeleteSessionSidecar(SafeCombine(downloadRoot, file.FileName));
        }

        SaveState(GetOrCreateState(product) with
        {
            State = ProductLocalState.Downloaded,
            DownloadedBytes = manifest.TotalSizeBytes,
            TotalBytes = manifest.TotalSizeBytes,
            CurrentFile = "دانلود کامل و بررسی شد",
            Error = null,
            UpdatedAt = DateTimeOffset.UtcNow
        });

        progress?.Report(new ProductOperationProgress(ProductOperationStage.Finalizing, 100, manifest.TotalSizeBytes, manifest.TotalSizeBytes, 0, "دانلود کامل و بررسی شد"));
    }

    /// <summary>
    /// Returns true only when the file has the expected length and passes verification. Returns
    /// false when the caller should try again. Throws when integrityRepairCount is already 1 or
    /// more and the hash still fails.
    /// </summary>
    private async Task<bool> DownloadFileResilientAsync(
        string destination,
        long expectedSize,
        string? expectedSha256,
        Func<CancellationToken, Task<PreparedDownloadDto>> prepareDownload,
        Action<ResilientDownloadProgress>? reportProgress,
        Action? persistCheckpoint,
        CancellationToken cancellationToken,
        int integrityRepairCount = 0,
        Action? registerIntegrityRepair = null)
    {
        var reportProgressInternal = reportProgress ?? (_ => { });

        cancellationToken.ThrowIfCancellationRequested();

        // The length is read once. After a reset for oversize, this stale value skips the fast
        // path below and goes straight to transfer.
        var currentDownloadedBefore = GetDownloadFileLength(destination);
        if (currentDownloadedBefore > expectedSize)
        {
            ResetDownloadFile(destination);
        }

        // A full-length file is accepted through a stored verified marker first, which avoids
        // rehashing, and then through a full hash check.
        if (currentDownloadedBefore == expectedSize)
        {
            if (HasValidVerifiedMarker(destination, expectedSha256, expectedSize))
            {
                DeleteChunkState(destination);
                reportProgressInternal(new ResilientDownloadProgress(expectedSize, 0, 0, TimeSpan.Zero));
                return true;
            }

            if (await VerifyFileAsync(destination, expectedSha256, cancellationToken).ConfigureAwait(false))
            {
                DeleteChunkState(destination);
                reportProgressInternal(new ResilientDownloadProgress(expectedSize, 0, 0, TimeSpan.Zero));
                return true;
            }
        }

        // Resume data can claim a complete file while the real length differs. The file is reset
        // then, so the transfer starts over from zero.
        var completedBefore = GetResumableDownloadedBytes(destination, expectedSize, expectedSha256);
        if (completedBefore == expectedSize && GetDownloadFileLength(destination) != expectedSize)
        {
            ResetDownloadFile(destination);
            completedBefore = 0;
        }

        if (completedBefore < expectedSize)
        {
            // Only shows a waiting message when no slot is free at this moment. The wait below
            // still blocks either way.
            if (_downloadFileScheduler.CurrentCount == 0)
            {
                reportProgressInternal(new ResilientDownloadProgress(completedBefore, 0, 0, TimeSpan.Zero, "Aguardando vaga na fila"));
            }
            // The shared scheduler semaphore limits how many part transfers run at once across all
            // products.
            await _downloadFileScheduler.WaitAsync(cancellationToken).ConfigureAwait(false);

            try
            {
                await TransferFileAdaptiveAsync(
                    destination,
                    expectedSize,
                    expectedSha256,
                    prepareDownload,
                    reportProgressInternal,
                    persistCheckpoint,
                    cancellationToken,
                    integrityRepairCount >= 1).ConfigureAwait(false);
            }
            finally
            {
                // Released in finally so a failed or cancelled transfer does not leak a slot.
                _downloadFileScheduler.Release();
            }
        }

        // An incomplete transfer returns false without counting as an integrity failure, so the
        // caller simply loops.
        if (GetResumableDownloadedBytes(destination, expectedSize, expectedSha256) != expectedSize ||
            GetDownloadFileLength(destination) != expectedSize)
        {
            return false;
        }

        if (await VerifyFileAsync(destination, expectedSha256, cancellationToken).ConfigureAwait(false))
        {
            DeleteChunkState(destination);
            return true;
        }

        LogRuntime($"script=C# | resource=FILE_FINAL_VERIFY_RECOVERY | partName={Path.GetFileName(destination)} | localLength={GetDownloadFileLength(destination)} | expectedSize={expectedSize} | integrityRepairCount={integrityRepairCount}");

        // A second mismatch after one full reset is treated as fatal rather than retried again.
        if (integrityRepairCount >= 1)
        {
            throw new InvalidDataException($"فایل {Path.GetFileName(destination)} پس از یک بار دانلود دوباره هم با SHA-256 آن نمی‌خواند؛ دانلود متوقف شد.");
        }

        registerIntegrityRepair?.Invoke();
        // The file is reset and its checkpoint saved before returning false, so the next attempt,
        // even after a restart, downloads from zero.
        ResetDownloadFile(destination);
        reportProgress?.Invoke(new ResilientDownloadProgress(0, 0, 0, TimeSpan.Zero, "Reiniciando parte invalida"));
        TryPersistDownloadCheckpoint(persistCheckpoint);
        return false;
    }
}
