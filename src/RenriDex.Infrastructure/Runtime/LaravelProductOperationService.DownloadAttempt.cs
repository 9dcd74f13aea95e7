/*
 * Runs one HTTP attempt to download an archive into a destination file, resuming from the bytes
 * already on disk when it can. It builds a GET with an open-ended Range and any saved source
 * state, then turns status codes into exceptions: a changed source, a refreshable status, an
 * unusable offset, or a 200 that ignored the Range. Only after those checks does it stream the
 * body to the file under an inactivity watchdog. While streaming it reports progress and flushes
 * durable checkpoints by byte count or elapsed time, and on any failure it tries one last flush
 * and checkpoint before rethrowing.
 */
using System.Buffers;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using RenriDex.Core.Contracts;

namespace RenriDex.Infrastructure.Runtime;

public sealed partial class LaravelProductOperationService : IProductOperationService, IProductUpdateService, IDownloadService, IDisposable
{
    private async Task DownloadAttemptAsync(
        Uri url,
        string destination,
        long expectedSize,
        string expectedSha256,
        Action<ResilientDownloadProgress> reportProgress,
        Action persistCheckpoint,
        CancellationToken cancellationToken
    )
    {
        // partialLength is the resume offset; zero means a fresh transfer, so no Range header is
        // sent.
        var partialLength = GetDownloadFileLength(destination);
        var sourceState = TryReadDownloadSourceState(destination, expectedSize, expectedSha256);
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        // Asking for identity encoding keeps the body as raw archive bytes, so file offsets line
        // up with Range offsets and with expectedSize.
        request.Headers.AcceptEncoding.Add(new StringWithQualityHeaderValue("identity"));

        if (partialLength > 0)
        {
            // An open-ended range asks for everything from the offset on; 1048576 bytes on disk
            // requests bytes 1048576 through the end.
            request.Headers.Range = new RangeHeaderValue(partialLength, null);
            ApplyIfRange(request, sourceState);
        }

        // ResponseHeadersRead returns as soon as headers arrive, so the body is read later in the
        // loop under its own watchdog.
        using var response = await SendWithHeaderTimeoutAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken
        ).ConfigureAwait(false);

        // A 412 is treated as a changed source only when saved source state exists.
        if (sourceState is not null && response.StatusCode == HttpStatusCode.PreconditionFailed)
        {
            throw new DownloadSourceChangedException(
                "O arquivo disponível mudou durante a continuação. O launcher recomeçará do ponto inicial."
            );
        }

        if (IsRefreshableDownloadStatus(response.StatusCode))
        {
            throw new RetryableDownloadException(
                $"A CDN recusou a URL assinada (HTTP {(int)response.StatusCode}). Solicitando uma nova autorização.",
                GetServerRetryDelay(response)
            );
        }

        // The partial file is reset before throwing, so the next attempt starts at byte zero.
        if (response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
        {
            // Restart the transfer from byte zero instead of retrying an unusable offset.
            ResetDownloadFile(destination);
            throw new RetryableDownloadException(
                "Intervalo de bytes inválido para arquivo autoritativo. Reiniciando a transferência desse índice."
            );
        }

        // Any other non-success status throws here and is not wrapped as retryable by this method.
        response.EnsureSuccessStatusCode();
        // A 200 to a ranged request whose body does not look like the expected archive is retried
        // after five seconds, and the partial file is left untouched.
        if (partialLength > 0
            && response.StatusCode == HttpStatusCode.OK
            && !LooksLikeArchiveBody(response, expectedSize)
        ) {
            throw new RetryableDownloadException(
                "CDN não processou o Range; aguardando propagação do arquivo.",
                TimeSpan.FromSeconds(5)
            );
        }

        if (partialLength > 0
            && sourceState is not null
            && response.StatusCode == HttpStatusCode.OK
        ) {
            // A ranged request answered with a full 200 body cannot be appended
            // to the existing prefix, so the bound source is dropped as well.
            ResetDownloadFile(destination);
            sourceState = null;
        }

        // initialLength is the offset where writing starts; zero while bytes exist on disk means
        // the response restarts the file, so the prefix and its state are dropped.
        var initialLength = ValidateDownloadResponse(response, partialLength, expectedSize);
        if (initialLength == 0 && partialLength > 0)
        {
            ResetDownloadFile(destination);
            sourceState = null;
        }

        // After a fresh start or a reset, state is captured from this response so a later attempt
        // can resume against the same source.
        if (sourceState is null)
        {
            CaptureDownloadSourceState(destination, expectedSize, expectedSha256, response);
        }

        Stream responseStream;
        try
        {
            responseStream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (IOException fault)
        {
            // A failure to open the body becomes retryable with no server delay, keeping the
            // original error as the inner exception.
            throw new RetryableDownloadException("Não foi possível abrir o fluxo HTTP do arquivo.", null, fault);
        }

        await using var source = responseStream;
        // OpenOrCreate keeps existing bytes, so positioning at initialLength appends to the kept
        // prefix.
        await using var file = await OpenDownloadFileAsync(
            destination,
            FileMode.OpenOrCreate,
            FileAccess.Write,
            FileShare.Read,
            DownloadBufferSize,
            FileOptions.SequentialScan | FileOptions.Asynchronous,
            cancellationToken
        ).ConfigureAwait(false);

        if (initialLength == 0)
        {
            // Truncating on a start from zero removes stale bytes that would otherwise survive
            // past the new data.
            file.SetLength(0);
        }

        file.Position = initialLength;
        // The pool may hand back a larger array, so every read is limited to DownloadBufferSize.
        var buffer = ArrayPool<byte>.Shared.Rent(DownloadBufferSize);
        var sinceStart = Stopwatch.StartNew();
        var sinceCheckpoint = Stopwatch.StartNew();
        var sinceLastProgress = Stopwatch.StartNew();
        var bytesWritten = 0L;
        var bytesSinceCheckpoint = 0L;
        // Linking lets caller cancellation reach the read, while the timer cancels only this
        // source.
        using var inactivityCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        try
        {
            try
            {
                // The loop stops exactly at expectedSize, because the overrun check below never
                // lets Position pass it.
                while (file.Position < expectedSize)
                {
                    inactivityCts.CancelAfter(DownloadInactivityTimeout);
                    int bytesRead;
                    try
                    {
                        try
                        {
                            // The header timeout ends at HttpClient.SendAsync.
                            // Body reads still need a watchdog because a CDN or
                            // firewall can keep headers alive while silently
                            // stalling the archive stream.
                            bytesRead = await source.ReadAsync(buffer.AsMemory(0, DownloadBufferSize), inactivityCts.Token).ConfigureAwait(false);
                        }
                        catch (OperationCanceledException fault) when (!cancellationToken.IsCancellationRequested)
                        {
                            // Cancellation while the caller's token is not cancelled can only come
                            // from the inactivity timer, so it is retried; caller cancellation
                            // propagates unchanged.
                            throw new RetryableDownloadException(
                                $"Conexão sem dados por {DownloadInactivityTimeout.TotalSeconds:0}s; retomando pelo último checkpoint.",
                                null,
                                fault
                            );
                        }
                        catch (IOException fault)
                        {
                            throw new RetryableDownloadException("O fluxo HTTP foi interrompido antes do fim do arquivo.", null, fault);
                        }
                    }
                    finally
                    {
                        // Do not leave a timer running between chunks.
                        inactivityCts.CancelAfter(Timeout.InfiniteTimeSpan);
                    }

                    // A zero-byte read before expectedSize means the server closed the stream
                    // early.
                    if (bytesRead == 0)
                    {
                        throw new RetryableDownloadException("A transferência terminou antes do tamanho esperado.");
                    }

                    // With expectedSize 100, Position 90 and bytesRead 20, 90 > 80 rejects the
                    // chunk before any write; this exception is not the retryable type.
                    if (file.Position > expectedSize - bytesRead)
                    {
                        throw new InvalidDataException("O arquivo excedeu o tamanho declarado pelo catálogo.");
                    }

                    await file.WriteAsync(buffer.AsMemory(0, bytesRead), cancellationToken).ConfigureAwait(false);
                    bytesWritten += bytesRead;
                    bytesSinceCheckpoint += bytesRead;
                    // Speed counts only this attempt's bytes and divides by at least 0.1 s, so
                    // 65536 bytes after 0.01 s report 655360 bytes per second rather than a huge
                    // value.
                    var speed = bytesWritten / Math.Max(0.1, sinceStart.Elapsed.TotalSeconds);

                    // A checkpoint is due when either the byte threshold or the time threshold is
                    // reached, whichever comes first.
                    var shouldPersistCheckpoint = bytesSinceCheckpoint >= DurableCheckpointBytes
                        || sinceCheckpoint.Elapsed >= DurableCheckpointInterval;
                    if (shouldPersistCheckpoint
                        || sinceLastProgress.Elapsed >= DownloadProgressInterval
                        || file.Position == expectedSize
                        || bytesWritten == bytesRead // the transfer's first bytes show at once
                    ) {
                        // Position is reported rather than bytesWritten, so bytes kept from
                        // earlier attempts count toward progress.
                        reportProgress(new ResilientDownloadProgress(
                            file.Position,
                            speed,
                            0,
                            TimeSpan.Zero,
                            null,
                            null
                        ));
                        sinceLastProgress.Restart();
                    }

                    if (shouldPersistCheckpoint)
                    {
                        await FlushDownloadCheckpointAsync(
                            file,
                            persistCheckpoint,
                            cancellationToken
                        ).ConfigureAwait(false);
                        bytesSinceCheckpoint = 0L;
                        sinceCheckpoint.Restart();
                    }
                }

                // A final flush and checkpoint is needed because the last chunk may not have
                // crossed either threshold.
                await FlushDownloadCheckpointAsync(
                    file,
                    persistCheckpoint,
                    cancellationToken
                ).ConfigureAwait(false);
            }
            catch (Exception)
            {
                try
                {
                    // CancellationToken.None lets the flush run even after caller cancellation;
                    // Flush(true) also asks the OS to write the data through to disk before the
                    // checkpoint is saved.
                    await file.FlushAsync(CancellationToken.None).ConfigureAwait(false);
                    file.Flush(true);
                    TryPersistDownloadCheckpoint(persistCheckpoint);
                }
                catch
                {
                    // The original failure is more useful to retry decisions.
                }

                // A bare throw rethrows the original exception with its stack trace.
                throw;
            }
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }
}
