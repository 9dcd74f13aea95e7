/*
 * Downloads one byte range (a chunk) of a multi-chunk transfer over HTTP and writes it into the
 * shared destination file at that chunk's offset. It resumes from the byte count the runtime
 * already holds for the chunk and requests only the rest. Status codes become source-changed,
 * range-unsupported or retryable exceptions, and the caller is signalled through the supplied
 * callbacks before each throw. While streaming, it writes each buffer, advances the runtime's
 * count, reports progress and flushes a durable checkpoint by size or time, once more at the end,
 * and again on failure before rethrowing.
 */
using System.Buffers;
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using Microsoft.Win32;
using RenriDex.Core.Contracts;

namespace RenriDex.Infrastructure.Runtime;

public sealed partial class LaravelProductOperationService :
    IProductOperationService,
    IProductUpdateService,
    IDownloadService,
    IDisposable
{
    private async Task DownloadChunkAsync(
        System.Net.Http.HttpClient httpClient,
        Uri url,
        MultiChunkRuntime runtime,
        int chunkIndex,
        ChunkPartState chunk,
        DownloadSourceState? sourceState,
        CancellationToken cancellationToken,
        Action signalSourceChanged,
        long expectedSize,
        Action signalRangeUnsupported,
        string destination,
        Action<ResilientDownloadProgress> reportProgress,
        SemaphoreSlim checkpointGate,
        Action persistCheckpoint)
    {
        // Resumes after bytes already saved: a chunk starting at 1,000,000 with 250,000 bytes
        // counted requests from 1,250,000.
        var startPosition = chunk.Start + runtime.GetCurrentBytes(chunkIndex);
        // Range header ends are inclusive, so an EndExclusive of 2,000,000 becomes
        // bytes=1,250,000-1,999,999.
        var expectedEnd = chunk.EndExclusive - 1;
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        // Asks for no content encoding, so the bytes read match file offsets one to one.
        request.Headers.AcceptEncoding.Add(new StringWithQualityHeaderValue("identity"));
        request.Headers.Range = new RangeHeaderValue(startPosition, expectedEnd);
        ApplyIfRange(request, sourceState);

        using var response = await SendWithHeaderTimeoutAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken)
            .ConfigureAwait(false);

        // A 412 is only read as a changed source when source state was supplied; the caller is
        // signalled before the throw.
        if (sourceState is not null &&
            response.StatusCode == HttpStatusCode.PreconditionFailed)
        {
            signalSourceChanged();
            throw new DownloadSourceChangedException(
                "Launcher's download source changed mid-transfer.");
        }
        if (response.StatusCode == HttpStatusCode.OK)
        {
            // The server replied with the full file instead of the requested
            // range.
            if (!LooksLikeArchiveBody(response, expectedSize))
            {
                throw new RetryableDownloadException(
                    "Download server returned an unexpected response for the requested range.",
                    retryAfter: TimeSpan.FromSeconds(5));
            }

            // When source state exists, the full response is checked against it first, before the
            // range failure is signalled.
            if (sourceState is not null)
                EnsureDownloadSourceMatches(response, sourceState);

            signalRangeUnsupported();
            throw new MultiChunkRangeNotSupportedException();
        }
        // With known source state, an unsatisfiable range is taken as a changed file; without it,
        // as no range support.
        if (response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
        {
            if (sourceState is not null)
            {
                signalSourceChanged();
                throw new DownloadSourceChangedException(
                    "Launcher's download source changed mid-transfer.");
            }
            signalRangeUnsupported();
            throw new MultiChunkRangeNotSupportedException();
        }
        // These statuses are retried with the server's requested delay.
        if (IsRefreshableDownloadStatus(response.StatusCode))
        {
            throw new RetryableDownloadException(
                $"CDN edge returned {(int)response.StatusCode}; re-resolving a healthy edge.",
                retryAfter: GetServerRetryDelay(response));
        }
        // Any other non-success status throws here.
        response.EnsureSuccessStatusCode();
        // The partial response is validated before any byte reaches the file.
        ValidateChunkResponse(response, startPosition, expectedEnd, expectedSize);

        Stream body;
        try
        {
            body = await response.Content.ReadAsStreamAsync(cancellationToken)
                .ConfigureAwait(false);
        }
        catch (IOException exception)
        {
            throw new RetryableDownloadException(
                "Download connection was interrupted while starting a chunk transfer.",
                cause: exception);
        }

        // FileMode.Open needs the file to exist already, and FileShare.ReadWrite lets other chunks
        // write the same file at the same time.
        await using (body)
        await using (var destinationStream = await OpenDownloadFileAsync(
                destination,
                FileMode.Open,
                FileAccess.Write,
                FileShare.ReadWrite,
                DownloadBufferSize,
                FileOptions.RandomAccess | FileOptions.Asynchronous,
                cancellationToken).ConfigureAwait(false))
        {
            // Seeks to the resume point so this chunk only writes inside its own range.
            destinationStream.Position = startPosition;
            // The rented buffer may be larger than requested; reads use its real length and it is
            // returned in the finally block.
            var buffer = ArrayPool<byte>.Shared.Rent(DownloadBufferSize);
            var checkpointTimer = Stopwatch.StartNew();
            var chunkUnflushedBytes = 0L;
            // Linked so that either the caller's token or the per-read inactivity timer cancels a
            // read.
            using var readActivity = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            try
            {
                while (runtime.GetCurrentBytes(chunkIndex) < chunk.Length)
                {
                    // Caps each read at the chunk's remaining bytes, so with 3,000 left and a
                    // larger buffer only 3,000 are read and nothing spills into the next chunk.
                    var toRead = (int)Math.Min(buffer.Length, chunk.Length - runtime.GetCurrentBytes(chunkIndex));
                    int read;
                    // The inactivity timer is armed per read and disarmed afterwards, so time
                    // spent writing or checkpointing never counts as a stall.
                    readActivity.CancelAfter(DownloadInactivityTimeout);
                    try
                    {
                        read = await body.ReadAsync(buffer.AsMemory(0, toRead), readActivity.Token)
                            .ConfigureAwait(false);
                    }
                    catch (OperationCanceledException exception) when (!cancellationToken.IsCancellationRequested)
                    {
                        // Reached only when the caller did not cancel, so the cancellation came
                        // from the inactivity timer.
                        throw new RetryableDownloadException(
                            $"Download stalled for over {DownloadInactivityTimeout.TotalSeconds:0}s without received bytes.",
                            cause: exception);
                    }
                    catch (IOException exception)
                    {
                        throw new RetryableDownloadException(
                            "Download connection was interrupted while transferring a chunk.",
                            cause: exception);
                    }
                    finally
                    {
                        readActivity.CancelAfter(Timeout.InfiniteTimeSpan);
                    }
                    // Zero bytes means the stream ended before the range was complete.
                    if (read == 0)
                    {
                        throw new RetryableDownloadException(
                            "Download connection closed before this chunk's byte range was complete.");
                    }
                    await destinationStream.WriteAsync(buffer.AsMemory(0, read), cancellationToken)
                        .ConfigureAwait(false);
                    // The count advances only after the write, so it never claims bytes that are
                    // not in the file.
                    runtime.AddBytes(chunkIndex, read);
                    chunkUnflushedBytes += read;
                    // The chunk's first bytes, and its first after each checkpoint, show at once.
                    runtime.Report(reportProgress, force: chunkUnflushedBytes == read);

                    // Checkpoints after enough bytes or enough time, whichever comes first.
                    if (chunkUnflushedBytes >= DurableCheckpointBytes ||
                        checkpointTimer.Elapsed >= DurableCheckpointInterval)
                    {
                        await FlushChunkCheckpointAsync(
                                destination,
                                destinationStream,
                                chunkIndex,
                                runtime,
                                checkpointGate,
                                persistCheckpoint,
                                cancellationToken)
                            .ConfigureAwait(false);
                        chunkUnflushedBytes = 0;
                        checkpointTimer.Restart();
                    }
                }

                // A final checkpoint records the completed chunk.
                await FlushChunkCheckpointAsync(
                        destination,
                        destinationStream,
                        chunkIndex,
                        runtime,
                        checkpointGate,
                        persistCheckpoint,
                        cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                try
                {
                    // On any failure, progress so far is flushed with no token so it is saved even
                    // after cancellation; flush errors are dropped so the original exception
                    // propagates.
                    await FlushChunkCheckpointAsync(
                            destination,
                            destinationStream,
                            chunkIndex,
                            runtime,
                            checkpointGate,
                            persistCheckpoint,
                            CancellationToken.None)
                        .ConfigureAwait(false);
                }
                catch
                {
                }

                // Rethrows the original exception with its stack trace kept.
                ExceptionDispatchInfo.Capture(exception).Throw();
            }
            finally
            {
                // Returned on every path, including failures.
                ArrayPool<byte>.Shared.Return(buffer);
            }
        }
    }
}
