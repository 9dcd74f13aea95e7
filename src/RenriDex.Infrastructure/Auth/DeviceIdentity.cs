namespace RenriDex.Infrastructure.Auth;

/// <summary>
/// Device identity information for authentication
/// </summary>
public sealed record DeviceIdentity(
    string Id,
    string Name,
    string FingerprintHash,
    string Platform,
    string AppVersion,
    string PublicKey,
    string PublicKeyFingerprint,
    long ProofTimestamp,
    string ProofNonce,
    string ProofSignature,
    string? HardwareFingerprintHash = null);
