/*
 * Moves or copies an extracted product tree into its install folder, watches a launched game until
 * it exits, and opens files with retries while they are locked. MergeDirectoryAsync moves entries
 * and recurses only where a folder of the same name already exists, feeding an optional counter
 * for progress. CopyDirectoryWithRollbackAsync hands each top-level entry to tree and file helpers
 * that back up under backupRoot/tree through the shared transaction. MonitorLaunchedGameAsync runs
 * the heartbeat and entitlement watch beside the game, then on exit records early DLL-init
 * failures, stops those tasks and the Sider processes, and drops the session.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using RenriDex.Core.Contracts;
using RenriDex.Core.Models;

namespace RenriDex.Infrastructure.Runtime;

public sealed partial class LaravelProductOperationService : IProductOperationService, IProductUpdateService, IDownloadService, IDisposable
{
    /// <summary>
    /// Entries named optionFolder, compared case-insensitively, are skipped at every depth and stay
    /// in source. Existing files in destination that source does not contain are kept.
    /// </summary>
    private static async Task MergeDirectoryAsync(string source, string destination, string optionFolder, CancellationToken token, FileMoveCounter? counter = null, Action<double>? onProgress = null)
    {
        Directory.CreateDirectory(destination);

        foreach (var dir in Directory.EnumerateDirectories(source))
        {
            if (Path.GetFileName(dir).Equals(optionFolder, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var targetDir = Path.Combine(destination, Path.GetFileName(dir));
            // A plain file sitting at the folder's target name is deleted so the folder can be
            // moved there.
            if (File.Exists(targetDir))
            {
                await DeletePathRobustAsync(targetDir, token);
            }

            if (!Directory.Exists(targetDir))
            {
                // Files are counted before the move because afterwards dir no longer exists at
                // that path.
                var moved = counter != null ? CountFilesRecursive(dir) : 0;
                Directory.Move(dir, targetDir);
                if (counter != null)
                {
                    counter.Moved += moved;
                    ReportMergeProgress(counter, onProgress);
                }
            }
            else
            {
                // The target folder already exists, so the contents are merged into it rather than
                // replacing it.
                await MergeDirectoryAsync(dir, targetDir, optionFolder, token, counter, onProgress);
            }
        }

        foreach (var file in Directory.EnumerateFiles(source))
        {
            token.ThrowIfCancellationRequested();
            var target = Path.Combine(destination, Path.GetFileName(file));
            // Whatever occupies the target name, file or folder, is removed first because
            // File.Move without an overwrite flag throws when the target exists.
            if (Directory.Exists(target) || File.Exists(target))
            {
                await DeletePathRobustAsync(target, token);
            }

            File.Move(file, target);
            if (counter != null)
            {
                counter.Moved++;
                ReportMergeProgress(counter, onProgress);
            }
        }
    }

    /// <summary>
    /// Only top-level entries named optionFolder are skipped here. Each backup path mirrors the
    /// entry's name under backupRoot/tree.
    /// </summary>
    private static async Task CopyDirectoryWithRollbackAsync(string source, string destination, string optionFolder, string backupRoot, UpdateTransaction transaction, CancellationToken token, FileMoveCounter? counter = null, Action<double>? onProgress = null)
    {
        if (!Directory.Exists(source))
        {
            throw new DirectoryNotFoundException("Source folder not found.");
        }

        foreach (var dir in Directory.EnumerateDirectories(source))
        {
            if (Path.GetFileName(dir).Equals(optionFolder, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            await CopyTreeWithRollbackAsync(dir, Path.Combine(destination, Path.GetFileName(dir)), Path.Combine(backupRoot, "tree", Path.GetFileName(dir)), transaction, token, counter, onProgress);
        }

        foreach (var file in Directory.EnumerateFiles(source))
        {
            await CopyFileWithRollbackAsync(file, Path.Combine(destination, Path.GetFileName(file)), Path.Combine(backupRoot, "tree", Path.GetFileName(file)), transaction, token, counter, onProgress);
        }
    }

    private async Task MonitorLaunchedGameAsync(long accessId, ProductLaunchSession session)
    {
        using var cts = new CancellationTokenSource();
        // Both helpers run only when the session has a content key pipe; otherwise completed tasks
        // stand in, so the later awaits return at once.
        var heartbeat = session.ContentKeyPipe != null ? RunContentKeyHeartbeatAsync(session.ContentKeyPipe, cts.Token) : Task.CompletedTask;
        var watchdog = session.ContentKeyPipe != null ? RunServerEntitlementWatchAsync(accessId, cts) : Task.CompletedTask;
        var gameStopwatch = Stopwatch.StartNew();

        try
        {
            try
            {
                // Exceptions from waiting are swallowed so the cleanup in finally always runs.
                await session.Game.WaitForExitAsync();
            }
            catch
            {
            }
        }
        finally
        {
            try
            {
                LogRuntime($"RUNTIME {accessId} EXIT code={session.Game.ExitCode} totalSec={gameStopwatch.Elapsed.TotalSeconds:F1}");
                // Exit code 0xC0000142 within 2 minutes, e.g. after 30 seconds, raises Count by
                // one and stamps LastAt. Any exit after 2 minutes or more clears the record. A
                // quick exit with another code leaves it unchanged.
                if (session.Game.ExitCode == -1073741502 && gameStopwatch.Elapsed < TimeSpan.FromMinutes(2.0))
                {
                    var dllInitFailureState = ReadDllInitFailures();
                    SaveDllInitFailures(dllInitFailureState with
                    {
                        Count = dllInitFailureState.Count + 1,
                        LastAt = DateTimeOffset.UtcNow
                    });
                }
                else if (gameStopwatch.Elapsed >= TimeSpan.FromMinutes(2.0))
                {
                    ClearDllInitFailures();
                }

                if (session.Game.ExitCode == -1073741502)
                {
                    LogRuntime($"RUNTIME {accessId} exit 0xC0000142 diag: DirectXReady={GamePrerequisites.Inspect().DirectX} VcX64Ready={GamePrerequisites.Inspect().VcX64}");
                }
            }
            catch
            {
                // Failures while reading ExitCode or the failure store only produce this fallback
                // line.
                LogRuntime($"RUNTIME {accessId} EXIT finish-log failed, ranSec={gameStopwatch.Elapsed.TotalSeconds:F1}");
            }

            // Cancelling signals both background tasks to stop. Any exception they end with,
            // cancellation included, is swallowed.
            cts.Cancel();
            try
            {
                await heartbeat;
            }
            catch
            {
            }

            try
            {
                await watchdog;
            }
            catch
            {
            }

            await StopSiderProcessesAsync(session);
            lock (_stateLock)
            {
                // The entry is removed only if it still holds this session, so a newer launch
                // under the same accessId stays registered.
                if (_launchSessions.TryGetValue(accessId, out var current) && ReferenceEquals(current, session))
                {
                    _launchSessions.Remove(accessId);
                }
            }

            // The session's processes and pipe are disposed last, after every step that reads
            // them.
            session.Game.Dispose();
            session.Sider?.Dispose();
            session.ContentKeyPipe?.Dispose();
        }
    }

    private static async Task<FileStream> OpenLockedFileStreamAsync(string path, FileMode mode, FileAccess access, FileShare share, int bufferSize, FileOptions options, CancellationToken cancellationToken = default)
    {
        // A lock error before the last of LockedFileOpenAttempts waits LockedFileOpenDelay and
        // retries. On the last attempt it becomes a RetryableDownloadException with a 5 second
        // hint. Other IOExceptions propagate at once, and cancellation during the delay throws.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                return new FileStream(path, mode, access, share, bufferSize, options);
            }
            catch (IOException exception) when (IsFileLockedError(exception) && attempt < LockedFileOpenAttempts)
            {
            }
            catch (IOException exception) when (IsFileLockedError(exception))
            {
                throw new RetryableDownloadException("삭제", TimeSpan.FromSeconds(5.0), exception);
            }

            await Task.Delay(LockedFileOpenDelay, cancellationToken).ConfigureAwait(false);
        }
    }
}
