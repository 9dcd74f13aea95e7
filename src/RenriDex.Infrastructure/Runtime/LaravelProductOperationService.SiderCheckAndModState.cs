/*
 * Three steps used when running and modding a product. The first copies a build directory file by
 * file, with each file given a matching backup path. The second checks that the process connected
 * to a named pipe is the expected one and that a watched file still matches a trusted SHA-256
 * hash; only then does it send a key and policy and wait for a one-byte acknowledgement. The third
 * temporarily disables an installed mod: it takes the product mutation lease and a per-mod lock,
 * registers a cancellable and resumable queue operation, and fetches the package. It then copies
 * the payload, rewrites the marker as disabled and applies the storage delta.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using RenriDex.Core.Contracts;
using RenriDex.Core.Models;


namespace RenriDex.Infrastructure.Runtime;

public sealed partial class LaravelProductOperationService : IProductOperationService, IProductUpdateService, IDownloadService, IDisposable
{
    private static async Task CopyDirectoryWithRollbackAsync(
        string source,
        string destination,
        string backupRoot,
        UpdateTransaction transaction,
        CancellationToken token,
        FileMoveCounter counter,
        Action<double> onProgress)
    {
        // A missing source fails before any file is touched, so the transaction receives no
        // partial work.
        if (!Directory.Exists(source))
        {
            throw new DirectoryNotFoundException('\u042d' + "\u0442" + 'а' + " " + 'р' + "\u0435" + 'л' + "и" + "з" + " " + '\u0441' + '\u043e' + "д" + "е" + "р" + "ж" + "и" + 'т' + " " + '\u0440' + '\u0430' + "з" + 'д' + "е" + 'л' + " " + 'с' + "б" + "о" + "р" + "к" + "и" + '.');
        }

        // Files only, recursively, so empty subdirectories are not recreated. Each file keeps its
        // relative path under both roots: source/a/b.dat goes to destination/a/b.dat with backup
        // backupRoot/a/b.dat.
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            var relativePath = Path.GetRelativePath(source, file);
            await CopyFileWithRollbackAsync(
                    file,
                    Path.Combine(destination, relativePath),
                    Path.Combine(backupRoot, relativePath),
                    transaction,
                    token,
                    counter,
                    onProgress);
        }
    }

    private async Task<string?> VerifyAndNotifySiderAsync(
        FileStream integrityHandle,
        IntegrityTarget integrity,
        string productSlug,
        Process? gameProcess,
        NamedPipeServerStream pipe,
        int expectedProcessId,
        string policyText,
        byte[] keyBytes)
    {
        var gameExited = false;
        try
        {
            // The result picks between HandshakeFirstLaunchTimeout and HandshakeTimeout, and that
            // single deadline covers the connection, re-hash, writes and acknowledgement read.
            var firstLaunch = IsFirstLaunchAfterSiderChange(integrityHandle, integrity);
            using var timeout = new CancellationTokenSource(firstLaunch
                ? HandshakeFirstLaunchTimeout
                : HandshakeTimeout);
            if (firstLaunch)
            {
                LogRuntime($"TWS: первый запуск с изменённым Sider для '{productSlug}'; таймаут {(int)HandshakeFirstLaunchTimeout.TotalSeconds}");
            }

            if (gameProcess is not null)
            {
                // The continuation runs only when the wait completes normally. If the shared
                // timeout cancels it first, gameExited stays false, so the catch block can tell an
                // exited game apart from a plain timeout.
                _ = gameProcess.WaitForExitAsync(timeout.Token)
                    .ContinueWith(_ => gameExited = true, CancellationToken.None, TaskContinuationOptions.OnlyOnRanToCompletion, TaskScheduler.Default);
            }

            await pipe.WaitForConnectionAsync(timeout.Token);
            // The pipe is rejected if the OS call fails or the connected client's process id
            // differs from expectedProcessId. This happens before anything secret is written.
            if (!GetNamedPipeClientProcessId(pipe.SafePipeHandle, out var clientPid)
                || (int)clientPid != expectedProcessId)
            {
                LogRuntime($"TWS: превышен таймаут рукопожатия для '{productSlug}'; pid {expectedProcessId} не совпал с pid получателя {clientPid}");
                RecordSecurityEvent("handshake_pid_mismatch");
                FlushSecurityEventsInBackground();
                return "Не удалось подготовить защиту ассетов.";
            }

            string finalHash;
            try
            {
                // The file is re-hashed through the still-open integrityHandle right before the
                // key is released, so the bytes checked are the ones present at send time.
                finalHash = await ComputeSha256HexAsync(integrityHandle, timeout.Token);
            }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException)
            {
                LogRuntime($"{integrity.FailReason} Продукт '{productSlug}' не запущен: не удалось пере-хешировать файл перед отправкой в Sider: {ex.Message}.");
                // Read failures on the handle return the integrity failure reason instead of the
                // generic protocol message from the outer catch.
                return integrity.FailReason;
            }

            if (!integrity.TrustedHashes.Contains(finalHash))
            {
                LogRuntime($"{integrity.FailReason} Продукт '{productSlug}' не запущен: файл '{integrityHandle.Name}' не совпал с доверенным хешем Sider ({finalHash}).");
                RecordSecurityEvent(integrity.EventType, integrity.Artifact, finalHash);
                FlushSecurityEventsInBackground();
                return integrity.FailReason;
            }

            var policyBytes = Encoding.UTF8.GetBytes(policyText);
            // Frame layout: an Int32 value 2, an Int32 key length, the key bytes, an Int32 policy
            // byte length, then the UTF-8 policy. With a 32-byte key and the policy "abc", that is
            // 4+4+32+4+3 = 47 bytes. BitConverter uses machine byte order.
            await pipe.WriteAsync(BitConverter.GetBytes(2), timeout.Token);
            await pipe.WriteAsync(BitConverter.GetBytes(keyBytes.Length), timeout.Token);
            await pipe.WriteAsync(keyBytes, timeout.Token);
            await pipe.WriteAsync(BitConverter.GetBytes(policyBytes.Length), timeout.Token);
            await pipe.WriteAsync(policyBytes, timeout.Token);
            await pipe.FlushAsync(timeout.Token);
            var ack = new byte[1];
            // Acceptance requires exactly one byte with value 1. A read of 0 bytes, meaning the
            // client closed the pipe, or any other byte value counts as rejection.
            var read = await pipe.ReadAsync(ack, timeout.Token);
            var ready = read == 1 && ack[0] == 1;
            LogRuntime(ready
                ? $"TWS: Sider принял Runtime Policy для '{productSlug}'."
                : $"TWS: Sider отклонил Runtime Policy для '{productSlug}': получено {read}");
            if (ready)
            {
                // The launch is remembered only after acceptance. A rejected or timed-out
                // handshake leaves the stored state unchanged for the next first-launch check.
                RememberSiderLaunch(integrityHandle, integrity);
            }
            return ready ? null : "Не удалось подготовить защиту ассетов.";
        }
        catch (Exception ex) when (ex is OperationCanceledException or IOException)
        {
            // Message precedence is game exit first, then timeout, then I/O protocol error.
            var message = gameExited ? "Таймаут рукопожатия Sider: процесс завершился без ответа." : ex is OperationCanceledException ? "Таймаут рукопожатия Sider." : "Ошибка протокола Sider.";
            LogRuntime($"TWS: {message} Продукт '{productSlug}' не запущен: {ex.Message}.");
            return message;
        }
        finally
        {
            // Runs on every path, including early returns and exceptions, so the caller's keyBytes
            // array is always cleared and cannot be reused after this call.
            CryptographicOperations.ZeroMemory(keyBytes);
        }
    }

    private async Task EnsureModStateAsync(ProductDetails product, ModSummary mod, IProgress<ProductOperationProgress>? progress, CancellationToken cancellationToken)
    {
        await EnsureSessionAuthorizationAsync(cancellationToken);
        var markers = ReadModMarkers(product);
        var marker = markers.FirstOrDefault(m => m.ModId == mod.Id);
        if (marker is not null)
        {
            // A permanent flag on either the stored marker or the mod summary blocks disabling. A
            // mod with no marker is skipped entirely, with no lease and no state change.
            if (marker.Permanent || mod.IsPermanent)
            {
                throw new InvalidOperationException("Постоянная модификация не может быть временно отключена.");
            }
            // Lock order is the product mutation lease, then the per-mod operation lock. The lease
            // lives until the method returns.
            using var stateLease = await AcquireProductMutationAsync(product, "Обновление состояния модификации", cancellationToken);
            var runtimeState = GetOrCreateModState(product, mod);
            SetModDesiredAction(product, mod, false);
            var modOperationLock = GetModOperationLock(runtimeState.AccessId, mod.Id, mod.Version);
            await modOperationLock.WaitAsync(cancellationToken);
            using var opCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            var storageBefore = CaptureModStorageSnapshot(product, mod);
            try
            {
                lock (_stateLock)
                {
                    // Stale cancel and pause flags from an earlier run on this QueueId are
                    // cleared, so they cannot misclassify this run's cancellation.
                    _cancelledQueueOperations.Remove(runtimeState.QueueId);
                    _manuallyPausedQueueOperations.Remove(runtimeState.QueueId);
                    _activeQueueOperations[runtimeState.QueueId] = opCts;
                    // The resume delegate reruns this whole method without progress reporting. It
                    // is removed only on success, so a paused or failed run can still be resumed.
                    _resumeQueueOperations[runtimeState.QueueId] = CancellationToken =>
                        EnsureModStateAsync(product, mod, null, CancellationToken);
                }

                // The Queued state is shown only when the cached package is invalid, meaning a
                // download is actually needed.
                if (!IsModPackageCacheValid(product, mod))
                {
                    UpdateModState(product, mod, ModOperationLocalState.Queued, runtimeState.DownloadedBytes, runtimeState.TotalBytes, runtimeState.CurrentFile);
                }

                var cacheDir = await EnsureModPackageAsync(product, mod, progress, opCts.Token);
                UpdateModState(product, mod, ModOperationLocalState.Installing, runtimeState.TotalBytes, runtimeState.TotalBytes, "Подготовка...");

                var payloadDir = FindPayloadDirectory(cacheDir, ModPackageFolders.ModPayloadDirectory);
                var targetRoot = GetModTargetRoot(product, marker.TargetKind);
                // Copy progress is reported in the 82–99 range of the Installing stage.
                var copied = CopyPayload(payloadDir, targetRoot, opCts.Token, progress, ProductOperationStage.Installing, 82, 99);
                var markerFileSizeBefore = GetModMarkerFileSize(product);
                SaveModMarker(product, marker with {
                    Enabled = false,
                    Files = copied.Files,
                    InstalledAt = DateTimeOffset.UtcNow
                });
                // Only the addon target counts copied bytes as storage growth; other targets count
                // only the marker file change. For example, if the marker grows from 1,000 to
                // 1,240 bytes and TargetDeltaBytes is 5,000, addon applies 5,240 and other kinds
                // apply 240.
                var markerSizeDelta = GetModMarkerFileSize(product) - markerFileSizeBefore;
                ApplyModStorageDelta(
                    product,
                    storageBefore,
                    CaptureModStorageSnapshot(product, mod),
                    string.Equals(marker.TargetKind, "addon", StringComparison.OrdinalIgnoreCase)
                        ? copied.TargetDeltaBytes + markerSizeDelta
                        : markerSizeDelta);

                UpdateModState(product, mod, ModOperationLocalState.Installed, runtimeState.TotalBytes, runtimeState.TotalBytes, "Готово");

                lock (_stateLock)
                {
                    _resumeQueueOperations.Remove(runtimeState.QueueId);
                }
            }
            catch (OperationCanceledException)
            {
                bool wasCancelled;
                lock (_stateLock)
                {
                    wasCancelled = _cancelledQueueOperations.Remove(runtimeState.QueueId);
                }

                var currentState = GetModRuntimeState(product, mod) ?? runtimeState;
                // An explicit cancel resets to Idle with 0 bytes. Any other cancellation, such as
                // a pause, keeps the downloaded byte count as Paused.
                UpdateModState(product, mod, wasCancelled ? ModOperationLocalState.Idle : ModOperationLocalState.Paused,
                    wasCancelled ? 0 : currentState.DownloadedBytes, runtimeState.TotalBytes);
                throw;
            }
            catch (DownloadRetryExhaustedException ex)
            {
                var currentState = GetModRuntimeState(product, mod) ?? runtimeState;
                UpdateModState(product, mod, ModOperationLocalState.Paused,
                    currentState.DownloadedBytes, runtimeState.TotalBytes, currentState.CurrentFile, 0d, ex.Message);
                throw;
            }
            catch (Exception ex)
            {
                var currentState = GetModRuntimeState(product, mod) ?? runtimeState;
                UpdateModState(product, mod, ModOperationLocalState.Failed,
                    currentState.DownloadedBytes, runtimeState.TotalBytes, currentState.CurrentFile, 0d, ex.Message);
                throw;
            }
            finally
            {
                lock (_stateLock)
                {
                    // The entry is removed only if it still holds this run's token source. This
                    // keeps a newer run that registered under the same QueueId from being
                    // unregistered.
                    if (_activeQueueOperations.TryGetValue(runtimeState.QueueId, out var activeOpCts) && activeOpCts == opCts)
                    {
                        _activeQueueOperations.Remove(runtimeState.QueueId);
                    }
                }
                modOperationLock.Release();
            }
        }
    }
}
