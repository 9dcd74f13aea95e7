/*
 * Finds the smallest eligible entry in an archive by parsing 7-Zip's listing, flushes download
 * data to disk before checkpoints are saved, and sends queued security events to the API. It also
 * plans direct download links for a product's manifest files and reports storage usage, which is
 * cached per access id. The security queue and the storage cache are shared state, guarded by
 * `_securityQueueGate` and `_stateLock`.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using RenriDex.Core.Contracts;
using RenriDex.Core.Models;

namespace RenriDex.Infrastructure.Runtime;

public sealed partial class LaravelProductOperationService : IProductOperationService, IProductUpdateService, IDownloadService, IDisposable
{
    private static async Task<string?> FindPackageRegionAsync(string sevenZip, string archive, CancellationToken token)
    {
        // The listing must finish within two minutes. Any non-zero exit code stops the search with
        // an exception instead of returning null.
        var (exitCode, output) = await RunSevenZipAsync(sevenZip, [ra.aaw.jn(), ra.aaw.jO(), ra.aaw.jo(), ra.aaw.jP(), ra.aaw.jp(), ra.aaw.jQ(), archive], null, TimeSpan.FromMinutes(2), token);
        if (exitCode != 0)
        {
            throw new InvalidOperationException(ra.aaw.jq() + exitCode);
        }

        // `bestSize` starts at `long.MaxValue`, so the first eligible entry always wins. Later
        // entries win only if strictly smaller, so a tie keeps the earlier entry.
        string? bestPath = null;
        long bestSize = long.MaxValue;
        string? path = null;
        var size = -1L;
        var isDirectory = false;

        // The output is read as blocks of prefixed lines, one block per archive entry, separated
        // by blank lines. Each blank line closes the current entry and resets the fields for the
        // next one.
        foreach (var raw in output.Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0)
            {
                ConsiderRegionCandidate();
                path = null;
                size = -1;
                isDirectory = false;
            }
            else if (line.StartsWith(ra.aaw.jR(), StringComparison.Ordinal))
            {
                path = line[7..];
            }
            else if (line.StartsWith(ra.aaw.jr(), StringComparison.Ordinal))
            {
                // If parsing fails, `size` becomes 0, and the candidate check rejects that entry.
                _ = long.TryParse(line[7..], out size);
            }
            else if (line.StartsWith(ra.aaw.jS(), StringComparison.Ordinal))
            {
                // The attribute text counts as a directory when it contains 'D'. The next branch
                // can also mark it as one, but neither branch clears the flag.
                isDirectory = line[13..].Contains('D');
            }
            else if (line.StartsWith(ra.aaw.js(), StringComparison.Ordinal))
            {
                isDirectory |= line[9..].Trim() == ra.aaw.jT();
            }
        }

        // The last entry may have no blank line after it, so it is checked here.
        ConsiderRegionCandidate();
        return bestPath;

        void ConsiderRegionCandidate()
        {
            // A path qualifies only if it is non-null and under 1000 characters, with no colon, no
            // "..", and no backslash.
            var safeCandidateName = path is { Length: < 1000 }
                && !path.Contains(":", StringComparison.Ordinal)
                && !path.Contains("..", StringComparison.Ordinal)
                && !path.Contains("\\", StringComparison.Ordinal);
            // A directory qualifies only when its upper-cased file name contains the marker value.
            // For example, files of 500 and 200 bytes give the 200-byte path.
            if (path is { Length: > 0 } && safeCandidateName && size > 0 && (!isDirectory || Path.GetFileName(path).ToUpperInvariant().Contains(ra.aaw.jt(), StringComparison.Ordinal)) && size < bestSize)
            {
                bestSize = size;
                bestPath = path;
            }
        }
    }

    private static async Task SyncMultiChunkCheckpointAsync(FileStream target, MultiChunkRuntime runtime, int chunkIndex, string destination, SemaphoreSlim checkpointGate, Action persistCheckpoint, CancellationToken cancellationToken)
    {
        // `FlushAsync` hands the buffered bytes to the operating system, and `Flush(true)` then
        // forces them to disk. The chunk is marked durable only after both, so a saved checkpoint
        // never claims data that a crash could lose.
        await target.FlushAsync(cancellationToken).ConfigureAwait(false);
        target.Flush(true);
        runtime.MarkDurable(chunkIndex);
        await SaveMultiChunkCheckpointAsync(destination, runtime, checkpointGate, persistCheckpoint, cancellationToken).ConfigureAwait(false);
    }

    private static async Task SyncSequentialCheckpointAsync(FileStream target, Action persistCheckpoint, CancellationToken cancellationToken)
    {
        await target.FlushAsync(cancellationToken).ConfigureAwait(false);
        target.Flush(true);
        // Same flush order as the multi-chunk path. The checkpoint is persisted only after the
        // data is on disk.
        TryPersistDownloadCheckpoint(persistCheckpoint);
    }

    private async Task FlushSecurityQueueAsync()
    {
        try
        {
            string token;
            List<QueuedSecurityEvent> events;
            // The event is recorded even when no session exists. It then stays in the queue for a
            // later flush.
            if (Debugger.IsAttached || IsDebuggerPresent())
            {
                RecordSecurityEvent(ra.aaw.jt(), null, null);
            }

            // Without an access token nothing is sent, and the queue is left as it is.
            if (string.IsNullOrEmpty(token = _authentication.CurrentSession?.AccessToken!)) return;
            // At most 50 events go in one request. This is a snapshot copy, so the lock is not
            // held during the HTTP call.
            lock (_securityQueueGate) events = LoadSecurityQueue().Take(50).ToList();

            using var request = new HttpRequestMessage(HttpMethod.Post, ra.aaw.jU());
            request.Headers.Authorization = new AuthenticationHeaderValue(ra.aaw.gi(), token);
            request.Content = JsonContent.Create(new
            {
                session_nonce = _api.DefaultRequestHeaders.TryGetValues(ra.aaw.aM(), out var nonces) ? nonces.FirstOrDefault() : null,
                events = events.Select(e => new { type = e.Type, subject = e.Subject, sha256 = e.Sha256, count = e.Count }),
            }, options: _json);
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            using var response = await _api.SendAsync(request, cts.Token).ConfigureAwait(false);
            // A 422 response clears the whole queue, including events that were not in this batch.
            if (response.StatusCode == HttpStatusCode.UnprocessableEntity)
            {
                lock (_securityQueueGate) SaveSecurityQueue([]);
                LogRuntime(ra.aaw.ju() + events.Count);
                return;
            }
            // Any other failure keeps the queue unchanged, so the same events are retried on a
            // later flush.
            if (!response.IsSuccessStatusCode)
            {
                LogRuntime(ra.aaw.jV() + (int)response.StatusCode + ra.aaw.jv() + events.Count);
                return;
            }

            lock (_securityQueueGate)
            {
                // The queue is reloaded because events may have been added or counted up while the
                // request was in flight.
                var current = LoadSecurityQueue();
                foreach (var sent in events)
                {
                    // Entries are matched on type, subject and hash, but not on count.
                    var index = current.FindIndex(item =>
                        string.Equals(item.Type, sent.Type, StringComparison.Ordinal)
                        && string.Equals(item.Subject, sent.Subject, StringComparison.Ordinal)
                        && string.Equals(item.Sha256, sent.Sha256, StringComparison.Ordinal));
                    if (index < 0)
                    {
                        continue;
                    }

                    // Only the sent count is subtracted. For example, with 3 sent and a current
                    // count of 5, an entry with count 2 stays queued.
                    var remainder = current[index].Count - sent.Count;
                    if (remainder > 0)
                    {
                        current[index] = current[index] with { Count = remainder };
                    }
                    else
                    {
                        current.RemoveAt(index);
                    }
                }

                SaveSecurityQueue(current);
            }

            LogRuntime(ra.aaw.jW() + events.Count);
        }
        catch (Exception exception)
        {
            // All exceptions are logged here, so callers never see a failure from this method.
            LogRuntime(ra.aaw.jw() + exception.Message + ra.aaw.av());
        }
    }

    public async Task<IReadOnlyList<DirectDownloadLink>> PlanProductDownloadLinksAsync(ProductDetails product, CancellationToken cancellationToken)
    {
        if (!HasValidEntitlement(product)) throw new InvalidOperationException(ra.aaw.jX());
        // Later steps use the refreshed product details, not the argument passed in.
        product = await RefreshProductForOperationAsync(product, cancellationToken);

        var manifest = RequireManifest(product);
        ValidateManifest(manifest);
        var downloadRoot = GetDownloadRoot(product);
        Directory.CreateDirectory(downloadRoot);

        var links = new List<DirectDownloadLink>(manifest.Files.Count);
        // Links follow the manifest `Order`, not the list order.
        foreach (var item in manifest.Files.OrderBy(x => x.Order))
        {
            var localPath = SafeCombine(downloadRoot, item.FileName);
            // A file counts as present only when its length equals the manifest size exactly. A
            // partial or oversized file is not counted.
            var alreadyPresent = File.Exists(localPath) && new FileInfo(localPath).Length == item.SizeBytes;
            links.Add(new DirectDownloadLink(item.FileName, item.SizeBytes, item.MirrorUrl ?? ra.aaw.aK(), alreadyPresent));
        }

        LogRuntime(ra.aaw.jx() + manifest.AccessId + ra.aaw.jY() + links.Count + ra.aaw.Bg() + ra.aaw.jy() + links.Count(x => x.Url.Length > 0) + ra.aaw.Bg() + ra.aaw.jZ() + links.Count(x => x.AlreadyPresent) + ra.aaw.jz() + downloadRoot + ra.aaw.av());
        return links;
    }

    public async Task<ProductStorageUsage> GetStorageUsageIncludingDownloadsAsync(ProductDetails product, bool forceRefresh, CancellationToken cancellationToken)
    {
        // Products without an install location report all zeros and are never scanned.
        if (!HasInstallLocation(product)) return new ProductStorageUsage(0, 0, 0, 0);

        var accessId = RequireManifest(product).AccessId;
        var root = GetInstallDirectory(product);
        string? externalDownloadRoot = null;
        lock (_stateLock)
        {
            if (!forceRefresh && TryGetCachedStorageUsageUnsafe(accessId, root, out var cached))
            {
                return cached;
            }
        }

        // Without `forceRefresh`, a cache miss returns zeros rather than starting a disk scan.
        // Only a forced refresh computes usage.
        if (!forceRefresh) return new ProductStorageUsage(0, 0, 0, 0);

        // The per-access-id semaphore keeps concurrent refreshes of one product from scanning at
        // the same time. Other products can still scan in parallel.
        var perProductLock = GetStorageScanLock(accessId);
        await perProductLock.WaitAsync(cancellationToken);
        try
        {
            lock (_stateLock)
            {
                if (!forceRefresh && TryGetCachedStorageUsageUnsafe(accessId, root, out var cached))
                {
                    return cached;
                }
            }

            lock (_stateLock)
            {
                externalDownloadRoot = _states.TryGetValue(accessId, out var state) ? state.DownloadDirectoryOverride : null;
            }

            // The directory walk runs on the thread pool, and `_stateLock` is not held during it.
            var usage = await Task.Run(() => ComputeStorageUsage(root, externalDownloadRoot), cancellationToken);
            lock (_stateLock)
            {
                // The cache entry stores the full root path and a UTC time, and it is persisted
                // right away.
                _storageUsageCache[accessId] = new ProductStorageUsageCache(accessId, Path.GetFullPath(root), usage, DateTimeOffset.UtcNow);
                SaveStorageUsageCacheUnsafe();
            }

            return usage;
        }
        finally
        {
            perProductLock.Release();
        }
    }
}
