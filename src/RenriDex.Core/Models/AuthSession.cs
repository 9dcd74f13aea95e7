using RenriDex.Core.Security;

namespace RenriDex.Core.Models;

/// <summary>
/// A launcher session, either online or offline. <see cref="IsOffline"/>
/// distinguishes the two; offline sessions carry the entitled product ids,
/// the content keys and the license-signing key in PEM form.
/// </summary>
public sealed record AuthSession(
    string AccessToken,
    DateTimeOffset? ExpiresAt,
    LauncherUser User,
    LauncherDevice Device,
    bool IsOffline = false,
    DateTimeOffset? OfflineExpiresAt = null,
    IReadOnlyList<long>? OfflineProductIds = null,
    ContentKeyVault? OfflineContentKeys = null,
    string? OfflineLicenseSigningKeyPem = null);
