/*
 * Contract for work on a product's updates: state lookup, download, install, pausing and
 * forgetting installed updates, mostly keyed by a ProductDetails and ProductUpdate pair.
 */
using RenriDex.Core.Models;

namespace RenriDex.Core.Contracts;

public interface IProductUpdateService
{
    ProductUpdateLocalState GetUpdateState(ProductDetails product, ProductUpdate update);
    bool IsUpdateInstalled(ProductDetails product, ProductUpdate update);
    void ForgetInstalledUpdate(ProductDetails product, ProductUpdate update);
    Task DownloadUpdateAsync(
        ProductDetails product,
        ProductUpdate update,
        IProgress<ProductOperationProgress> progress,
        CancellationToken cancellationToken = default);

    Task InstallUpdateAsync(
        ProductDetails product,
        ProductUpdate update,
        bool deleteArchivesAfterInstall,
        IProgress<ProductOperationProgress> progress,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Synchronous and takes optional error text, whereas PauseUpdateAsync below is async with no
    /// error argument and no cancellation token.
    /// </summary>
    void MarkUpdatePaused(ProductDetails product, ProductUpdate update, string? error = null);
    void ResetUpdatesAfterBaseInstall(ProductDetails product);
    Task PauseUpdateAsync(ProductDetails product, ProductUpdate update);
}
