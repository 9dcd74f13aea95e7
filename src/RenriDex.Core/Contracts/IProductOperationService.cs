/*
 * Contract for what the launcher does with a product: download, install, uninstall, launch, mods,
 * CPU core fix and affinity settings, install and download locations, and storage usage.
 * Long-running steps are async and report ProductOperationProgress, while settings and state
 * lookups are synchronous. Most members take ProductDetails; GetInstalledVersion and
 * GetCachedStorageUsage take ProductSummary, and GetLocalState accepts either.
 */
using RenriDex.Core.Models;

namespace RenriDex.Core.Contracts;

public interface IProductOperationService
{
    bool HasActiveLaunchSessions { get; }
    /// <summary>
    /// Takes no cancellation token, as do PauseModAsync and CancelModAsync.
    /// </summary>
    Task StopAllLaunchSessionsAsync();

    Task DownloadAsync(
        ProductDetails product,
        IProgress<ProductOperationProgress> progress,
        CancellationToken cancellationToken = default);

    Task InstallAsync(ProductDetails product, bool deleteArchivesAfterInstall, IProgress<ProductOperationProgress> progress, CancellationToken cancellationToken = default);
    bool IsInstalled(ProductDetails product);
    bool HasBaseInstallation(ProductDetails product);
    ProductLocalState GetLocalState(ProductDetails product);
    ProductLocalState GetLocalState(ProductSummary product);

    string? GetInstalledVersion(ProductSummary product);

    bool HasInstallLocation(ProductDetails product);
    void SetInstallDrive(ProductDetails product, string driveRoot);
    void PrepareReinstall(ProductDetails product);
    void MarkDownloadPaused(ProductDetails product, string? error = null);

    /// <summary>
    /// Returns bool? while SetCpuFixOverride takes a plain bool, so callers must handle a null
    /// result.
    /// </summary>
    bool? GetCpuFixOverride(ProductDetails product);
    void SetCpuFixOverride(ProductDetails product, bool enabled);

    IReadOnlyList<CpuCoreInfo> GetCpuCores();
    /// <summary>
    /// SetManualCpuAffinity accepts an IReadOnlyList&lt;int&gt;, the same type
    /// IProductDialogService.SelectCpuCores returns once its null (cancelled) result is ruled out.
    /// </summary>
    IReadOnlyList<int> GetManualCpuAffinity(ProductDetails product);
    void SetManualCpuAffinity(ProductDetails product, IReadOnlyList<int> logicalIndices);
    string GetInstallDirectory(ProductDetails product);

    string GetDownloadRoot(ProductDetails product);

    string GetDownloadDirectoryOverride(ProductDetails product);
    void SetDownloadDirectory(ProductDetails product, string directory);
    Task<IReadOnlyList<DirectDownloadLink>> GetDirectDownloadLinksAsync(ProductDetails product, CancellationToken cancellationToken = default);
    Task<ProductLaunchResult> LaunchAsync(ProductDetails product, bool cpuFixEnabled, bool siderEnabled, CancellationToken cancellationToken = default);
    void OpenInstallDirectory(ProductDetails product);
    Task UninstallAsync(ProductDetails product, CancellationToken cancellationToken = default);
    bool IsModInstalled(ProductDetails product, ModSummary mod);
    bool IsModEnabled(ProductDetails product, ModSummary mod);
    Task InstallAndEnableModAsync(ProductDetails product, ModSummary mod, IProgress<ProductOperationProgress> progress, CancellationToken cancellationToken = default);
    Task DisableModAsync(ProductDetails product, ModSummary mod, IProgress<ProductOperationProgress> progress, CancellationToken cancellationToken = default);
    ModRuntimeState GetModRuntimeState(ProductDetails product, ModSummary mod);
    Task PauseModAsync(ProductDetails product, ModSummary mod);
    Task CancelModAsync(ProductDetails product, ModSummary mod);

    /// <summary>
    /// The cached read is synchronous and takes ProductSummary; the async variant needs
    /// ProductDetails and has a forceRefresh flag that defaults to false.
    /// </summary>
    ProductStorageUsage GetCachedStorageUsage(ProductSummary product);
    void InvalidateStorageUsageCache(ProductDetails product);
    Task<ProductStorageUsage> GetStorageUsageAsync(
        ProductDetails product,
        bool forceRefresh = false,
        CancellationToken cancellationToken = default);
}
