using RenriDex.Core.Contracts;

namespace RenriDex.Infrastructure.Api;

// The answers of the library, claim and checkout routes, which no other part of the class declares.
public sealed partial class LaravelCatalogLibraryService : ICatalogService, ILibraryService, ILauncherCommerceService, IDisposable
{
    /// <summary>
    /// Product and Files may be null, while SaleItem is declared non-nullable.
    /// </summary>
    private sealed record LibraryItemDto(long AccessId, LibraryProductDto? Product, LibrarySaleItemDto SaleItem, IReadOnlyList<LibraryFileDto>? Files);

    private sealed record ClaimResultDto(long AccessId);

    private sealed record CheckoutDto(string? BrowserUrl, string? State, DateTimeOffset? ExpiresAt);

    private sealed record ModCheckoutDto(long? LauncherModId, string? BrowserUrl, string? State, DateTimeOffset? ExpiresAt);

    /// <summary>
    /// Every field is nullable, so each must be checked before use.
    /// </summary>
    private sealed record CheckoutResultDto(long? PurchaseAccessId, long? SaleItemId, long? LauncherModId, string? ModGrantSource);
}
