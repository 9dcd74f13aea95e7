/*
 * Holds the nested state types for the service's resumable multi-chunk downloads and product
 * launches. ChunkDownloadState lists each chunk's byte range and saved progress. MultiChunkRuntime
 * wraps it with live per-chunk counters that workers update under one lock. Bytes count as written
 * at once but are saved only after MarkDurable, so a state from CreateDurableState records only
 * confirmed progress. The other records and classes carry integrity targets, DLL init failure
 * counts, verification markers, file move counts and the processes of a launch session.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.IO.Pipes;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using RenriDex.Core.Contracts;

namespace RenriDex.Infrastructure.Runtime;

public sealed partial class LaravelProductOperationService : IProductOperationService, IProductUpdateService, IDownloadService, IDisposable
{
    private sealed record ChunkDownloadState(
        int Version,
        long ExpectedSize,
        string Sha256,
        IReadOnlyList<ChunkPartState> Chunks);

    /// <summary>
    /// Covers the half-open range [Start, EndExclusive), so Start 0 and EndExclusive 1048576 give a
    /// Length of 1048576 bytes.
    /// </summary>
    private sealed record ChunkPartState(
        int Index,
        long Start,
        long EndExclusive,
        long DownloadedBytes)
    {
        public long Length => EndExclusive - Start;
    }

    private sealed class MultiChunkRuntime
    {
        private readonly ChunkDownloadState _template;
        /// <summary>
        /// Live byte counts per chunk, indexed like the template's Chunks; both arrays start from
        /// the saved DownloadedBytes, so a resumed chunk keeps its earlier progress.
        /// </summary>
        private readonly long[] _current;
        /// <summary>
        /// Only MarkDurable changes these counts, and CreateDurableState persists them instead of
        /// the live ones.
        /// </summary>
        private readonly long[] _durable;
        private readonly object _gate = new();
        private readonly object _reportGate = new();
        private readonly Stopwatch _watch = Stopwatch.StartNew();
        /// <summary>
        /// Counts only bytes added in this run, not resumed ones, so the reported speed leaves out
        /// earlier progress.
        /// </summary>
        private long _runBytes;
        private long _lastReportTimestamp;

        public MultiChunkRuntime(ChunkDownloadState state)
        {
            _template = state;
            _current = state.Chunks.Select(x => x.DownloadedBytes).ToArray();
            _durable = state.Chunks.Select(x => x.DownloadedBytes).ToArray();
        }

        public long GetCurrentBytes(int index)
        {
            lock (_gate)
            {
                return _current[index];
            }
        }

        public void AddBytes(int index, int count)
        {
            lock (_gate)
            {
                _current[index] += count;
                _runBytes += count;
            }
        }

        public long RunBytes
        {
            get
            {
                lock (_gate)
                {
                    return _runBytes;
                }
            }
        }

        public double ElapsedSeconds => _watch.Elapsed.TotalSeconds;

        public void MarkDurable(int index)
        {
            lock (_gate)
            {
                _durable[index] = _current[index];
            }
        }

        public long TotalCurrentBytes
        {
            get
            {
                lock (_gate)
                {
                    return _current.Sum();
                }
            }
        }

        /// <summary>
        /// Matches _durable to chunks by position through the Select index, so chunk order must
        /// stay the same as at construction.
        /// </summary>
        public ChunkDownloadState CreateDurableState()
        {
            lock (_gate)
            {
                var chunks = _template.Chunks
                    .Select((chunk, index) => chunk with { DownloadedBytes = _durable[index] })
                    .ToArray();

                return _template with { Chunks = chunks };
            }
        }

        public void Report(
            Action<ResilientDownloadProgress> reportProgress,
            bool force = false,
            int retryAttempt = 0,
            TimeSpan retryDelay = default,
            string? retryReason = null)
        {
            // The outer lock keeps callbacks running one at a time. The inner lock is released
            // before the callback runs, so a slow callback does not block AddBytes.
            lock (_reportGate)
            {
                ResilientDownloadProgress progress;

                lock (_gate)
                {
                    var now = Stopwatch.GetTimestamp();
                    // Skips the report unless it is forced, is the first one (timestamp still 0),
                    // or DownloadProgressInterval has passed since the last one.
                    if (!force &&
                        _lastReportTimestamp != 0 &&
                        Stopwatch.GetElapsedTime(_lastReportTimestamp, now) < DownloadProgressInterval)
                    {
                        return;
                    }

                    _lastReportTimestamp = now;
                    // While a retry is pending, speed is 0. Otherwise 5,000,000 run bytes over 2 s
                    // gives 2,500,000 bytes/s; the 0.1 s floor avoids dividing by zero right after
                    // start.
                    var speed = retryAttempt > 0
                        ? 0
                        : _runBytes / Math.Max(0.1, _watch.Elapsed.TotalSeconds);

                    progress = new ResilientDownloadProgress(
                        _current.Sum(),
                        speed,
                        retryAttempt,
                        retryDelay,
                        retryReason,
                        null);
                }

                reportProgress(progress);
            }
        }
    }

    private sealed class MultiChunkRangeNotSupportedException : IOException
    {
        public MultiChunkRangeNotSupportedException()
        {
        }
    }

    private sealed class ProductActivityLease : IDisposable
    {
        private SemaphoreSlim? _gate;

        public ProductActivityLease(SemaphoreSlim gate)
        {
            _gate = gate;
        }

        public void Dispose()
        {
            // Clears the field atomically, so the semaphore is released at most once even if
            // Dispose is called twice or concurrently.
            Interlocked.Exchange(ref _gate, null)?.Release();
        }
    }

    private sealed record IntegrityTarget(
        HashSet<string> TrustedHashes,
        string Artifact,
        string EventType,
        string FailReason);

    private sealed record DllInitFailureState(
        int Count = 0,
        bool Repaired = false,
        DateTimeOffset? LastAt = null);

    private sealed record VerifiedMarker(
        int Version,
        string Sha256,
        long Length,
        long LastWriteUtcTicks);

    private sealed class FileMoveCounter
    {
        public int Total;
        public int Moved;
    }

    private sealed partial record ProductLaunchSession(
        Process Game,
        Process Sider,
        string SiderExecutablePath,
        NamedPipeServerStream? ContentKeyPipe = null);
}
