using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.RegularExpressions;
using RenriDex.Core.Models;

namespace RenriDex.Infrastructure.Runtime;

/// <summary>
/// The download engine: each package file is prepared with the server, fetched from the signed link it answers
/// over one connection or, for a large file, several, continued from what is on disk after a pause or a new
/// start, retried while the failures are passing, and checked against its SHA-256.
/// </summary>
public sealed partial class LaravelProductOperationService
{
    /// <summary>The manifest each product download of this run fetches its files by, by access id.</summary>
    private readonly Dictionary<long, ProductManifest> _downloadManifests = [];

    /// <summary>Downloads the product's files; a file that changed on the server restarts the download once, on the fresh manifest.</summary>
    private async Task DownloadProductFilesAsync(ProductDetails product, IProgress<ProductOperationProgress> progress, CancellationToken token)
    {
        var accessId = RequireManifest(product).AccessId;
        // The loop runs at most twice: on the second pass the filter is false and a further source
        // change reaches the caller.
        for (var restarted = false; ; restarted = true)
        {
            // The manifest is stored before the transfer starts because preparing each file reads
            // it from this dictionary; on a restart it is the refreshed one.
            lock (_stateLock)
            {
                _cancelledQueueOperations.Remove(accessId);
                _downloadManifests[accessId] = product.Manifest!;
            }

            try
            {
                await DownloadProductCoreAsync(product, progress, token);
                break;
            }
            catch (DownloadSourceChangedException exception) when (!restarted && !token.IsCancellationRequested)
            {
                LogRuntime($"Download {accessId}: {exception.Message}");
                product = await RefreshProductForOperationAsync(product, token);
            }
        }

        // A finished download is no longer resumable; its row stays in the queue until the user dismisses it.
        lock (_stateLock)
        {
            _resumeQueueOperations.Remove(accessId);
            _finishedQueueOperations.Add(accessId);
        }
    }

    /// <summary>Resumes a product download from the queue: the product is read again from the catalog.</summary>
    private async Task DownloadProductByAccessIdAsync(long accessId, IProgress<ProductOperationProgress> progress, CancellationToken token)
    {
        long productId;
        lock (_stateLock)
        {
            // A download can only resume for an access id that already has state.
            productId = _states.TryGetValue(accessId, out var state) ? state.ProductId : throw new InvalidOperationException(Runtime.IT.Strings.ChooseInstallLocationFirst());
        }

        await DownloadProductAsync(await _catalog.GetProductAsync(productId, token), progress, token);
    }

    /// <summary>Prepares one file of the product download in progress, with the session's current bearer token.</summary>
    private Task<PreparedDownloadDto> PrepareDownloadWithFreshTokenAsync(long accessId, string fileName, CancellationToken token)
    {
        ProductManifest manifest;
        string downloadRoot;
        lock (_stateLock)
        {
            // Both lookups throw when no download of this access id is in progress; First throws
            // for a file name that is not in the manifest.
            manifest = _downloadManifests[accessId];
            downloadRoot = GetDownloadRoot(_states[accessId]);
        }

        return PrepareProductDownloadAsync(manifest, manifest.Files.First(file => file.FileName == fileName), SafeCombine(downloadRoot, fileName), token);
    }

    private sealed record DownloadSessionLease(string SessionId, string Identity);

    /// <summary>
    /// The download session of a file, kept beside it while it downloads. A lease for another identity of the
    /// file (the server changed it) means the partial copy belongs to the old file: it is discarded.
    /// </summary>
    private async Task<string> GetOrCreateDownloadSessionIdAsync(string destination, string identity, CancellationToken token)
    {
        var path = destination + ra.aaw.CY();
        try
        {
            // A lease with another identity means the partial copy belongs to the old file; it is
            // discarded and a new session is written.
            if (File.Exists(path) && JsonSerializer.Deserialize<DownloadSessionLease>(await File.ReadAllTextAsync(path, token), _json) is { } lease)
            {
                if (lease.Identity == identity)
                {
                    return lease.SessionId;
                }

                LogRuntime($"{Path.GetFileName(destination)}: {LaravelProductOperationStrings.OperationSourceChangedText()}");
                DeleteStaleDownloadIdentity(destination);
            }
        }
        catch (JsonException)
        {
            // An unreadable lease is deleted and replaced by a new one.
            DeleteDownloadSessionLease(destination);
        }

        var created = new DownloadSessionLease(Guid.NewGuid().ToString("N"), identity);
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        // Written to a temporary file and moved over, so a reader never finds half a lease.
        var temporaryPath = path + Runtime.IT.Strings.TemporarySuffix();
        await File.WriteAllTextAsync(temporaryPath, JsonSerializer.Serialize(created, _json), token);
        File.Move(temporaryPath, path, overwrite: true);
        return created.SessionId;
    }

    /// <summary>
    /// Fetches a file until it is complete: over several connections when it is large enough and the server
    /// honours ranges, else over one; passing failures are retried (a refused link is prepared again), a
    /// source that changed under the same identity restarts the file, and an identity the server no longer
    /// has ends the transfer for the caller to read the manifest again.
    /// </summary>
    private async Task TransferFileAdaptiveAsync(string destination, long expectedSize, string? sha256, Func<CancellationToken, Task<PreparedDownloadDto>> prepare, Action<ResilientDownloadProgress> report, Action? persist, CancellationToken token, bool integrityRepair)
    {
        var expectedSha256 = sha256 ?? "";
        var persistCheckpoint = persist ?? (() => { });
        // An integrity repair always uses a single connection.
        var singleConnection = integrityRepair;
        var identityChanged = false;
        PreparedDownloadDto? prepared = null;
        var preparedAt = DateTimeOffset.MinValue;
        // The gate makes concurrent chunks share one preparation instead of each asking the server
        // for a link.
        using var prepareGate = new SemaphoreSlim(1, 1);

        // The connections of one attempt share a prepared link while it is fresh; a failed attempt prepares a new one.
        async Task<PreparedDownloadDto> PrepareSharedAsync(CancellationToken cancellationToken)
        {
            await prepareGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // A link is reused within PreparedDownloadReuseWindow; a failed attempt clears it
                // so the next one prepares again.
                if (prepared is null || DateTimeOffset.UtcNow - preparedAt >= PreparedDownloadReuseWindow)
                {
                    try
                    {
                        prepared = await prepare(cancellationToken).ConfigureAwait(false);
                    }
                    catch (DownloadSourceChangedException)
                    {
                        // The flag makes the retry filter below let the exception reach the
                        // caller, which reads the manifest again.
                        identityChanged = true;
                        throw;
                    }

                    // A missing or relative URL is refused before any request uses it.
                    if (prepared.Url is not { IsAbsoluteUri: true })
                    {
                        throw new InvalidDataException(ra.aaw.ld());
                    }

                    preparedAt = DateTimeOffset.UtcNow;
                }

                return prepared;
            }
            finally
            {
                prepareGate.Release();
            }
        }

        for (var failures = 0; ;)
        {
            // Bytes on disk before the attempt tell whether a failed attempt still made progress.
            var bytesBefore = GetResumableDownloadedBytes(destination, expectedSize, expectedSha256);
            Uri? url = null;
            try
            {
                url = (await PrepareSharedAsync(token).ConfigureAwait(false)).Url!;
                var chunkCount = singleConnection ? 1 : GetChunkCount(expectedSize, url);
                var savedChunks = TryReadChunkState(destination, expectedSize, expectedSha256);
                // Several connections need validators, saved or probed; a probe that yields none
                // falls back to one connection.
                if (chunkCount > 1
                    && (TryReadDownloadSourceState(destination, expectedSize, expectedSha256)
                        ?? await ProbeDownloadSourceAsync(url, destination, expectedSize, expectedSha256, token).ConfigureAwait(false)) is { } source)
                {
                    await DownloadFileWithEndpointsAsync(destination, expectedSize, expectedSha256, source, PrepareSharedAsync, report, persistCheckpoint, token, savedChunks, chunkCount).ConfigureAwait(false);
                    return;
                }

                if (savedChunks is not null)
                {
                    // Chunks written over several connections are no prefix that one connection can continue.
                    ResetDownloadFile(destination);
                }

                // The scheduler slot is held for the whole single-connection attempt.
                using (await AcquireDownloadSchedulerAsync(token).ConfigureAwait(false))
                {
                    await DownloadAttemptAsync(url, destination, expectedSize, expectedSha256, report, persistCheckpoint, token).ConfigureAwait(false);
                }

                return;
            }
            catch (Exception exception) when ((exception is IOException or HttpRequestException) && !token.IsCancellationRequested && !identityChanged)
            {
                prepared = null;
                // Any progress resets the count to 1, so the retry limit only ends a run of
                // attempts that added no bytes.
                failures = GetResumableDownloadedBytes(destination, expectedSize, expectedSha256) > bytesBefore ? 1 : failures + 1;
                if (exception is DownloadSourceChangedException)
                {
                    ResetDownloadFile(destination);
                }

                // Range refusals are counted per host; past RangeRejectionsBeforeDemotion that
                // host gets one connection for every file.
                if (exception is MultiChunkRangeNotSupportedException && url is not null)
                {
                    _rangeRejections.AddOrUpdate(url.Host, 1, (_, count) => count + 1);
                    singleConnection = true;
                    ResetDownloadFile(destination);
                }

                if (failures > MaximumConsecutiveDownloadRetries)
                {
                    throw new DownloadRetryExhaustedException($"دانلود {Path.GetFileName(destination)} پس از {MaximumConsecutiveDownloadRetries} تلاش پیاپی انجام نشد: {exception.Message}");
                }

                // The server's Retry-After wins over the backoff; a wait of zero retries at once.
                var delay = (exception as RetryableDownloadException)?.RetryAfter ?? GetRetryDelay(failures);
                LogRuntime($"Download retry {failures} of {Path.GetFileName(destination)} in {delay.TotalSeconds:0.#}s: {exception.Message}");
                // Progress is noted before the wait so that a pause or a restart during the wait
                // keeps it.
                TryPersistDownloadCheckpoint(persist);
                report(new ResilientDownloadProgress(GetResumableDownloadedBytes(destination, expectedSize, expectedSha256), 0, failures, delay, exception.Message));
                await Task.Delay(delay, token).ConfigureAwait(false);
            }
        }
    }

    /// <summary>Connections for a file: one below the multi-chunk size or on a host that refused ranges too often, else 4 or 8 within the server's limit.</summary>
    private static int GetChunkCount(long expectedSize, Uri url) =>
        expectedSize < MinimumMultiChunkFileSize || _rangeRejections.GetValueOrDefault(url.Host) >= RangeRejectionsBeforeDemotion
            ? 1
            : Math.Min(DownloadMaxConnections, expectedSize >= EightChunkFileSize ? 8 : expectedSize >= FourChunkFileSize ? 4 : 1);

    /// <summary>Waits between failed attempts: half a second, doubling up to half a minute.</summary>
    private static TimeSpan GetRetryDelay(int failures) => TimeSpan.FromSeconds(Math.Min(30, 0.5 * Math.Pow(2, failures - 1)));

    /// <summary>Reads the file's validators (strong ETag, Last-Modified) with a one-byte range before the chunks start.</summary>
    private async Task<DownloadSourceState?> ProbeDownloadSourceAsync(Uri url, string destination, long expectedSize, string sha256, CancellationToken token)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.AcceptEncoding.Add(new StringWithQualityHeaderValue("identity"));
        request.Headers.Range = new RangeHeaderValue(0, 0);
        using var response = await SendWithHeaderTimeoutAsync(request, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
        if (IsRefreshableDownloadStatus(response.StatusCode))
        {
            throw new RetryableDownloadException($"سرور دانلود پیوند را نپذیرفت (HTTP {(int)response.StatusCode})؛ پیوند تازه‌ای گرفته می‌شود.", GetServerRetryDelay(response));
        }

        // A 200 to a one-byte range means the server ignores ranges, so chunks cannot be fetched
        // separately.
        if (response.StatusCode == HttpStatusCode.OK)
        {
            throw new MultiChunkRangeNotSupportedException();
        }

        response.EnsureSuccessStatusCode();
        // The probe must return exactly byte 0 out of a file of the expected size.
        ValidateChunkResponse(response, 0, 0, expectedSize);
        return CaptureDownloadSourceState(destination, expectedSize, sha256, response);
    }

    /// <summary>One chunk of a multi-connection download: a connection slot, a prepared link, then the chunk's remaining range.</summary>
    private async Task DownloadMultiChunkAsync(string destination, DownloadSourceState sourceState, ChunkPartState chunk, MultiChunkRuntime runtime, Func<CancellationToken, Task<PreparedDownloadDto>> prepare, SemaphoreSlim checkpointGate, CancellationTokenSource group, Action signalRangeUnsupported, Action signalSourceChanged, Action<ResilientDownloadProgress>? report, Action? persist, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // A finished chunk returns before taking a connection slot.
        if (runtime.GetCurrentBytes(chunk.Index) >= chunk.Length)
        {
            return;
        }

        // The group token is used so that cancelling the group stops every chunk of the file.
        using var connection = await AcquireDownloadSchedulerAsync(group.Token).ConfigureAwait(false);
        var prepared = await prepare(group.Token).ConfigureAwait(false);
        await DownloadChunkAsync(_api, prepared.Url!, runtime, chunk.Index, chunk, sourceState, group.Token, signalSourceChanged, sourceState.ExpectedSize,
            signalRangeUnsupported, destination, report ?? (_ => { }), checkpointGate, persist ?? (() => { })).ConfigureAwait(false);
    }

    /// <summary>Sends a request; no answer within the inactivity limit, or no connection, is a failure worth retrying.</summary>
    private async Task<HttpResponseMessage> SendWithHeaderTimeoutAsync(HttpRequestMessage request, HttpCompletionOption option, CancellationToken token)
    {
        using var headerTimeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        headerTimeout.CancelAfter(DownloadInactivityTimeout);
        try
        {
            return await _api.SendAsync(request, option, headerTimeout.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException exception) when (!token.IsCancellationRequested)
        {
            throw new RetryableDownloadException($"سرور در {DownloadInactivityTimeout.TotalSeconds:0} ثانیه پاسخی نداد.", cause: exception);
        }
        catch (HttpRequestException exception)
        {
            throw new RetryableDownloadException("اتصال به سرور برقرار نشد: " + exception.Message, cause: exception);
        }
    }

    /// <summary>Hashes the file against its SHA-256; a match is noted beside it so that it is not hashed again.</summary>
    private async Task<bool> VerifyFileAsync(string path, string? sha256, CancellationToken token)
    {
        // A file without a known hash is never reported as verified.
        if (!File.Exists(path) || string.IsNullOrWhiteSpace(sha256))
        {
            return false;
        }

        var actual = await HashFileAsync(path, token).ConfigureAwait(false);
        if (!string.Equals(actual, sha256, StringComparison.OrdinalIgnoreCase))
        {
            // A mismatch removes the marker so that an old mark cannot vouch for the new bytes.
            DeleteVerifiedMarker(path);
            LogRuntime($"SHA-256 {Path.GetFileName(path)}: {actual} != {sha256}");
            return false;
        }

        WriteVerifiedMarker(path, sha256);
        return true;
    }

    /// <summary>The files of a package already in the download folder: verified, complete but not yet hashed, partial or missing.</summary>
    private static DownloadValidationSummary ValidateExistingParts(string root, IReadOnlyList<ProductPackageFile> files)
    {
        int verified = 0, needsHash = 0, partial = 0, missing = 0;
        var readyBytes = 0L;
        foreach (var file in files)
        {
            var path = SafeCombine(root, file.FileName);
            var bytes = GetResumableDownloadedBytes(path, file.SizeBytes, file.Sha256);
            // Partial bytes count toward readyBytes as well.
            readyBytes += bytes;
            if (!File.Exists(path))
            {
                missing++;
            }
            else if (bytes == file.SizeBytes && GetDownloadFileLength(path) == file.SizeBytes)
            {
                if (HasValidVerifiedMarker(path, file.Sha256, file.SizeBytes)) verified++;
                else needsHash++;
            }
            else
            {
                partial++;
            }
        }

        return new DownloadValidationSummary(files.Count, verified, needsHash, partial, missing, readyBytes);
    }

    /// <summary>The file split into equal chunks; bytes already on disk from the start count toward the chunks they cover.</summary>
    private static ChunkDownloadState CreateChunkState(long expectedSize, string sha256, int chunkCount, long initialCurrentBytes)
    {
        // Rounded up so that the chunks cover the whole file: size 10 over 4 chunks gives length
        // 3, ranges 0–3, 3–6, 6–9 and 9–10. With 7 bytes on disk they start at 3, 3, 1 and 0.
        var chunkLength = (expectedSize + chunkCount - 1) / chunkCount;
        var chunks = Enumerable.Range(0, chunkCount).Select(index =>
        {
            // Clamping keeps trailing chunks inside the file: size 5 over 4 chunks leaves the last
            // one empty at 5–5.
            var start = Math.Min(expectedSize, index * chunkLength);
            var end = Math.Min(expectedSize, start + chunkLength);
            return new ChunkPartState(index, start, end, Math.Clamp(initialCurrentBytes - start, 0, end - start));
        });
        return new ChunkDownloadState(ChunkStateVersion, expectedSize, sha256, chunks.ToArray());
    }

    private static void SaveChunkStateAtomic(string destination, ChunkDownloadState state)
    {
        var path = destination + ChunkStateSuffix;
        var temporaryPath = path + Runtime.IT.Strings.TemporarySuffix();
        // Temporary file then move, so the chunk state on disk is always a whole one.
        File.WriteAllBytes(temporaryPath, JsonSerializer.SerializeToUtf8Bytes(state, ChunkStateJson));
        File.Move(temporaryPath, path, overwrite: true);
    }

    private static async Task SaveMultiChunkCheckpointAsync(string destination, MultiChunkRuntime runtime, SemaphoreSlim? gate, Action? persist, CancellationToken token)
    {
        if (gate is not null)
        {
            // Chunks on several connections save through one gate so that their writes do not
            // interleave.
            await gate.WaitAsync(token).ConfigureAwait(false);
        }

        try
        {
            SaveChunkStateAtomic(destination, runtime.CreateDurableState());
            TryPersistDownloadCheckpoint(persist);
        }
        finally
        {
            gate?.Release();
        }
    }

    private static void DeleteChunkState(string path)
    {
        DeleteIfExists(path + ChunkStateSuffix);
        DeleteIfExists(path + ChunkStateSuffix + Runtime.IT.Strings.TemporarySuffix());
    }

    /// <summary>Starts a file again from its first byte: the file and what was noted about it go; its download session stays.</summary>
    private static void ResetDownloadFile(string path)
    {
        // The file goes first, then the state that describes it; the download session lease is
        // kept.
        DeleteIfExists(path);
        DeleteChunkState(path);
        DeleteDownloadSourceState(path);
        DeleteVerifiedMarker(path);
    }

    private static void DeleteIfExists(string path)
    {
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }

    private static void TryPersistDownloadCheckpoint(Action? persist)
    {
        try
        {
            persist?.Invoke();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // The bytes are on disk; the progress is noted again at the next checkpoint.
        }
    }

    private static bool IsFileLockedError(IOException exception) => exception.HResult is SharingViolationHResult or LockViolationHResult;

    /// <summary>The wait a server asks for in Retry-After, at most five minutes.</summary>
    private static TimeSpan? GetServerRetryDelay(HttpResponseMessage response)
    {
        var retryAfter = response.Headers.RetryAfter;
        var delay = retryAfter?.Delta ?? (retryAfter?.Date is { } date ? date - DateTimeOffset.UtcNow : null);
        // A Retry-After date already past gives zero; anything longer than five minutes is cut to
        // five.
        return delay is { } wait ? TimeSpan.FromTicks(Math.Clamp(wait.Ticks, 0, TimeSpan.FromMinutes(5).Ticks)) : null;
    }

    private static bool IsTransientPreparationStatus(HttpStatusCode code) => (int)code is 408 or 425 or 429 or 500 or 502 or 503 or 504;

    /// <summary>Statuses of a signed link that is no longer good (expired, refused, gone): a new one is prepared.</summary>
    private static bool IsRefreshableDownloadStatus(HttpStatusCode code) => code is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden or HttpStatusCode.NotFound or HttpStatusCode.Gone;

    /// <summary>
    /// Only an exact Content-Length counts; a response without one is not taken as the archive.
    /// </summary>
    private static bool LooksLikeArchiveBody(HttpResponseMessage response, long expectedSize) => response.Content.Headers.ContentLength == expectedSize;

    /// <summary>A chunk must come back as 206 with exactly the range asked for, out of a file of the expected size.</summary>
    private static void ValidateChunkResponse(HttpResponseMessage response, long start, long endInclusive, long expectedSize)
    {
        if (response.StatusCode != HttpStatusCode.PartialContent || response.Content.Headers.ContentRange is not { From: { } from, To: { } to, Length: { } length })
        {
            throw new RetryableDownloadException($"سرور دانلود بازهٔ خواسته‌شده را نفرستاد (HTTP {(int)response.StatusCode}).");
        }

        if (length != expectedSize)
        {
            // A different total length means the server now has another file, not a broken range.
            throw new DownloadSourceChangedException(LaravelProductOperationStrings.OperationSourceChangedText());
        }

        if (from != start || to != endInclusive)
        {
            throw new RetryableDownloadException("بازهٔ بایت‌های پاسخ سرور با بازهٔ خواسته‌شده نمی‌خواند.");
        }
    }

    /// <summary>Where the body of a single-connection response starts in the file: the partial length for a 206, 0 for a whole file.</summary>
    private static long ValidateDownloadResponse(HttpResponseMessage response, long partialLength, long expectedSize)
    {
        if (response.StatusCode == HttpStatusCode.PartialContent)
        {
            // A resumed body must run from the prefix end to the last byte, inclusive.
            ValidateChunkResponse(response, partialLength, expectedSize - 1, expectedSize);
            return partialLength;
        }

        // A 200 without Content-Length is accepted; the read loop then enforces the size.
        if (response.Content.Headers.ContentLength is { } length && length != expectedSize)
        {
            throw new DownloadSourceChangedException(LaravelProductOperationStrings.OperationSourceChangedText());
        }

        return 0;
    }

    private static byte[] Truncate(byte[] bytes, int max) => bytes.Length <= max ? bytes : bytes[..max];

    /// <summary>A non-JSON error body as one short line.</summary>
    private static string NormalizeApiResponseMessage(string content)
    {
        // Runs of whitespace become one space; more than 300 characters are cut and marked with an
        // ellipsis.
        var text = Regex.Replace(content, @"\s+", " ").Trim();
        return text.Length <= 300 ? text : text[..300] + "…";
    }

    private static class LaravelProductOperationStrings
    {
        public static string OperationSourceChangedText() => "فایل روی سرور در میانهٔ دانلود تغییر کرد؛ این فایل از ابتدا دانلود می‌شود.";

        public static string RuntimeFileIncompleteText() => "همهٔ بخش‌های فایل دریافت نشد؛ دوباره تلاش می‌شود.";
    }
}
