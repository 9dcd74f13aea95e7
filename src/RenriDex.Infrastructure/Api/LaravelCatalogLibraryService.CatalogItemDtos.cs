/*
 * Private immutable records that hold pieces of a catalog item's data: access and ownership state,
 * allowed actions, supported launcher features, and help content, each paired with an on/off flag.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using RenriDex.Core.Contracts;
using RenriDex.Core.Models;

namespace RenriDex.Infrastructure.Api;

public sealed partial class LaravelCatalogLibraryService : ICatalogService, ILibraryService, ILauncherCommerceService, IDisposable
{
    private sealed record VipAccessDto(
        bool Enabled,
        bool UnlockedBySubscription);

    /// <summary>
    /// HasAccess and AccessId are nullable, so a missing value stays null instead of reading as
    /// false or zero.
    /// </summary>
    private sealed record OwnershipDto(
        bool Owned,
        bool? HasAccess,
        long? AccessId);

    private sealed record ActionsDto(
        bool CanBuy,
        bool CanClaim,
        bool CanInstall);

    private sealed record CapabilitiesDto(
        bool SupportsInstall,
        bool SupportsLaunch,
        bool SupportsSider,
        bool SupportsVerify,
        bool SupportsRepair,
        bool SupportsUpdate,
        bool SupportsSettings,
        bool SupportsProfiles,
        bool SupportsModManager);

    private sealed record SupportDto(
        bool Enabled,
        string Url);

    /// <summary>
    /// Carries the guide text itself in Content, where the records around it carry a Url.
    /// </summary>
    private sealed record UsageGuideDto(
        bool Enabled,
        string Content);

    private sealed record TutorialsDto(
        bool Enabled,
        string Url);
}
