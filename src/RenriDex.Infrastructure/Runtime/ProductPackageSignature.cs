/*
 * Checks a product package's RSA signature against a pinned PEM public key. Verify decodes the hex
 * SHA-256 digest and the base64 signature, derives a key id from the loaded key, and compares it
 * with the supplied id through FixedTimeTextEquals. It then verifies the digest with RSA-PSS.
 * Decode, cryptographic and I/O failures come back as Invalid results with a message.
 */
using System.Security.Cryptography;
using System.Text;

namespace RenriDex.Infrastructure.Runtime;

public sealed record ProductSignatureResult(ProductSignatureStatus Status, string? Message);

public static class ProductPackageSignature
{
    public const bool RequireSignature = false;

    public static string DefaultPublicKeyPath =>
        Path.Combine(AppContext.BaseDirectory, "RenriDex.Core", "SecurityApproved", "product_signing_public_key.pem");

    public static ProductSignatureResult Verify(
        string sha256Hex,
        string? signature,
        string? signatureKeyId,
        string? publicKeyPath = null)
    {
        // A missing signature or key id returns Absent before the key file is read, which keeps
        // unsigned input apart from badly signed input.
        if (string.IsNullOrWhiteSpace(signature) || string.IsNullOrWhiteSpace(signatureKeyId))
        {
            return new ProductSignatureResult(ProductSignatureStatus.Absent, null);
        }

        publicKeyPath ??= DefaultPublicKeyPath;
        if (!File.Exists(publicKeyPath))
        {
            return new ProductSignatureResult(ProductSignatureStatus.Invalid, "Product signing public key is missing.");
        }

        byte[] digest;
        try
        {
            // Whitespace is trimmed first. 64 hex characters decode to 32 bytes, while an odd
            // count such as 63 throws FormatException.
            digest = Convert.FromHexString(sha256Hex.Trim());
        }
        catch (FormatException)
        {
            return new ProductSignatureResult(ProductSignatureStatus.Invalid, "Product SHA256 is not valid hex.");
        }

        // Well-formed hex of the wrong size is rejected here, for example 62 characters decoding
        // to 31 bytes.
        if (digest.Length != SHA256.HashSizeInBytes)
        {
            return new ProductSignatureResult(ProductSignatureStatus.Invalid, "Product SHA256 must be 32 bytes.");
        }

        byte[] signatureBytes;
        try
        {
            signatureBytes = Convert.FromBase64String(signature.Trim());
        }
        catch (FormatException)
        {
            return new ProductSignatureResult(ProductSignatureStatus.Invalid, "Product signature is not valid base64.");
        }

        try
        {
            using var rsa = RSA.Create();
            rsa.ImportFromPem(File.ReadAllText(publicKeyPath).AsSpan());
            var publicKeyInfo = rsa.ExportSubjectPublicKeyInfo();
            // The key id is the lowercase hex SHA-256 of the key's DER SubjectPublicKeyInfo, so
            // the same key gives the same id whichever PEM form it came from.
            var computedKeyId = Convert.ToHexString(SHA256.HashData(publicKeyInfo)).ToLowerInvariant();
            if (!FixedTimeTextEquals(computedKeyId, signatureKeyId))
            {
                return new ProductSignatureResult(ProductSignatureStatus.Invalid, "Product signature key id does not match pinned public key.");
            }

            // VerifyHash takes the precomputed digest without hashing it again.
            var isValid = rsa.VerifyHash(digest, signatureBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
            return isValid
                ? new ProductSignatureResult(ProductSignatureStatus.Valid, null)
                : new ProductSignatureResult(ProductSignatureStatus.Invalid, "Product signature did not verify.");
        }
        catch (CryptographicException)
        {
            return new ProductSignatureResult(ProductSignatureStatus.Invalid, "Product signature verification failed.");
        }
        catch (IOException)
        {
            return new ProductSignatureResult(ProductSignatureStatus.Invalid, "Product signing public key could not be read.");
        }
    }

    /// <summary>
    /// Both sides are trimmed and lowercased, so ids that differ only in case or surrounding
    /// whitespace match. The length check runs before the fixed-time byte comparison.
    /// </summary>
    private static bool FixedTimeTextEquals(string left, string right)
    {
        var leftBytes = Encoding.UTF8.GetBytes(left.Trim().ToLowerInvariant());
        var rightBytes = Encoding.UTF8.GetBytes(right.Trim().ToLowerInvariant());
        return leftBytes.Length == rightBytes.Length && CryptographicOperations.FixedTimeEquals(leftBytes, rightBytes);
    }
}
