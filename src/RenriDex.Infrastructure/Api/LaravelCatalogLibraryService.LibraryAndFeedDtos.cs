/*
 * Private nested records holding library products, sale items and files, plus launcher slides,
 * notifications and guides; only code inside this partial service class can create or read them.
 */
using RenriDex.Core.Contracts;

namespace RenriDex.Infrastructure.Api;

public sealed partial class LaravelCatalogLibraryService : ICatalogService, ILibraryService, ILauncherCommerceService, IDisposable
{
    /// <summary>
    /// PictureId is nullable, so a product may have no picture.
    /// </summary>
    private sealed record LibraryProductDto(long Id, string Title, string Slug, long? PictureId);
    private sealed record LibrarySaleItemDto(long Id, string Sku, string Title, string EditionKey, string Version, string Description);
    private sealed record LibraryFileDto(long Id, string Title, string FileName, long SizeBytes);
    /// <summary>
    /// TargetSaleItemId is nullable beside TargetUrl, so a slide need not point at a sale item.
    /// </summary>
    private sealed record LauncherSlideDto(long Id, string Title, string Description, string ButtonText, string ImageUrl, string TargetType, long? TargetSaleItemId, string TargetUrl, int SortOrder);
    /// <summary>
    /// PublishedAt may be null.
    /// </summary>
    private sealed record LauncherNotificationDto(long Id, string Title, string Message, string Type, string ActionText, string ActionUrl, DateTimeOffset? PublishedAt, bool IsRead);
    private sealed record LauncherGuideDto(long Id, string Title, string Summary, string Content, int SortOrder, DateTimeOffset? PublishedAt);
}
