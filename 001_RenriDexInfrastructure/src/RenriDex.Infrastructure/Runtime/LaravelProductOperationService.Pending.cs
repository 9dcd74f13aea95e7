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
        // Issue 12: mods.
        private Task ResumeModInstallAsync(ProductDetails product, ModSummary mod, IProgress<ProductOperationProgress> progress, CancellationToken token) => throw new NotImplementedException("issue 12");
        private Task EnsureSessionAuthorizationAsync(CancellationToken token) => throw new NotImplementedException("issue 12");
        private SemaphoreSlim GetProductActivityLock(long accessId) => throw new NotImplementedException("issue 12");
        private static void ValidateMod(ModSummary mod) => throw new NotImplementedException("issue 12");
        private static string GetSafePackageFileName(string fileName, long fileId) => throw new NotImplementedException("issue 12");
        private static IReadOnlyList<string> ParsePackageLines(string path) => throw new NotImplementedException("issue 12");
        private static string[] ResolveInstallPaths(string root, IReadOnlyList<string> lines) => throw new NotImplementedException("issue 12");
        private static string[] ResolveStartupPaths(string root, IReadOnlyList<string> lines) => throw new NotImplementedException("issue 12");
        private static string[] ResolveUninstallPaths(string root, IReadOnlyList<string> lines) => throw new NotImplementedException("issue 12");
        private static string ResolveTargetKind(ModSummary mod, string packageRoot, ProductPackageFile file) => throw new NotImplementedException("issue 12");
        private static void VerifyInstalledFiles(string root, string[] paths) => throw new NotImplementedException("issue 12");
        private static void VerifyUninstallFiles(string root, string[] paths) => throw new NotImplementedException("issue 12");
        private static void VerifyEnableFiles(string root, string[] paths) => throw new NotImplementedException("issue 12");
        private static void VerifyStartupFiles(string root, string listPath) => throw new NotImplementedException("issue 12");
        private static void WriteInstallListWithEnableOrder(string targetRoot, string installList, string? enableList) => throw new NotImplementedException("issue 12");
        private static void RequireFilesPresent(string root, IEnumerable<string> paths) => throw new NotImplementedException("issue 12");
        private Task InvokeProtocolAsync(ProductDetails product, string action, string? minimumSiderVersion) => throw new NotImplementedException("issue 12");
        private Task InvokeEnableProtocolAsync(ProductDetails product, string? minimumSiderVersion) => throw new NotImplementedException("issue 12");
        private Task InvokeBackendProtocolAsync(ProductDetails product, string action, string modId) => throw new NotImplementedException("issue 12");
        private Task InvokeBackendRemoveProtocolAsync(ProductDetails product, string modId) => throw new NotImplementedException("issue 12");
        private void CleanupModInstall(ProductDetails product, InstalledModMarker marker) => throw new NotImplementedException("issue 12");
        private void RemoveEmptyModMarker(ProductDetails product) => throw new NotImplementedException("issue 12");
        private static void ThrowIfStorageWriteFailure(ModStorageSnapshot snapshot) => throw new NotImplementedException("issue 12");
        private void RemoveModInstall(ProductDetails product, ModSummary mod, InstalledModMarker marker) => throw new NotImplementedException("issue 12");
        private void RemoveMarker(ProductDetails product, long modId) => throw new NotImplementedException("issue 12");
        private static void RemoveProtectedFile(string root, string path) => throw new NotImplementedException("issue 12");
        private void LogProductEvent(string name, JsonObject data) => throw new NotImplementedException("issue 12");
        private Task TrySendActivationCheckAsync(object manifest, CancellationToken token) => throw new NotImplementedException("issue 12");
        private IDisposable AcquireLock(string key) => throw new NotImplementedException("issue 12");
        private static string GetProductLockKey(long productId) => throw new NotImplementedException("issue 12");
        private static bool IsCacheFileUsable(string path, long size, string? sha256) => throw new NotImplementedException("issue 12");
        private static bool IsLocalDescriptorAvailable(string path) => throw new NotImplementedException("issue 12");
        private static bool IsLocalFileDescriptorAvailable(string path) => throw new NotImplementedException("issue 12");
        private string[] GetLocalDownloadFileNames(long fileId) => throw new NotImplementedException("issue 12");
        private Task DeleteAssociatedLocalDownloadsAsync(long fileId, CancellationToken token) => throw new NotImplementedException("issue 12");
        private Task DownloadToCacheAsync(string url, byte[] apiKey, string localPath, long size, string? sha256, CancellationToken token, ChunkDownloadState? chunkState = null) => throw new NotImplementedException("issue 12");
        private static void PlacePayloadFile(string source, string target) => throw new NotImplementedException("issue 12");
        private static PayloadCopyResult MovePayload(string payloadRoot, string targetRoot, CancellationToken token, IProgress<ProductOperationProgress> progress, ProductOperationStage stage, double start = 0, double end = 100) => throw new NotImplementedException("issue 12");
        private static string SafeCombineRelativePath(string root, string relative) => throw new NotImplementedException("issue 12");
        private static string AppendTrailingSeparator(string path) => throw new NotImplementedException("issue 12");
        private static Task<byte[]> ReadBoundedResponseAsync(HttpResponseMessage response, int max, CancellationToken token) => throw new NotImplementedException("issue 12");

        private sealed partial record PreparedDownloadDto
        {
            public PreparedDownloadDto(ProductPackageFile file, ProductFileDownloadDto download, string downloadUrl, string localPath, bool alreadyValid) : this(null, file.FileName, file.SizeBytes, file.Sha256) => throw new NotImplementedException("issue 12");
            public ProductPackageFile File => throw new NotImplementedException("issue 12");
            public string DownloadUrl => throw new NotImplementedException("issue 12");
            public string? ExternalDownloadUrl => throw new NotImplementedException("issue 12");
            public string LocalPath => throw new NotImplementedException("issue 12");
            public bool AlreadyValid => throw new NotImplementedException("issue 12");
            public ChunkDownloadState? ChunkState { get => throw new NotImplementedException("issue 12"); set => throw new NotImplementedException("issue 12"); }
        }

        private sealed record IdentifiedInstalledModMarker(ModContentIdentity ContentIdentity) : InstalledModMarker(0, "", false, default, []);
        private sealed record ModContentIdentity(long PackageFileId, string InstallSha256, string IdentitySha256);
        private sealed record ProductFileAuthorizationRequest(long ProductId, long ProductFileId, string ProductVersion, DateTimeOffset? ExpiresAt, string Kind, long ModId, long FileId, long Size, string Sha256);
        private sealed record ProductFileDownloadDto(ProductFileIdentity File, string? ExternalDownloadUrl, string? DownloadUrl);
        private sealed record ProductFileIdentity(long FileId, long Size, string Sha256, string? Md5);
        private sealed record ProductDownloadManifest(ProductDownloadMod Mod, ModInstallIdentity InstallIdentity)
        {
            public static implicit operator ProductManifest(ProductDownloadManifest manifest) => throw new NotImplementedException("issue 12");
        }

        private sealed record ProductDownloadMod(IReadOnlyList<ProductDownloadModFile> Files, string IntegrityRoot);
        private sealed record ProductDownloadModFile(long FileId, string Type, long Size, string Sha256);
        private sealed record ModInstallIdentity(long PackageFileId, string InstallSha256);

        private sealed class ProductOperationHttpException(string message, HttpStatusCode statusCode, string? reason = null, Exception? innerException = null)
            : Exception(message, innerException)
        {
            public HttpStatusCode StatusCode { get; } = statusCode;

            public string? Reason { get; } = reason;
        }

        private static class BootstrapPackageParser
        {
            public static string ModPayloadDirectory => throw new NotImplementedException("issue 12");
            public static string FacingPayloadDirectory => throw new NotImplementedException("issue 12");
        }
    }

    /// <summary>Members of other model shapes that alien parts read; the issue in each comment adapts or replaces them.</summary>
    internal static class PendingModelMembers
    {
        extension(IAuthenticationService authentication)
        {
            public string? CurrentApiKey => throw new NotImplementedException("issue 12");
        }

        extension(ProductDetails product)
        {
            public long Id => throw new NotImplementedException("issue 12");
            public string Version => throw new NotImplementedException("issue 12");
            public PendingProductFile File => throw new NotImplementedException("issue 12");
        }

        extension(ProductManifest manifest)
        {
            public PendingManifestProduct Product => throw new NotImplementedException("issue 12");
            public PendingModContent Images => throw new NotImplementedException("issue 12");
            public PendingModContent Text => throw new NotImplementedException("issue 12");
        }

        extension(ModSummary mod)
        {
            public string? MinimumSiderVersion => throw new NotImplementedException("issue 12");
        }
    }

    internal sealed record PendingProductFile(long FileId);
    internal sealed record PendingManifestProduct(long Id, PendingProductFile File, string Version, DateTimeOffset? ExpiresAt);

    internal sealed class PendingModContent
    {
        public bool Exists => throw new NotImplementedException("issue 12");
        public bool SameFileIdentity(string installDirectory, out bool identical) => throw new NotImplementedException("issue 12");
    }
}
