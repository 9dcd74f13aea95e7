namespace RenriDex.Core.Models;

/// <summary>
/// The user's club and VIP club standing, as the launcher shows it
/// </summary>
/// <param name="Points">The user's club coins</param>
/// <param name="LevelTitle">Title of the current club level</param>
/// <param name="LevelBadge">Image or symbol of the level</param>
/// <param name="LevelColorKey">Colour key of the level</param>
/// <param name="LevelNumber">Number of the current level</param>
/// <param name="LevelCount">Number of levels</param>
/// <param name="Xp">Club experience</param>
/// <param name="NextLevelTitle">Title of the next level</param>
/// <param name="XpToNextLevel">Experience left to the next level</param>
/// <param name="ProgressPercent">Progress to the next level, in percent</param>
/// <param name="RankPosition">Place in the loyalty ranking</param>
/// <param name="Members">Number of club members</param>
/// <param name="IsVip">Whether VIP status is active</param>
/// <param name="VipExpiresAt">When VIP status ends</param>
/// <param name="VipDaysLeft">Days left until VIP status ends</param>
/// <param name="VipPointsBonusPercent">VIP club coin bonus, in percent</param>
/// <param name="VipPageUrl">Link to the VIP club page</param>
/// <param name="ClubUrl">Link to the club</param>
public sealed record LauncherClubSummary(
    long Points,
    string LevelTitle,
    string LevelBadge,
    string LevelColorKey,
    int LevelNumber,
    int LevelCount,
    long Xp,
    string NextLevelTitle,
    long XpToNextLevel,
    int ProgressPercent,
    int? RankPosition,
    int Members,
    bool IsVip,
    DateTimeOffset? VipExpiresAt,
    int VipDaysLeft,
    int VipPointsBonusPercent,
    string VipPageUrl,
    string ClubUrl);

/// <summary>
/// A mod's state in the launcher's queue and installation
/// </summary>
/// <param name="QueueId">Queue id</param>
/// <param name="ProductId">Product id</param>
/// <param name="AccessId">The user's access id</param>
/// <param name="ModId">Mod id</param>
/// <param name="ProductTitle">Product title</param>
/// <param name="ModTitle">Mod title</param>
/// <param name="Version">Mod version</param>
/// <param name="State">Current state of the mod</param>
/// <param name="DownloadedBytes">Bytes downloaded</param>
/// <param name="TotalBytes">Total size in bytes</param>
/// <param name="CurrentFile">Current file</param>
/// <param name="BytesPerSecond">Download speed</param>
/// <param name="Error">Error text, if any</param>
/// <param name="UpdatedAt">When it was last updated</param>
public sealed record ModRuntimeState(
    long QueueId,
    long ProductId,
    long AccessId,
    long ModId,
    string ProductTitle,
    string ModTitle,
    string Version,
    ModOperationLocalState State,
    long DownloadedBytes,
    long TotalBytes,
    string CurrentFile,
    double BytesPerSecond,
    string Error,
    DateTimeOffset UpdatedAt)
{
    /// <summary>
    /// Enable after install (null keeps the current setting)
    /// </summary>
    public bool? EnableAfterInstall { get; init; }
}
