namespace RenriDex.Infrastructure.Runtime;

/// <summary>
/// Result of evaluating the detached RSA signature over a <c>product-integrity-policy.json</c> payload.
/// </summary>
public enum ProductSignatureStatus
{
    /// <summary>No detached signature file accompanies the policy payload.</summary>
    Absent = 1,

    /// <summary>The detached signature cryptographically verifies against an embedded public key.</summary>
    Valid = 0,

    /// <summary>The detached signature is malformed or does not verify against any embedded verifier.</summary>
    Invalid = 2,
}
