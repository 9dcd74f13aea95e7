/*
 * Queries for launcher content (products, slides, notifications, guides and the club summary),
 * plus one write that marks a batch of notifications read by id.
 */
using RenriDex.Core.Models;

namespace RenriDex.Core.Contracts;

public interface ICatalogService
{
    Task<IReadOnlyList<ProductSummary>> GetLauncherProductsAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<LauncherSlide>> GetLauncherSlidesAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<LauncherNotification>> GetLauncherNotificationsAsync(CancellationToken cancellationToken = default);
    Task MarkLauncherNotificationsReadAsync(IReadOnlyList<long> notificationIds, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<LauncherGuide>> GetLauncherGuidesAsync(CancellationToken cancellationToken = default);
    Task<LauncherClubSummary> GetClubSummaryAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns the full ProductDetails for one id, where the list queries return ProductSummary
    /// items.
    /// </summary>
    Task<ProductDetails> GetProductAsync(long productId, CancellationToken cancellationToken = default);
}
