/*
 * Immutable policy record grouping path lists, module entries and a strict flag; the five trailing
 * parameters are optional and default to false or null.
 */
namespace RenriDex.Core.Models;

public sealed record ContentProtectionPolicy(
    IReadOnlyList<string> FolderMarkers,
    IReadOnlyList<string> ExactPaths,
    IReadOnlyList<string> ExcludedPaths,
    IReadOnlyList<ContentProtectionModule> Modules,
    bool StrictModules,
    bool EnforceNativeDlls = false,
    IReadOnlyList<string>? AllowedGameDlls = null,
    ContentWatermark? Watermark = null,
    IReadOnlyList<string>? GateFiles = null);

/// <summary>
/// Pairs one Code string with the list of Sites it applies to.
/// </summary>
public sealed record ContentWatermark(string Code, IReadOnlyList<string> Sites);
