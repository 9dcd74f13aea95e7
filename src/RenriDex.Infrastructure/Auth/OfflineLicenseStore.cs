/*
 * Saves and restores the signed offline licence together with the session it was issued with, in a
 * DPAPI-protected file. SaveAsync verifies before writing, so a licence that fails any check is
 * never stored. RestoreAsync verifies again on every read and marks the returned session as
 * offline. Verify hashes the envelope's payload text and checks the signature of that hash against
 * the pinned public key. It then decodes the payload and copies its expiry, product ids and
 * content keys into the session.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RenriDex.Core.Models;
using RenriDex.Core.Security;
using RenriDex.Infrastructure.Runtime;

namespace RenriDex.Infrastructure.Auth;

/// <summary>
/// Keeps the offline licence the server issued for this account and device. A licence counts only when its
/// signature verifies against the licence key pinned in the product, it names this user and device key, and
/// (when asked) it has not expired; anything else is refused with a CryptographicException.
/// </summary>
public sealed class OfflineLicenseStore
{
    /// <summary>
    /// Payload fields are snake_case, for example device_key_fingerprint and expires_at.
    /// </summary>
    private static readonly JsonSerializerOptions PayloadOptions = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
    };

    private readonly ProtectedJsonFile<StoredLicense> _file = new(PrivateCryptoStrings.OfflineLicenseFileName, PrivateCryptoStrings.OfflineLicenseEntropy);

    public static string PublicKeyPath =>
        Path.Combine(AppContext.BaseDirectory, "RenriDex.Core", "SecurityApproved", "offline_license_public_key.pem");

    public async Task<AuthSession?> SaveAsync(
        OfflineLicenseEnvelope envelope,
        AuthSession session,
        string deviceKeyFingerprint,
        CancellationToken cancellationToken = default)
    {
        var stored = new StoredLicense(envelope, session);
        // Verification comes first: any failure throws CryptographicException and nothing is
        // written.
        var licensed = Verify(stored, deviceKeyFingerprint, requireUnexpired: true);
        // The file keeps the raw envelope and the unverified session; the verified fields are
        // rebuilt from the envelope on each restore.
        await _file.WriteAsync(stored, cancellationToken);
        return licensed;
    }

    public async Task<AuthSession?> RestoreAsync(
        string deviceKeyFingerprint,
        CancellationToken cancellationToken = default,
        bool requireUnexpired = true)
    {
        var stored = await _file.ReadAsync(cancellationToken);
        // A missing file gives null; decrypt and read failures are not caught here and reach the
        // caller.
        return stored is null ? null : Verify(stored, deviceKeyFingerprint, requireUnexpired) with { IsOffline = true };
    }

    public void Clear() => _file.Delete();

    private static AuthSession Verify(StoredLicense stored, string deviceKeyFingerprint, bool requireUnexpired)
    {
        var envelope = stored.Envelope;
        // The signed value is the upper-case hex SHA-256 of the payload text as given (its base64
        // form, in UTF-8), not of the decoded JSON.
        var payloadHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(envelope.Payload)));
        if (ProductPackageSignature.Verify(payloadHash, envelope.Signature, envelope.KeyId, PublicKeyPath).Status != ProductSignatureStatus.Valid)
        {
            throw new CryptographicException("امضای مجوز آفلاین تأیید نشد.");
        }

        // Text that is not base64 makes FromBase64String throw FormatException; a JSON null
        // payload becomes CryptographicException.
        var payload = JsonSerializer.Deserialize<LicensePayload>(Convert.FromBase64String(envelope.Payload), PayloadOptions)
            ?? throw new CryptographicException("محتوای مجوز آفلاین نامعتبر است.");
        // The user id must match exactly; the device fingerprint is compared case-insensitively,
        // so "AB12" matches "ab12".
        if (payload.UserId != stored.Session.User.Id
            || !string.Equals(payload.DeviceKeyFingerprint, deviceKeyFingerprint, StringComparison.OrdinalIgnoreCase))
        {
            throw new CryptographicException("مجوز آفلاین برای این حساب و این دستگاه صادر نشده است.");
        }

        // Expiry is judged by server time: a licence ending at 12:00 server time is refused from
        // 12:00, even when the local clock reads 11:55.
        if (requireUnexpired && payload.ExpiresAt <= ServerClock.UtcNow)
        {
            throw new CryptographicException("مجوز آفلاین منقضی شده است.");
        }

        // Missing product ids or content keys become empty collections. The public key file is
        // read again on each verification and its text is put into the session.
        return stored.Session with
        {
            OfflineExpiresAt = payload.ExpiresAt,
            OfflineProductIds = payload.ProductIds ?? [],
            OfflineContentKeys = new ContentKeyVault(payload.ContentKeys ?? []),
            OfflineLicenseSigningKeyPem = File.ReadAllText(PublicKeyPath)
        };
    }

    private sealed record StoredLicense(OfflineLicenseEnvelope Envelope, AuthSession Session);

    private sealed record LicensePayload(
        long UserId,
        string DeviceKeyFingerprint,
        DateTimeOffset ExpiresAt,
        IReadOnlyList<long>? ProductIds,
        Dictionary<string, string>? ContentKeys);
}
