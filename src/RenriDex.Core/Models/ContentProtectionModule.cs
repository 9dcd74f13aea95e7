/*
 * Immutable record holding a module's path, tier and Sha256 string; equality compares all three.
 */
namespace RenriDex.Core.Models;

public sealed record ContentProtectionModule(string Path, string Tier, string Sha256);
