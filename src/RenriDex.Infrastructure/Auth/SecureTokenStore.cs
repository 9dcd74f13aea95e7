using System.Security.Cryptography;
using System.Text.Json;
using RenriDex.Core.Models;

namespace RenriDex.Infrastructure.Auth;

/// <summary>The signed-in session, access token included, kept encrypted between launches.</summary>
public sealed class SecureTokenStore
{
    private readonly ProtectedJsonFile<AuthSession> _file = new(PrivateCryptoStrings.SessionFileName, PrivateCryptoStrings.SessionEntropy);

    /// <summary>
    /// Returns null when nothing is stored or the file cannot be read, decrypted or parsed. Other
    /// exceptions propagate.
    /// </summary>
    public async Task<AuthSession?> LoadAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            return await _file.ReadAsync(cancellationToken);
        }
        catch (Exception error) when (error is CryptographicException or JsonException or IOException)
        {
            // A damaged or foreign session file means signing in again.
            return null;
        }
    }

    /// <summary>
    /// Replaces any previously stored session.
    /// </summary>
    public Task SaveAsync(AuthSession session, CancellationToken cancellationToken = default) =>
        _file.WriteAsync(session, cancellationToken);

    public void Clear() => _file.Delete();
}
