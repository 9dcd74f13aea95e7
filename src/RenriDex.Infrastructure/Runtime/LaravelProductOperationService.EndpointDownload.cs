/*
 * Downloads a file into a destination path by running one concurrent task per chunk, with all
 * tasks sharing a runtime progress tracker, a linked cancellation source and a one-slot checkpoint
 * semaphore. The chunk state is saved and the file is created before any task starts. If a task
 * reports that ranges are unsupported or the source changed, the whole group is cancelled. Once
 * every task has settled, that failure is raised as a dedicated exception. On success, a final
 * checkpoint is written, and the byte total must match the expected size.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using RenriDex.Core;
using RenriDex.Core.Contracts;
using SixLabors.ImageSharp;

namespace RenriDex.Infrastructure.Runtime;

public sealed partial class LaravelProductOperationService : IProductOperationService, IProductUpdateService, IDownloadService, IDisposable
{
    private async Task DownloadFileWithEndpointsAsync(
        string destination,
        long expectedSize,
        string expectedSha256,
        DownloadSourceState sourceState,
        Func<CancellationToken, Task<PreparedDownloadDto>> prepareDownload,
        Action<ResilientDownloadProgress>? reportProgress,
        Action? persistCheckpoint,
        CancellationToken cancellationToken,
        ChunkDownloadState? savedState,
        int chunkCount)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        // Used only when no saved state exists. The length is capped so a longer file never counts
        // as extra progress: a 1200-byte file with expectedSize 1000 gives 1000.
        var initialCurrentBytes = Math.Min(GetDownloadFileLength(destination), expectedSize);
        var state = savedState ?? CreateChunkState(expectedSize, expectedSha256, chunkCount, initialCurrentBytes);
        // State is persisted before any bytes are fetched, so a crash can resume from it.
        SaveChunkStateAtomic(destination, state);
        // OpenOrCreate ensures the file exists for the chunk writers. The handle is flushed and
        // closed right away.
        using (var handle = await OpenDownloadFileAsync(
                   destination,
                   FileMode.OpenOrCreate,
                   FileAccess.Write,
                   FileShare.ReadWrite,
                   4096,
                   FileOptions.WriteThrough,
                   cancellationToken).ConfigureAwait(false))
        {
            handle.Flush(flushToDisk: true);
        }
        var runtime = new MultiChunkRuntime(state);
        using var groupCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var checkpointGate = new SemaphoreSlim(1, 1);
        // These int flags are set with Interlocked by the chunk callbacks and read with Volatile
        // after the tasks stop.
        var rangeUnsupported = 0;
        var sourceChanged = 0;
        var chunkTasks = state.Chunks.Select((chunk, index) => DownloadMultiChunkAsync(
            destination,
            sourceState,
            chunk,
            runtime,
            prepareDownload,
            checkpointGate,
            groupCancellation,
            () => { _ = Interlocked.Exchange(ref rangeUnsupported, 1); groupCancellation.Cancel(); },
            () => { _ = Interlocked.Exchange(ref sourceChanged, 1); groupCancellation.Cancel(); },
            reportProgress,
            persistCheckpoint,
            cancellationToken)).ToArray();
        try
        {
            var remaining = chunkTasks.ToList();
            while (remaining.Count > 0)
            {
                // Awaiting tasks as they finish surfaces the first fault at once, rather than
                // after every chunk ends.
                var completed = await Task.WhenAny(remaining).ConfigureAwait(false);
                remaining.Remove(completed);
                await completed.ConfigureAwait(false);
            }
        }
        catch
        {
            groupCancellation.Cancel();
            // Sibling tasks are awaited so none are still writing when the error propagates. Their
            // own exceptions are discarded.
            try { await Task.WhenAll(chunkTasks).ConfigureAwait(false); } catch { }
            // A source change takes precedence over a range failure. If the caller cancelled, the
            // original exception is rethrown instead.
            if (Volatile.Read(ref sourceChanged) != 0 && !cancellationToken.IsCancellationRequested)
            {
                throw new DownloadSourceChangedException(LaravelProductOperationStrings.OperationSourceChangedText());
            }
            if (Volatile.Read(ref rangeUnsupported) != 0 && !cancellationToken.IsCancellationRequested)
            {
                throw new MultiChunkRangeNotSupportedException();
            }
            throw;
        }
        finally
        {
            checkpointGate.Dispose();
        }
        // CancellationToken.None lets the final checkpoint be written even if the caller's token
        // is already cancelled.
        await SaveMultiChunkCheckpointAsync(destination, runtime, null, persistCheckpoint, CancellationToken.None).ConfigureAwait(false);
        if (runtime.TotalCurrentBytes != expectedSize)
        {
            throw new RetryableDownloadException(LaravelProductOperationStrings.RuntimeFileIncompleteText());
        }

        // Math.Max keeps the divisor at least one second, so a very short run never divides by
        // zero.
        LogRuntime($"Multi-Chunk download complete {Path.GetFileName(destination)}: {state.Chunks.Count} Chunks, bytes={runtime.RunBytes}, seconds={runtime.ElapsedSeconds:0}, KB/s={runtime.RunBytes / 1024.0 / Math.Max(1.0, runtime.ElapsedSeconds):0}");
        runtime.Report(reportProgress, force: true);
    }
}
