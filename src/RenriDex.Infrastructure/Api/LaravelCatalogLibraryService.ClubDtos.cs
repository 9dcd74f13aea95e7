/*
 * Declares private positional record shapes nested in the catalog service for mod warnings, game
 * settings and a club summary built from points, level, rank and VIP parts.
 */
using System;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.Text.Json;
using RenriDex.Core.Contracts;
using RenriDex.Core.Models;

namespace RenriDex.Infrastructure.Api;

public sealed partial class LaravelCatalogLibraryService : ICatalogService, ILibraryService, ILauncherCommerceService, IDisposable
{
    private sealed record ModWarningDto(string Text, string Level);
    private sealed record GameSettingsDto(string Command);
    private sealed record ClubSummaryDto(ClubPointsDto Points, ClubLevelDto Level, ClubRankDto Rank, ClubVipDto Vip, string ClubUrl);
    private sealed record ClubPointsDto(long Balance, long LifetimeEarned);
    /// <summary>
    /// NextMinXp is this record's only nullable member, so it alone may hold null.
    /// </summary>
    private sealed record ClubLevelDto(string Title, string Badge, string ColorKey, int Number, int Total, long Xp, string NextTitle, long? NextMinXp, long XpToNext, int ProgressPercent);
    /// <summary>
    /// Position may be null while Members always carries a count.
    /// </summary>
    private sealed record ClubRankDto(int? Position, int Members);
}
