namespace RenriDex.Infrastructure.Runtime;

/// <summary>Status of a detached RSA-SHA256 signature over a raw <c>content-policies.json</c> payload.</summary>
public enum ContentPolicySignatureStatus
{
    /// <summary>No detached signature file accompanies the policy payload.</summary>
    Absent = 1,

    /// <summary>The detached signature cryptographically verifies against an embedded public key.</summary>
    Valid = 0,

    /// <summary>The detached signature is malformed or does not verify against any embedded verifier.</summary>
    Invalid = 2,
}
