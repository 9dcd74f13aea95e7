/*
 * Holds shared static settings and small helper types for the product operation service. These
 * include serializer options for download and chunk state, and SHA-256 hex trust lists wrapped
 * into integrity targets. There are also name and prefix lists, and the timeouts and intervals for
 * handshakes, heartbeats, extraction and downloads. Records describe installed-mod and
 * package-cache markers. A lease returns a download slot to its semaphore, and two helpers pick
 * the smallest file from a listing scan and cut the tail of a pipe-separated id.
 */
using System.IO.Compression;
using System.Buffers;
using System.Collections.Concurrent;
using System.IO.Pipes;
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
    /// Snake-case names with case-insensitive reading, so a JSON key such as expected_size maps to
    /// ExpectedSize.
    /// </summary>
    private static readonly JsonSerializerOptions DownloadSourceStateJson = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
    };

    private sealed record DownloadSourceState(
        int Version,
        long ExpectedSize,
        string Sha256,
        string StrongETag,
        DateTimeOffset? LastModified);

    /// <summary>
    /// Represents one held slot of a download semaphore; disposing the lease gives the slot back.
    /// </summary>
    private sealed class DownloadSchedulerLease : IDisposable
    {
        private SemaphoreSlim? _semaphore;

        public DownloadSchedulerLease(SemaphoreSlim semaphore) => _semaphore = semaphore;

        public void Dispose()
        {
            // Exchange clears the field before Release, so only the first Dispose releases;
            // repeated or concurrent disposes do nothing and cannot raise the count above what was
            // taken.
            Interlocked.Exchange(ref _semaphore, null)?.Release();
        }
    }
    /// <summary>
    /// Static, so counts are shared by every instance; keys match regardless of case.
    /// </summary>
    private static readonly ConcurrentDictionary<string, int> _rangeRejections = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Derives from IOException, so handlers that catch IOException also catch it.
    /// </summary>
    private sealed class DownloadSourceChangedException : IOException
    {
        public DownloadSourceChangedException(string message) : base(message)
        {
        }
    }
    private static readonly JsonSerializerOptions ChunkStateJson = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
    };
    /// <summary>
    /// Static and mutable, so any change affects every instance; starts at 8.
    /// </summary>
    private static int _downloadMaxConnections = 8;

    /// <summary>
    /// Keeps the smallest entry that has a path, is not a directory and has positive size. For
    /// sizes 120, 0 and 40 in that order, 40 wins and 0 is skipped. Strict less-than keeps the
    /// earlier path on a tie.
    /// </summary>
    private static void KeepSmallestFile(ref SevenZipListingScan state)
    {
        if (state.path is not null && !state.isDirectory && state.size > 0 && state.size < state.bestSize)
        {
            state.bestSize = state.size;
            state.bestPath = state.path;
        }
    }
    /// <summary>
    /// Returns the text after the second '|', else after the first, else the whole id: "a|b|c|d"
    /// gives "c|d", "a|b" gives "b", "abc" gives "abc".
    /// </summary>
    internal static ReadOnlySpan<char> GetIdTail(string id)
    {
        var p = id.IndexOf('|');
        if (p < 0)
        {
            return id;
        }
        var v = id.IndexOf('|', p + 1);
        return v < 0 ? id.AsSpan(p + 1) : id.AsSpan(v + 1);
    }
    /// <summary>
    /// Hex digests compare case-insensitively, so upper- and lower-case hex both match.
    /// </summary>
    private static readonly HashSet<string> TrustedSiderExeSha256Hex = new(StringComparer.OrdinalIgnoreCase)
    {
        ra.aaw.dh(), ra.aaw.dI(), ra.aaw.di(), ra.aaw.dJ(), ra.aaw.dj(),
    };

    private static readonly HashSet<string> TrustedSiderDllSha256Hex = new(StringComparer.OrdinalIgnoreCase)
    {
        ra.aaw.dK(), ra.aaw.dk(),
    };

    private static readonly HashSet<string> TrustedGateDllSha256Hex = new(StringComparer.OrdinalIgnoreCase)
    {
        ra.aaw.dL(),
    };

    /// <summary>
    /// Pairs the trusted DLL digest set with three further values; GateIntegrity below has the same
    /// shape.
    /// </summary>
    private static readonly IntegrityTarget SiderIntegrity = new(
        TrustedSiderDllSha256Hex,
        ra.aaw.dl(),
        ra.aaw.dM(),
        ra.aaw.Ci());

    private static readonly IntegrityTarget GateIntegrity = new(
        TrustedGateDllSha256Hex,
        ra.aaw.dm(),
        ra.aaw.dN(),
        ra.aaw.CJ());

    private static readonly HashSet<string> SearchOrderHijackDllNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ra.aaw.dn(), ra.aaw.dO(), ra.aaw.@do(), ra.aaw.dP(), ra.aaw.dp(), ra.aaw.dQ(), ra.aaw.dq(), ra.aaw.M(),
        ra.aaw.dR(), ra.aaw.dr(), ra.aaw.dS(), ra.aaw.ds(), ra.aaw.dT(), ra.aaw.dt(), ra.aaw.dU(), ra.aaw.du(),
        ra.aaw.dV(), ra.aaw.dv(), ra.aaw.dW(), ra.aaw.dw(),
    };

    private static readonly string[] RuntimeInjectionVariablePrefixes =
    {
        ra.aaw.dX(), ra.aaw.dx(), ra.aaw.dY(),
    };

    /// <summary>
    /// Entries with a null Expected carry only a name; the others share one expected value.
    /// </summary>
    private static readonly (string Name, string? Expected)[] RuntimeInjectionVariables =
    {
        (ra.aaw.dy(), null),
        (ra.aaw.dZ(), null),
        (ra.aaw.dz(), ra.aaw.EA()),
        (ra.aaw.Ea(), ra.aaw.EA()),
        (ra.aaw.EB(), ra.aaw.EA()),
    };

    private static readonly string[] ForbiddenGateHostFiles =
    {
        ra.aaw.Eb(), ra.aaw.EC(), ra.aaw.Ec(), ra.aaw.ED(), ra.aaw.Ed(),
        ra.aaw.EE(), ra.aaw.Ee(), ra.aaw.EF(), ra.aaw.Ef(),
    };

    /// <summary>
    /// Normal handshake wait is 60 s; the first-launch variant below allows 180 s.
    /// </summary>
    private static readonly TimeSpan HandshakeTimeout = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan HandshakeFirstLaunchTimeout = TimeSpan.FromSeconds(180);
    private static readonly TimeSpan ContentKeyHeartbeatInterval = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan ServerEntitlementCheckInterval = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Result codes compare case-insensitively.
    /// </summary>
    private static readonly HashSet<string> RevokingResultCodes = new(StringComparer.OrdinalIgnoreCase)
    {
        ra.aaw.EG(), ra.aaw.Eg(), ra.aaw.EH(), ra.aaw.Eh(), ra.aaw.EI(), ra.aaw.Ei(),
    };
    private static readonly JsonSerializerOptions VerifiedMarkerJson = new(JsonSerializerDefaults.Web);
    private static readonly TimeSpan ExtractStallLimit = TimeSpan.FromMinutes(15);
    /// <summary>
    /// The UTF-8 literal is copied into an array once, when the type initializes.
    /// </summary>
    private static readonly byte[] SecurityQueueEntropy = "RenriDex.SecurityEvents.v1"u8.ToArray();
    private static readonly TimeSpan DurableCheckpointInterval = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan DownloadProgressInterval = TimeSpan.FromMilliseconds(250);
    private static readonly TimeSpan DownloadInactivityTimeout = TimeSpan.FromSeconds(45);
    private static readonly TimeSpan LockedFileOpenDelay = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan PreparedDownloadReuseWindow = TimeSpan.FromSeconds(60);

    /// <summary>
    /// When omitted, TargetKind defaults to "product_root", PackageFingerprint to null and
    /// Permanent to false.
    /// </summary>
    private sealed record InstalledModMarker(
        long ModId,
        string Version,
        bool Enabled,
        DateTimeOffset InstalledAt,
        IReadOnlyList<string> Files,
        string TargetKind = "product_root",
        string? PackageFingerprint = null,
        bool Permanent = false);

    /// <summary>
    /// CacheSizeBytes defaults to 0 when not given.
    /// </summary>
    private sealed record ModPackageCacheMarker(long ModId, string Version, string Fingerprint, long CacheSizeBytes = 0);

    private sealed record PayloadCopyResult(IReadOnlyList<string> Files, long TargetDeltaBytes);

    private sealed record ModStorageSnapshot(long ModCacheBytes);
}
