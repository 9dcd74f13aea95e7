/*
 * Immutable records describe a listed mod and its access terms; ModSummary optionally carries a
 * ModAccessInfo and derives its lock state from it.
 */
namespace RenriDex.Core.Models;

public sealed record ModSummary(
    long Id,
    string Title,
    string Description,
    string Version,
    string SizeText,
    string Category,
    string ImageUrl,
    string ExclusivityGroup,
    int Priority,
    bool IsCompatible,
    string CompatibleVersions,
    string InstallTarget,
    IReadOnlyList<ProductPackageFile> Files,
    bool IsInstalled,
    bool IsEnabled,
    string? ArchivePassword = null,
    bool IsPermanent = false,
    string FullDescription = "",
    ModAccessInfo? Access = null,
    string? WarningText = null,
    string? WarningLevel = null)
{
    /// <summary>
    /// A mod with no access info counts as unlocked, so only an attached ModAccessInfo whose
    /// IsLocked is true makes this true.
    /// </summary>
    public bool IsLocked => Access?.IsLocked ?? false;
}

public sealed record ModAccessInfo(
    string Type,
    bool IsLocked,
    string? UnlockSource,
    long? PriceToman)
{
    /// <summary>
    /// Case is ignored, so "Purchase" or "PURCHASE" also counts as a purchase.
    /// </summary>
    public bool IsPurchase => string.Equals(Type, "purchase", StringComparison.OrdinalIgnoreCase);
}
