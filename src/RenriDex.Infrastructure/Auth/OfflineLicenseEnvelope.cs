/*
 * Immutable record pairing a license payload with its signature, key details and expiry limits.
 */
using System;

namespace RenriDex.Infrastructure.Auth;

/// <summary>
/// Positional record, so two envelopes are equal when all seven fields match.
/// </summary>
public sealed record OfflineLicenseEnvelope(
    string Algorithm,
    string KeyId,
    string Payload,
    string Signature,
    string PublicKey,
    DateTimeOffset ExpiresAt,
    int MaxOfflineDays);
