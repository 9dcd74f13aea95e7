/*
 * Immutable record of a device's id, name and optional last-seen time.
 */
namespace RenriDex.Core.Models;

public sealed record LauncherDevice(string Id, string Name, DateTimeOffset? LastSeenAt);
