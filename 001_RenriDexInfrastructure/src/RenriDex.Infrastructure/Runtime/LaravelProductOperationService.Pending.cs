using System.Diagnostics;
using System.IO.Pipes;
using System.Net;
using System.Text.Json.Nodes;
using RenriDex.Core.Contracts;
using RenriDex.Core.Models;

// Members and types the parts call whose engines later issues write: each issue replaces its group.
namespace RenriDex.Infrastructure.Runtime
{
    public sealed partial class LaravelProductOperationService
    {
        // Issue 10: launch, content protection and the launch sessions.
        private static class EntitlementLedger
        {
            public static void RecordIssueReject(int processId, string slug, string kind, string reason) => throw new NotImplementedException("issue 10");
            public static void ValidateSealedInstallComponents(string slug, ProductManifest manifest) => throw new NotImplementedException("issue 10");
        }

        // Nothing is launched before issue 10, so no session runs: the shell asks on sign-out and on close.
        public bool HasActiveLaunchSessions => false;
        public Task StopAllLaunchSessionsAsync() => Task.CompletedTask;
        public Task<ProductLaunchResult> LaunchAsync(ProductDetails product, bool cpuFixEnabled, bool siderEnabled, CancellationToken cancellationToken = default) => throw new NotImplementedException("issue 10");
        private void ValidateSealedInstallComponents() => throw new NotImplementedException("issue 10");
        private ProductDetails? TryGetProductFromLedger(string slug) => throw new NotImplementedException("issue 10");
        private static bool HasExitedSafely(Process process) => throw new NotImplementedException("issue 10");
        private static void StopProcess(Process process) => throw new NotImplementedException("issue 10");
        private static void StopMatchingSiderProcesses(string siderExecutablePath, int exceptPid) => throw new NotImplementedException("issue 10");
        private Task StopSiderProcessesAsync(ProductLaunchSession session) => throw new NotImplementedException("issue 10");
        private void AdvanceToNextGameInstance(ProductLaunchSession session) => throw new NotImplementedException("issue 10");
        private Task CompleteOwnedPipeRoundAsync(ProductLaunchSession session, string productSlug, byte[] keyBytes, int expectedProcessId, FileStream integrityHandle, IntegrityTarget integrity, string policyText, Process? game) => throw new NotImplementedException("issue 10");
        private static Task<bool> WaitForPipeRoundEndWhileProcessRunsAsync(Process game, NamedPipeServerStream pipe, CancellationToken token) => throw new NotImplementedException("issue 10");
        private static Task<bool> TryWriteContentKeyRequestAsync(NamedPipeServerStream pipe, bool allowAdvisoryReset, CancellationToken token) => throw new NotImplementedException("issue 10");
        private void ReportIntegrity(NamedPipeServerStream pipe, int peerProcessId, PipePeer peer) => throw new NotImplementedException("issue 10");
        private EntitlementDecisionResult GetMaterialDecision(string productSlug) => throw new NotImplementedException("issue 10");
        private string? ResolveSiderExecutable() => throw new NotImplementedException("issue 10");
        private Task<GameProfile> GetGameProfileAsync() => throw new NotImplementedException("issue 10");

        private sealed partial record ProductLaunchSession
        {
            public NamedPipeServerStream Pipe => throw new NotImplementedException("issue 10");
            public SemaphoreSlim PipeAvailableForNextGame => throw new NotImplementedException("issue 10");
            public CancellationTokenSource SessionCts => throw new NotImplementedException("issue 10");
            public string ProductSlug => throw new NotImplementedException("issue 10");
            public byte[] KeyBytes => throw new NotImplementedException("issue 10");
            public FileStream IntegrityHandle => throw new NotImplementedException("issue 10");
            public IntegrityTarget Integrity => throw new NotImplementedException("issue 10");
            public string PolicyText => throw new NotImplementedException("issue 10");
            public void Dispose() => throw new NotImplementedException("issue 10");
        }

        private sealed record GameProfile(IReadOnlyList<string> LauncherDownloadHosts, string SiderRuntimeSHA256);
        private sealed record PipePeer(bool Allowed, string Reason, bool DebuggerDetected);
        private sealed record EntitlementDecisionResult { public static EntitlementDecisionResult Cached => throw new NotImplementedException("issue 10"); }
        private sealed record ProcessIntegrityFlags(bool Tampered);
        private sealed record ProtectedLauncherMessage<T>(T Body);
        private enum IntegrityCheckFailureKind { Runtime, DebuggerAttached, PeerIdentityMismatch, FileMutated }

        private sealed class IntegrityCheckFailureException(string message, IntegrityCheckFailureKind kind) : Exception(message)
        {
            public IntegrityCheckFailureKind Kind { get; } = kind;
        }

        private sealed class EntitlementTimedOutException(string reason) : Exception(reason)
        {
            public string Reason { get; } = reason;
        }

        private static class ContentKeyPipe
        {
            public static TimeSpan HandshakeTimeout => throw new NotImplementedException("issue 10");
            public static int KeyLength => throw new NotImplementedException("issue 10");
            public static string HandshakeMarker => throw new NotImplementedException("issue 10");
            public static int MaxPeerMessageLength => throw new NotImplementedException("issue 10");
            public static string DeliveryKeyPurpose => throw new NotImplementedException("issue 10");
            public static string ClientIntegrityFlagsMessageType => throw new NotImplementedException("issue 10");
            public static Task<(string? Line, bool MacValid)> ReadLineAndHmacAsync(NamedPipeServerStream pipe, byte[] marker, string purpose, CancellationToken token) => throw new NotImplementedException("issue 10");
            public static int GetNamedPipeClientProcessId(nint handle) => throw new NotImplementedException("issue 10");
            public static Task<string> DealContentKeyAsync(NamedPipeServerStream pipe, string productSlug, byte[] keyBytes, CancellationToken token, Action checkIntegrity, string policyText, Func<Task<EntitlementDecisionResult>> policyGate) => throw new NotImplementedException("issue 10");
            public static byte[]? TryReadV1Frame(NamedPipeServerStream pipe, int maxLength) => throw new NotImplementedException("issue 10");
        }

        private static partial class ProcessIntegrity
        {
            public static PipePeer InspectNamedPipePeer(NamedPipeServerStream pipe, int processId) => throw new NotImplementedException("issue 10");
            public static void AssertSessionEvidence(Process? game, NamedPipeServerStream pipe) => throw new NotImplementedException("issue 10");
            public static void AssertIntegrityUnchanged(FileStream handle, IntegrityTarget integrity) => throw new NotImplementedException("issue 10");
            public static void ReportRuntimeIntegrityFlags(byte[] report, int processId, string productSlug) => throw new NotImplementedException("issue 10");
            public static void ReportRuntimeIntegrityFlags(ProtectedLauncherMessage<ProcessIntegrityFlags> flags, int processId) => throw new NotImplementedException("issue 10");
        }

        private static class PeerReport
        {
            public static ProtectedLauncherMessage<T> DecodeV1<T>(byte[] message, string purpose, string messageType, int version) => throw new NotImplementedException("issue 10");
        }

        private static class EntitlementTimeoutReason
        {
            public static string HandshakeTimedOut => throw new NotImplementedException("issue 10");
        }

        private static class EntitlementRejectReason
        {
            public static string DebuggerAttached => throw new NotImplementedException("issue 10");
            public static string RuntimeVeto => throw new NotImplementedException("issue 10");
            public static string IntegrityVeto => throw new NotImplementedException("issue 10");
            public static string FromIntegrityCheckFailureKind(IntegrityCheckFailureKind kind) => throw new NotImplementedException("issue 10");
        }

        private static class EntitlementRejectKind
        {
            public static string GameDisconnected => throw new NotImplementedException("issue 10");
            public static string ForUnknownPreDeliveryReason(string reason) => throw new NotImplementedException("issue 10");
        }

        private static class EntitlementIncidentRecovery
        {
            public static string MessageFor(string incident) => throw new NotImplementedException("issue 10");
        }

        private static class SiderEncryption
        {
            public static bool IsEncryptedFile(byte[] header) => throw new NotImplementedException("issue 10");
            public static string ReadKeyId(byte[] header) => throw new NotImplementedException("issue 10");
        }

        // Issue 11: product updates.
        private Task<bool> TryEnsureGameDataMutationLockedAsync(CancellationToken token) => throw new NotImplementedException("issue 11");
        private void ReleaseGameDataMutation() => throw new NotImplementedException("issue 11");
        private static Task SafeMoveDirectoryAsync(string destination, string source, CancellationToken token) => throw new NotImplementedException("issue 11");
        private void EnsureOwnedInstallDirectory(ProductDetails product) => throw new NotImplementedException("issue 11");
        private string? ResolveArchivePassword(ProductDetails product) => throw new NotImplementedException("issue 11");
        private static Task<string> ReadProblemAsync(HttpResponseMessage response) => throw new NotImplementedException("issue 11");
        private Task<MirrorDownloadResult> DownloadFilesWithSimultaneousPartsAsync(object urls, string purpose, IReadOnlyList<string> hosts, ValvodexVoicePackBuilder.PendingFile[] files, object parts, string directory, CancellationToken token, Action<MirrorFileCompleted> fileCompleted, Action<long, long, string> bytesChanged, Action<double, double> speedChanged) => throw new NotImplementedException("issue 11");

        private sealed record MirrorDownloadResult(long TotalBytes);
        private sealed record MirrorFileCompleted(int Index);
        private sealed record OperationOwner(string Kind, long ProductId, string AccessId, long OperationId, string Operation, DateTimeOffset StartedAt);
        internal enum ProductKind { Game }

        private static class ValvodexVoicePackBuilder
        {
            public sealed record PendingFile(string FileName, long SizeBytes, string Sha256);
        }

        private static class AppApiClient
        {
            public static long DiskWriteMultiplier => throw new NotImplementedException("issue 11");
        }
    }

    /// <summary>Members of other model shapes that alien parts read; the issue in each comment adapts or replaces them.</summary>
    internal static class PendingModelMembers
    {
        extension(IAuthenticationService authentication)
        {
            public bool RequiresOnlineVerification => throw new NotImplementedException("issue 10");
        }

        extension(NamedPipeServerStream pipe)
        {
            public bool InAllowedImpersonationLevel() => throw new NotImplementedException("issue 10");
        }

        extension(ContentProtectionPolicy policy)
        {
            public bool IsProtectedPath(string relativePath) => throw new NotImplementedException("issue 10");
        }

        extension(ProductUpdate update)
        {
            public string Sha256 => throw new NotImplementedException("issue 11");
            public object ArchiveParts => throw new NotImplementedException("issue 11");
        }

        extension(ProductDetails product)
        {
            public long Id => throw new NotImplementedException("issue 11");
            public string DefaultInstallPath => throw new NotImplementedException("issue 11");
            public LaravelProductOperationService.ProductKind Kind => throw new NotImplementedException("issue 11");
        }

        extension(ProductManifest manifest)
        {
            public object DownloadUrlsEnvelope => throw new NotImplementedException("issue 11");
            public object ExtractInstructions => throw new NotImplementedException("issue 11");
            public string DownloadTicket => throw new NotImplementedException("issue 11");
        }
    }
}

namespace RenriDex.Infrastructure.Runtime.LaravelOperations
{
    // Issue 11: the update installer's extraction.
    internal sealed record OperationResult(string Status, string BytesPerSecond, string EstimatedSeconds, IReadOnlyList<ExtractedDestination> Destinations);

    internal sealed record ExtractedDestination(string RelativePath, long RequiredIncreaseBytes);

    internal static class NativeSiderOperations
    {
        public static Task<OperationResult> ExtractArchivesAsync(string siderExecutable, string siderSha256, string sourceDirectory, string destinationDirectory, object instructions, string? password, bool deleteArchives, IProgress<OperationResult> progress, Action<string> logger, bool forceRecomputeSourceHashes) => throw new NotImplementedException("issue 11");
    }
}
