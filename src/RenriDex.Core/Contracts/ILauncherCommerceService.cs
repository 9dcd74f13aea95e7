/*
 * Purchase contract: free claims and paid checkouts start from a sale item id, mod checkouts from
 * a mod id, and ConsumeCheckoutAsync turns a state string into a LauncherCheckoutResult.
 */
using RenriDex.Core.Models;

namespace RenriDex.Core.Contracts;

public interface ILauncherCommerceService
{
    /// <summary>Claims a free product and returns the access id it grants.</summary>
    Task<long> ClaimFreeProductAsync(long saleItemId, CancellationToken cancellationToken = default);

    Task<LauncherCheckout> BeginCheckoutAsync(long saleItemId, CancellationToken cancellationToken = default);

    Task<LauncherCheckoutResult> ConsumeCheckoutAsync(string state, CancellationToken cancellationToken = default);

    Task<LauncherCheckout> BeginModCheckoutAsync(long modId, CancellationToken cancellationToken = default);
}
