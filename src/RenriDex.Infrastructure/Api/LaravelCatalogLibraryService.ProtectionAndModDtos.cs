/*
 * Declares private nested record types for content protection, CPU compatibility and mod entries,
 * all scoped to the service class; ContentProtectionDto is only declared here, with its members
 * defined elsewhere in the partial type.
 */
using RenriDex.Core.Contracts;

namespace RenriDex.Infrastructure.Api;

public sealed partial class LaravelCatalogLibraryService : ICatalogService, ILibraryService, ILauncherCommerceService, IDisposable
{
    private sealed partial record ContentProtectionDto;

    /// <summary>
    /// Both values default to null, so a missing code or site list must be handled as absent rather
    /// than empty.
    /// </summary>
    private sealed record ContentWatermarkDto(string? Code = null, IReadOnlyList<string>? Sites = null);

    private sealed record ContentProtectionModuleDto(string? Path = null, string? Tier = null, string? Sha256 = null);

    /// <summary>
    /// Constructed without arguments, this is fully disabled: mode "off" and every flag false.
    /// </summary>
    private sealed record CpuCompatibilityDto(
        bool Enabled = false,
        string DefaultMode = "off",
        bool ApplyToGame = false,
        bool ApplyToSider = false,
        bool AllowUserOverride = false);

    /// <summary>
    /// Only Access and Warning are optional and default to null; every other field must be
    /// supplied.
    /// </summary>
    private sealed record ModDto(
        long Id,
        string Name,
        string ShortDescription,
        string Description,
        string Version,
        string? ImageUrl,
        long SizeBytes,
        int Priority,
        ModGroupDto Group,
        ModCompatibilityDto Compatibility,
        ModPackageDto Package,
        ModAccessDto? Access = null,
        ModWarningDto? Warning = null);

    private sealed partial record ModAccessDto(
        string Type,
        bool Locked,
        string? UnlockSource,
        long? PriceToman);
}
