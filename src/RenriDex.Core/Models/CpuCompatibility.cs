/*
 * Immutable record of four flags plus a DefaultMode string.
 */
namespace RenriDex.Core.Models;

public sealed record CpuCompatibility(bool Enabled, string DefaultMode, bool ApplyToGame, bool ApplyToSider, bool AllowUserOverride);
