/*
 * Contract for signing in to the launcher: password login with an optional device transfer code, a
 * two-step OTP path (request a code for a mobile number, then log in with it), session restore,
 * offline fallback and logout. The current session is nullable, and SessionChanged carries a
 * nullable AuthSession.
 */
using RenriDex.Core.Models;

namespace RenriDex.Core.Contracts;

public interface IAuthenticationService
{
    AuthSession? CurrentSession { get; }

    event Action<AuthSession?>? SessionChanged;

    Task<LauncherBootstrap> GetBootstrapAsync(CancellationToken cancellationToken = default);
    Task<AuthenticationResult> LoginAsync(
        string login,
        string password,
        string? deviceTransferCode = null,
        CancellationToken cancellationToken = default);
    Task<OtpRequestResult> RequestLoginOtpAsync(string mobile, CancellationToken cancellationToken = default);
    Task<AuthenticationResult> LoginWithOtpAsync(
        string mobile,
        string otpCode,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Unlike the login methods, these two may return null instead of an AuthenticationResult.
    /// </summary>
    Task<AuthenticationResult?> RestoreSessionAsync(CancellationToken cancellationToken = default);
    Task<AuthenticationResult?> SwitchToOfflineAsync(CancellationToken cancellationToken = default);
    Task LogoutAsync(CancellationToken cancellationToken = default);
    string? LastOfflineLicenseError { get; }
    Task<bool> TryRefreshOfflineLicenseAsync(CancellationToken cancellationToken = default);
    Task DeactivateInstallationAsync(string slug, CancellationToken cancellationToken = default);
}
