using RenriDex.Core.Models;

namespace RenriDex.Core.Contracts;

public interface IAuthenticationService
{
    AuthSession? CurrentSession { get; }

    event Action<RenriDex.Core.Models.AuthSession?>? SessionChanged;

    Task<RenriDex.Core.Models.LauncherBootstrap> GetBootstrapAsync(CancellationToken cancellationToken = default);
    Task<RenriDex.Core.Models.AuthenticationResult> LoginAsync(
        string login,
        string password,
        string? deviceTransferCode = null,
        CancellationToken cancellationToken = default);
    Task<RenriDex.Core.Models.OtpRequestResult> RequestLoginOtpAsync(string mobile, CancellationToken cancellationToken = default);
    Task<RenriDex.Core.Models.AuthenticationResult> LoginWithOtpAsync(
        string mobile,
        string otpCode,
        CancellationToken cancellationToken = default);

    Task<RenriDex.Core.Models.AuthenticationResult?> RestoreSessionAsync(CancellationToken cancellationToken = default);
    Task<RenriDex.Core.Models.AuthenticationResult?> SwitchToOfflineAsync(CancellationToken cancellationToken = default);
    Task LogoutAsync(CancellationToken cancellationToken = default);
    string? LastOfflineLicenseError { get; }
    Task<bool> TryRefreshOfflineLicenseAsync(CancellationToken cancellationToken = default);
    Task DeactivateInstallationAsync(string slug, CancellationToken cancellationToken = default);
}
