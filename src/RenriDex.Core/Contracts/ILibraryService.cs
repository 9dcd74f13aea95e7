/*
 * Lists owned products as ProductSummary items, the same shape the catalog returns.
 */
using RenriDex.Core.Models;

namespace RenriDex.Core.Contracts;

public interface ILibraryService
{
    Task<IReadOnlyList<ProductSummary>> GetOwnedProductsAsync(CancellationToken cancellationToken = default);
}
