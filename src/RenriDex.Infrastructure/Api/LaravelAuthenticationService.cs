/*
 * Talks to the launcher's HTTP API for version bootstrap, password and one-time-code login,
 * session refresh, logout and product deactivation, and keeps the resulting AuthSession in memory
 * and in the token store. Both login paths end in CompleteOnlineLoginAsync, which sets the bearer
 * header, tries to fetch a fresh offline licence, falls back to a cached one, then saves the
 * session. When the server does not answer, RestoreSessionAsync and SwitchToOfflineAsync rebuild
 * the session from the signed offline licence, but only for the same user id. One HttpClient
 * carries the bearer token as a default header, so every call uses whichever token was applied
 * last. _serverUnavailable records the last observed reachability and decides whether logout
 * contacts the server. Error bodies are parsed into ApiErrorDto and turned into Persian user
 * messages.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using RenriDex.Core.Contracts;
using RenriDex.Core.Models;
using RenriDex.Infrastructure.Auth;

namespace RenriDex.Infrastructure.Api;

/// <summary>
/// Disposable because it creates and owns its HttpClient; Dispose releases that client and the
/// handlers passed to it.
/// </summary>
public sealed class LaravelAuthenticationService : IAuthenticationService, IDisposable
{
    /// <summary>
    /// Shared by every call. Its default headers are changed by ApplyBearerToken and
    /// ClearLocalSession, so a token change affects all later requests on this instance.
    /// </summary>
    private readonly HttpClient _httpClient;
    private readonly LauncherApiOptions _options;
    private readonly DeviceIdentityService _deviceIdentity;
    private readonly SecureTokenStore _tokenStore;
    private readonly OfflineLicenseStore _offlineLicenseStore;

    /// <summary>
    /// Set true after a failed bootstrap, an offline restore or a switch to offline. Set false
    /// after a successful bootstrap, session refresh or online login. LogoutAsync skips the server
    /// call while it is true.
    /// </summary>
    private bool _serverUnavailable;

    /// <summary>
    /// Snake-case naming maps a property such as DownloadMaxConnections to download_max_connections
    /// in both directions. Reading ignores case, so differently cased keys from the server still
    /// bind.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true
    };

    public LaravelAuthenticationService(
        LauncherApiOptions options,
        DeviceIdentityService deviceIdentity,
        SecureTokenStore tokenStore,
        OfflineLicenseStore offlineLicenseStore)
    {
        _options = options;
        _deviceIdentity = deviceIdentity;
        _tokenStore = tokenStore;
        _offlineLicenseStore = offlineLicenseStore;
        // The 30-second timeout surfaces as an OperationCanceledException while the caller's token
        // is not cancelled. The login methods use exactly that condition to report
        // request-timeout.
        _httpClient = new HttpClient(new ServerClockHandler(new HttpClientHandler()))
        {
            BaseAddress = options.BaseAddress,
            Timeout = TimeSpan.FromSeconds(30)
        };
        _httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        // Sent on every request together with the fingerprint-version constant, so the server can
        // tell which client and fingerprint scheme it is talking to.
        _httpClient.DefaultRequestHeaders.Add("X-Launcher-Version", options.AppVersion);
        _httpClient.DefaultRequestHeaders.Add("X-Device-Fingerprint-Version", DeviceIdentityService.FingerprintVersion);
    }

    /// <summary>
    /// Assigned only through SetCurrentSession, so every change also raises SessionChanged.
    /// </summary>
    public AuthSession? CurrentSession { get; private set; }

    /// <summary>
    /// Raised with null when the local session is cleared, and with the new session on login,
    /// restore or offline-licence renewal.
    /// </summary>
    public event Action<AuthSession?>? SessionChanged;

    /// <summary>
    /// Unlike the login methods, this one throws on failure instead of returning a result. It also
    /// records server reachability in _serverUnavailable on the way.
    /// </summary>
    public async Task<LauncherBootstrap> GetBootstrapAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var url = "api/launcher/bootstrap?platform=windows&channel=stable&current_version="
                      + Uri.EscapeDataString(_options.AppVersion)
                      + "&active=true";
            // Best-effort hint for the server: without a device identity the
            // anonymous request is still valid.
            try
            {
                // Any failure here is swallowed, so the bootstrap request goes out without
                // device_id rather than failing.
                var bootstrapDevice = await _deviceIdentity.GetAsync(cancellationToken);
                url += "&device_id=" + Uri.EscapeDataString(bootstrapDevice.Id);
            }
            catch
            {
                // Identity unavailable - the anonymous resolve is still correct.
            }

            using var response = await _httpClient.GetAsync(url, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                // A non-success status counts as the server being unavailable, which makes a later
                // LogoutAsync skip its server call.
                _serverUnavailable = true;
                throw await CreateApiExceptionAsync(response, cancellationToken);
            }

            // A JSON null body throws here. The flag keeps its previous value, because the catch
            // below only handles HTTP and cancellation errors.
            var envelope = await response.Content.ReadFromJsonAsync<ApiEnvelope<BootstrapDto>>(_jsonOptions, cancellationToken)
                ?? throw new LauncherApiException("invalid-response", "پاسخ استعلام نسخه از سرور نامعتبر بود.");
            _serverUnavailable = false;
            // Prefer the server's value; fall back to the client default if it is
            // missing or out of range.
            Infrastructure.Runtime.LaravelProductOperationService.DownloadMaxConnections =
                envelope.Data.DownloadMaxConnections is > 0 and <= 8
                    ? envelope.Data.DownloadMaxConnections
                    : 8;
            // Point the prerequisite installer at the host the downloads come from.
            if (Uri.TryCreate(envelope.Data.DownloadUrl, UriKind.Absolute, out var downloadUri))
            {
                Infrastructure.Runtime.GamePrerequisites.PrerequisiteBaseUrl =
                    new Uri(downloadUri, "/api/launcher/prerequisites/").ToString();
            }
            // Missing version fields fall back to the running AppVersion, and a missing file size
            // becomes 0. DownloadMaxConnections is clamped the same way as above: 4 stays 4, while
            // 0 or 12 becomes 8.
            return new LauncherBootstrap(
                envelope.Data.LatestVersion ?? _options.AppVersion,
                envelope.Data.MinimumSupportedVersion ?? _options.AppVersion,
                envelope.Data.UpdateAvailable,
                envelope.Data.Maintenance?.Enabled == true,
                envelope.Data.Maintenance?.Message,
                envelope.Data.ForceUpdate,
                envelope.Data.DownloadUrl,
                envelope.Data.FileName,
                envelope.Data.FileSizeBytes ?? 0L,
                envelope.Data.Sha256,
                envelope.Data.Signature,
                envelope.Data.SignatureKeyId,
                envelope.Data.ReleaseNotes,
                envelope.Data.ReleasePublishedAt,
                envelope.Data.SetupDownloadUrl,
                envelope.Data.DownloadMaxConnections is > 0 and <= 8
                    ? envelope.Data.DownloadMaxConnections
                    : 8,
                // Optional, so an absent field or an older server both leave the
                // warning off.
                string.IsNullOrWhiteSpace(envelope.Data.Network?.Warning)
                    ? null
                    : envelope.Data.Network.Warning,
                envelope.Data.Network?.Blocked == true);
        }
        catch (Exception error) when (error is HttpRequestException or OperationCanceledException)
        {
            // Network failures, timeouts and caller cancellation all mark the server unavailable
            // before the exception is rethrown unchanged.
            _serverUnavailable = true;
            throw;
        }
    }

    /// <summary>
    /// Server and network failures come back as a failed AuthenticationResult with a code and a
    /// message. A blank transfer code is sent as null, and other codes are trimmed.
    /// </summary>
    public async Task<AuthenticationResult> LoginAsync(
        string login,
        string password,
        string? deviceTransferCode = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // The device identity is read before the request, so it can be mapped into the body
            // and reused when the session is built. Failures here are not caught unless they are
            // network or timeout errors.
            var device = await _deviceIdentity.GetAsync(cancellationToken);
            var request = new LoginRequestDto(
                login.Trim(),
                password,
                MapDevice(device),
                string.IsNullOrWhiteSpace(deviceTransferCode) ? null : deviceTransferCode.Trim());

            using var response = await _httpClient.PostAsJsonAsync("api/launcher/login", request, _jsonOptions, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                // The error code is passed through unchanged, while the message shown to the user
                // comes from ToPersianMessage.
                var error = await ReadErrorAsync(response, cancellationToken);
                return AuthenticationResult.Failure(
                    error.Code,
                    ToPersianMessage(error));
            }

            var envelope = await response.Content.ReadFromJsonAsync<LoginEnvelopeDto>(_jsonOptions, cancellationToken);
            // A null envelope is tolerated because CompleteOnlineLoginAsync checks Data with
            // null-conditional access and reports invalid-response.
            return await CompleteOnlineLoginAsync(envelope!, device, cancellationToken);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Only a timeout reaches this branch. Cancellation by the caller fails the filter and
            // propagates to the caller.
            return AuthenticationResult.Failure("request-timeout", "زمان اتصال به سرور به پایان رسید.");
        }
        catch (HttpRequestException)
        {
            return AuthenticationResult.Failure("network-error", "اتصال به سرور برقرار نشد.");
        }
    }

    /// <summary>
    /// Asks the server to send a login code to the trimmed mobile number. It needs no device
    /// identity and does not touch the session or the bearer header.
    /// </summary>
    public async Task<OtpRequestResult> RequestLoginOtpAsync(string mobile, CancellationToken cancellationToken = default)
    {
        try
        {
            var request = new OtpRequestDto(mobile.Trim());
            using var response = await _httpClient.PostAsJsonAsync(
                "api/launcher/login/otp/request",
                request,
                _jsonOptions,
                cancellationToken);

            if (!response.IsSuccessStatusCode)
            {
                var error = await ReadErrorAsync(response, cancellationToken);
                return OtpRequestResult.Failure(ToPersianMessage(error));
            }

            var envelope = await response.Content.ReadFromJsonAsync<OtpRequestEnvelopeDto>(_jsonOptions, cancellationToken);
            // A missing body or missing data is reported as a failure rather than as a success
            // with zero timers.
            if (envelope?.Data is null)
            {
                return OtpRequestResult.Failure("پاسخ ارسال کد نامعتبر بود.");
            }

            // Passes the server's retry and expiry seconds through for a countdown. A default text
            // is used when the server sends no message.
            return OtpRequestResult.Success(
                envelope.Data.AlreadySent,
                envelope.Data.RetryAfterSeconds,
                envelope.Data.ExpiresAfterSeconds,
                envelope.Message ?? "کد ارسال شد.");
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return OtpRequestResult.Failure("زمان اتصال به سرور به پایان رسید.");
        }
        catch (HttpRequestException)
        {
            return OtpRequestResult.Failure("اتصال به سرور برقرار نشد.");
        }
    }

    /// <summary>
    /// Same flow as LoginAsync, but the body carries the trimmed mobile number and code instead of
    /// credentials and a transfer code.
    /// </summary>
    public async Task<AuthenticationResult> LoginWithOtpAsync(
        string mobile,
        string otpCode,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var device = await _deviceIdentity.GetAsync(cancellationToken);
            var request = new OtpLoginRequestDto(mobile.Trim(), otpCode.Trim(), MapDevice(device));

            using var response = await _httpClient.PostAsJsonAsync(
                "api/launcher/login/otp",
                request,
                _jsonOptions,
                cancellationToken);

            if (!response.IsSuccessStatusCode)
            {
                var error = await ReadErrorAsync(response, cancellationToken);
                return AuthenticationResult.Failure(error.Code, ToPersianMessage(error));
            }

            var envelope = await response.Content.ReadFromJsonAsync<LoginEnvelopeDto>(_jsonOptions, cancellationToken);
            return await CompleteOnlineLoginAsync(envelope!, device, cancellationToken);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return AuthenticationResult.Failure("request-timeout", "زمان اتصال به سرور به پایان رسید.");
        }
        catch (HttpRequestException)
        {
            return AuthenticationResult.Failure("network-error", "اتصال به سرور برقرار نشد.");
        }
    }

    /// <summary>
    /// Returns success only after the server accepts the refresh. It returns unauthorized after an
    /// explicit rejection. In every other case it tries the offline licence.
    /// </summary>
    public async Task<AuthenticationResult> RestoreSessionAsync(CancellationToken cancellationToken = default)
    {
        // Load the persisted session into memory before refreshing, so a newly
        // started launcher can resume it.
        if (CurrentSession?.AccessToken is null)
        {
            // After a fresh start only the token store holds the session. The bearer header must
            // be applied before the refresh request so that request is authenticated.
            var stored = await _tokenStore.LoadAsync(cancellationToken);
            if (stored is not null)
            {
                ApplyBearerToken(stored.AccessToken);
                SetCurrentSession(stored);
            }
        }

        if (CurrentSession?.AccessToken is null)
        {
            // No stored credential at all.
            return AuthenticationResult.Failure("unauthenticated", "نشست آفلاین یافت نشد.");
        }

        // Besides network errors and timeouts, any other non-success status, such as 500 or 503,
        // also falls through to the offline path.
        try
        {
            // The response body is not read, so the in-memory session and token stay as they were;
            // success only confirms that the token is still accepted.
            using var response = await _httpClient.PostAsync("api/launcher/session/refresh", content: null, cancellationToken);
            if (response.IsSuccessStatusCode)
            {
                _serverUnavailable = false;
                return AuthenticationResult.Success(CurrentSession, "اعتبار ورود تازه شد.");
            }

            // The server rejected the token: drop the local session so the user
            // signs in again.
            if (response.StatusCode is HttpStatusCode.Unauthorized
                or HttpStatusCode.Forbidden
                or HttpStatusCode.UnprocessableEntity)
            {
                // Clearing also wipes the token store and the offline licence, so a rejected user
                // cannot fall back to offline mode afterwards.
                ClearLocalSession();
                return AuthenticationResult.Failure("unauthorized", "نشست ورود منقضی شده است.");
            }
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // fall through to the offline-licence path
        }
        catch (HttpRequestException)
        {
            // fall through to the offline-licence path
        }

        // The server did not answer; fall back to the offline licence.
        return await TryRestoreOfflineAsync(CurrentSession, cancellationToken);
    }

    /// <summary>
    /// Local state is cleared in the finally block whatever happens. Network errors and any
    /// cancellation are swallowed, and other exceptions still propagate after the clear.
    /// </summary>
    public async Task LogoutAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var accessToken = CurrentSession?.AccessToken
                ?? (await _tokenStore.LoadAsync(cancellationToken))?.AccessToken;
            // With no token, or with the server already marked unreachable, only the local clear
            // runs.
            if (string.IsNullOrWhiteSpace(accessToken) || _serverUnavailable)
            {
                return;
            }

            // The token may come only from the store, so it is applied explicitly before the call.
            // The response is then ignored.
            ApplyBearerToken(accessToken);
            using var response = await _httpClient.PostAsync("api/launcher/logout", content: null, cancellationToken);
        }
        catch (Exception error) when (error is HttpRequestException or OperationCanceledException)
        {
            // The local session is cleared below either way.
        }
        finally
        {
            ClearLocalSession();
        }
    }

    /// <summary>
    /// Marks the server unavailable before restoring. The flag stays true even if no valid offline
    /// licence is found.
    /// </summary>
    public async Task<AuthenticationResult> SwitchToOfflineAsync(CancellationToken cancellationToken = default)
    {
        if (CurrentSession is null)
        {
            var stored = await _tokenStore.LoadAsync(cancellationToken);
            if (stored is null)
            {
                // Nothing persisted either - there is no session to switch.
                return AuthenticationResult.Failure("unauthenticated", "نشست آفلاین یافت نشد.");
            }

            _serverUnavailable = true;
            return await TryRestoreOfflineAsync(stored, cancellationToken);
        }

        _serverUnavailable = true;
        return await TryRestoreOfflineAsync(CurrentSession, cancellationToken);
    }

    private void ApplyBearerToken(string token)
    {
        _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
    }

    /// <summary>
    /// SessionChanged fires with null before the header and both stores are cleared, so handlers
    /// still see the header and the stored data at that moment.
    /// </summary>
    private void ClearLocalSession()
    {
        SetCurrentSession(null);
        _httpClient.DefaultRequestHeaders.Authorization = null;
        _tokenStore.Clear();
        _offlineLicenseStore.Clear();
    }

    private void SetCurrentSession(AuthSession? session)
    {
        CurrentSession = session;
        SessionChanged?.Invoke(session);
    }

    /// <summary>
    /// Requests a licence with the current bearer header and lets the offline licence store save
    /// and verify it against the session and device key. Callers copy only the offline fields of
    /// the returned session.
    /// </summary>
    private async Task<AuthSession?> RefreshOfflineLicenseAsync(
        AuthSession session,
        string deviceKeyFingerprint,
        CancellationToken cancellationToken)
    {
        using var response = await _httpClient.PostAsync("api/launcher/session/offline-license", content: null, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw await CreateApiExceptionAsync(response, cancellationToken);
        }

        var envelope = await response.Content.ReadFromJsonAsync<ApiEnvelope<OfflineLicenseEnvelope>>(_jsonOptions, cancellationToken)
            ?? throw new LauncherApiException("invalid-response", "پاسخ تمدید آفلاین حساب نامعتبر بود.");

        return await _offlineLicenseStore.SaveAsync(envelope.Data, session, deviceKeyFingerprint, cancellationToken);
    }

    /// <summary>
    /// Holds the text of the last failed offline-licence renewal, in the form "code: message" when
    /// the server gave a code. It is reset to null after a successful renewal.
    /// </summary>
    public string? LastOfflineLicenseError { get; private set; }

    /// <summary>
    /// Converts the expected renewal failures into a null result so login can continue without a
    /// fresh licence. Cancellation by the caller is not caught and still propagates.
    /// </summary>
    private async Task<AuthSession?> TryRefreshOfflineLicenseAsync(
        AuthSession session,
        string deviceKeyFingerprint,
        CancellationToken cancellationToken)
    {
        try
        {
            // Success clears the previous error before returning the licence-backed session.
            var refreshed = await RefreshOfflineLicenseAsync(session, deviceKeyFingerprint, cancellationToken);
            LastOfflineLicenseError = null;
            return refreshed;
        }
        catch (Exception error) when (error is HttpRequestException                                       // server down / unreachable
                                    or LauncherApiException                                               // server refused
                                    or System.Security.Cryptography.CryptographicException                // offline keys unavailable / invalid
                                    or System.Text.Json.JsonException                                     // malformed envelope
                                    || error is OperationCanceledException && !cancellationToken.IsCancellationRequested) // licence call timed out
        {
            // Remember why it failed so the settings page can show it.
            LastOfflineLicenseError = error is LauncherApiException api && !string.IsNullOrWhiteSpace(api.Code)
                ? $"{api.Code}: {api.Message}"
                : error.Message;
            return null;
        }
    }

    // Renews the offline licence for the current online session. Returns false
    // when there is no online session or the renewal did not succeed.
    public async Task<bool> TryRefreshOfflineLicenseAsync(CancellationToken cancellationToken = default)
    {
        // Matches only a non-null session with IsOffline false. A session restored from the
        // offline licence cannot renew through this method.
        if (CurrentSession is not { IsOffline: false } session)
        {
            return false;
        }

        var device = await _deviceIdentity.GetAsync(cancellationToken);
        var refreshed = await TryRefreshOfflineLicenseAsync(session, device.PublicKeyFingerprint, cancellationToken);
        if (refreshed is null)
        {
            return false;
        }

        // Only the four offline fields change. The access token, user and device come from the
        // existing session.
        var updated = session with
        {
            OfflineExpiresAt = refreshed.OfflineExpiresAt,
            OfflineProductIds = refreshed.OfflineProductIds,
            OfflineContentKeys = refreshed.OfflineContentKeys,
            OfflineLicenseSigningKeyPem = refreshed.OfflineLicenseSigningKeyPem
        };
        SetCurrentSession(updated);
        // The renewed session is also persisted, so a later restore from the token store has the
        // new licence fields.
        await _tokenStore.SaveAsync(updated, cancellationToken);
        return true;
    }

    // Tells the server that this device's installation of the product is gone.
    public async Task DeactivateInstallationAsync(string slug, CancellationToken cancellationToken = default)
    {
        // The slug is escaped so characters such as spaces or slashes stay inside one path
        // segment. A non-success status throws LauncherApiException, and network errors propagate
        // uncaught.
        using var response = await _httpClient.PostAsync(
            "api/launcher/products/" + Uri.EscapeDataString(slug) + "/installation/deactivate",
            content: null,
            cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw await CreateApiExceptionAsync(response, cancellationToken);
        }
    }

    /// <summary>
    /// Used only after a failed renewal during login. It accepts an expired licence, because
    /// requireUnexpired is false, as long as the user id matches.
    /// </summary>
    private async Task<AuthSession?> TryReadCachedOfflineLicenseAsync(
        long expectedUserId,
        string deviceKeyFingerprint,
        CancellationToken cancellationToken)
    {
        try
        {
            var restored = await _offlineLicenseStore.RestoreAsync(deviceKeyFingerprint, cancellationToken, requireUnexpired: false);
            // When the store returns null, the comparison is false and the result is null.
            return restored?.User.Id == expectedUserId ? restored : null;
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            // A licence that fails cryptographic checks is treated as absent rather than failing
            // the login.
            return null;
        }
    }

    // Restores a session from the signed local offline licence when the server
    // cannot be reached.
    private async Task<AuthenticationResult> TryRestoreOfflineAsync(
        AuthSession? stored,
        CancellationToken cancellationToken)
    {
        try
        {
            // Unlike the cached read during login, this restore requires an unexpired licence
            // bound to this device's key fingerprint.
            var device = await _deviceIdentity.GetAsync(cancellationToken);

            var restored = await _offlineLicenseStore.RestoreAsync(
                device.PublicKeyFingerprint,
                cancellationToken,
                requireUnexpired: true);
            // The stored session's user must equal the licence user. This stops one account's
            // licence from opening another account's session.
            if (restored is null || stored is null || restored.User.Id != stored.User.Id)
            {
                return AuthenticationResult.Failure("offline-license-unavailable", "مجوز آفلاین معتبر برای ورود وجود ندارد.");
            }

            // The restored session replaces the in-memory one and its token becomes the bearer
            // header. The server stays marked unavailable, so logout will not call it.
            SetCurrentSession(restored);
            ApplyBearerToken(restored.AccessToken);
            _serverUnavailable = true;
            return AuthenticationResult.Success(restored, $"نشست با مجوز آفلاین تا {restored.OfflineExpiresAt:yyyy/MM/dd HH:mm} فعال است.");
        }
        catch (System.Security.Cryptography.CryptographicException error)
        {
            // Only cryptographic failures are turned into a result. Other failures from the device
            // identity or the store propagate.
            return AuthenticationResult.Failure("offline-license-invalid", error.Message);
        }
    }

    /// <summary>
    /// When the server omits device data, the local identity is used, with the current UTC time as
    /// last-seen.
    /// </summary>
    private static AuthSession MapSession(LoginDataDto data, DeviceIdentity localDevice)
    {
        return new AuthSession(
            data.AccessToken,
            data.ExpiresAt,
            MapUser(data.User),
            data.Device is null
                ? new LauncherDevice(localDevice.Id, localDevice.Name, DateTimeOffset.UtcNow)
                : new LauncherDevice(data.Device.Id, data.Device.Name, data.Device.LastSeenAt));
    }

    /// <summary>
    /// The order matters: the bearer header is set, then the licence is renewed or read from cache,
    /// then the session is published and saved, then reachability is recorded.
    /// </summary>
    private async Task<AuthenticationResult> CompleteOnlineLoginAsync(
        LoginEnvelopeDto envelope,
        DeviceIdentity device,
        CancellationToken cancellationToken)
    {
        // Rejects a null envelope, null data, a null token or a null user before any state
        // changes.
        if (envelope?.Data?.AccessToken is null || envelope.Data.User is null)
        {
            return AuthenticationResult.Failure("invalid-response", "پاسخ ورود نامعتبر است.");
        }

        var session = MapSession(envelope.Data, device);
        // The offline-licence request that follows relies on this default Authorization header.
        ApplyBearerToken(session.AccessToken);
        var refreshed = await TryRefreshOfflineLicenseAsync(session, device.PublicKeyFingerprint, cancellationToken);
        if (refreshed is null)
        {
            // The refresh failed; fall back to a licence already cached on this device.
            refreshed = await TryReadCachedOfflineLicenseAsync(session.User.Id, device.PublicKeyFingerprint, cancellationToken);
        }
        if (refreshed is not null)
        {
            session = session with
            {
                OfflineExpiresAt = refreshed.OfflineExpiresAt,
                OfflineProductIds = refreshed.OfflineProductIds,
                OfflineContentKeys = refreshed.OfflineContentKeys,
                OfflineLicenseSigningKeyPem = refreshed.OfflineLicenseSigningKeyPem
            };
        }

        SetCurrentSession(session);
        await _tokenStore.SaveAsync(session, cancellationToken);
        _serverUnavailable = false;

        // The licence-specific success text appears only when some licence, fresh or cached, was
        // attached.
        return AuthenticationResult.Success(session, refreshed is null
            ? envelope.Message
            : "ورود و مجوز آفلاین با موفقیت فعال شدند.");
    }

    /// <summary>
    /// Copies the identity and its proof fields one-to-one into the request DTO that is serialized
    /// in snake case.
    /// </summary>
    private static DeviceDto MapDevice(DeviceIdentity device)
    {
        return new DeviceDto(
            device.Id,
            device.Name,
            device.FingerprintHash,
            device.Platform,
            device.AppVersion,
            device.PublicKey,
            device.PublicKeyFingerprint,
            device.ProofTimestamp,
            device.ProofNonce,
            device.ProofSignature,
            device.HardwareFingerprintHash);
    }

    /// <summary>
    /// When DisplayName is blank, the non-blank first and last names are joined with a space. For
    /// example, first name "X" with a blank last name gives "X", and both blank give an empty
    /// string.
    /// </summary>
    private static LauncherUser MapUser(UserDto user)
    {
        return new LauncherUser(
            user.Id,
            string.IsNullOrWhiteSpace(user.DisplayName)
                ? string.Join(' ', new[] { user.FirstName, user.LastName }.Where(x => !string.IsNullOrWhiteSpace(x)))
                : user.DisplayName!,
            user.FirstName,
            user.LastName,
            user.Email,
            user.Mobile);
    }

    /// <summary>
    /// Wraps the parsed error message together with the HTTP status, so callers of the throwing
    /// methods keep the code, the message and the status.
    /// </summary>
    private async Task<LauncherApiException> CreateApiExceptionAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        var error = await ReadErrorAsync(response, cancellationToken);
        return new LauncherApiException(error.Code, ToPersianMessage(error), response.StatusCode);
    }

    /// <summary>
    /// A body that is null or cannot be parsed as JSON becomes an error with a null code and a
    /// message carrying the numeric status, such as 503.
    /// </summary>
    private async Task<ApiErrorDto> ReadErrorAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        try
        {
            return await response.Content.ReadFromJsonAsync<ApiErrorDto>(_jsonOptions, cancellationToken)
                ?? new ApiErrorDto(null, $"خطای سرور: {(int)response.StatusCode}");
        }
        catch (Exception error) when (error is JsonException or NotSupportedException)
        {
            return new ApiErrorDto(null, $"خطای سرور: {(int)response.StatusCode}");
        }
    }

    /// <summary>
    /// Checks apply in this order: the permanent-session code or text, then a mobile-length
    /// message, then the known codes. Unknown codes fall back to the first validation message, then
    /// the server message, then a generic text.
    /// </summary>
    private static string ToPersianMessage(ApiErrorDto error)
    {
        if (error.Code is "NO_PERMANENT_LAUNCHER_SESSION" or "permanent-launcher-session-required"
            || error.Message?.Contains("Permanent launcher session", StringComparison.OrdinalIgnoreCase) == true)
        {
            return "حساب کاربری دارای نشست ثابت انگیزه است که با این نسخه سازگار نمی‌باشد. لطفا نسخه جدید را نصب نمایید.";
        }

        var firstValidationMessage = FirstValidationMessage(error);
        if (IsMobileLengthMessage(firstValidationMessage) || IsMobileLengthMessage(error.Message))
        {
            return "شماره موبایل باید ۱۱ رقمی باشد.";
        }

        // For too-many-attempts, the clock-skew text is chosen only when ServerClock is
        // synchronized and the offset is at least one minute. For example, an offset of -3.4
        // minutes is shown as 3.
        return error.Code switch
        {
            "otp-cooldown" => "کد فعال قبلی هنوز منقضی نشده است. پس از پایان شمارش معکوس، کد جدید درخواست کنید.",
            "otp-resend-blocked" => string.IsNullOrWhiteSpace(error.Message) ? "ارسال مجدد کد هنوز مجاز شمرده نشده است." : error.Message,
            "invalid-otp" => string.IsNullOrWhiteSpace(error.Message) ? "کد ورود نادرست است یا منقضی شده است." : error.Message,
            "invalid-credentials" => "نام کاربری یا کلمه عبور نادرست است.",
            "invalid-json" => string.IsNullOrWhiteSpace(error.Message) ? "اطلاعات ارسالی به سرور معتبر نبود." : error.Message,
            "unauthorized" => "نشست ورود منقضی شده است. دوباره وارد شوید.",
            "too-many-attempts" => ServerClock.IsSynchronized && Math.Abs(ServerClock.Offset.TotalMinutes) >= 1
                ? $"ساعت سیستم این رایانه حدود {Math.Abs(ServerClock.Offset.TotalMinutes):0} دقیقه با سرور مجازی همگام نیست (ساعت سیستم را بررسی کنید). بازه درخواست کد پیامکی حساب ممکن است هنوز فعال باشد."
                : "در چند ساعت اخیر تعداد درخواست‌های کد بیش از حد بوده است. بازه درخواست کد پیامکی حساب ممکن است هنوز فعال باشد و ساعت سیستم این رایانه نیز باید با سرور همگام باشد.",
            "LOGIN_TEMPORARILY_LOCKED" => "حساب موقتا قفل شده است. پس از زمان اعلام شده دوباره تلاش کنید.",
            "DEVICE_TRANSFER_EXPIRED" => "کد انتقال دستگاه منقضی شده است. لطفا کد جدیدی دریافت کنید.",
            "DEVICE_TRANSFER_INVALID" => string.IsNullOrWhiteSpace(error.Message) ? "کد انتقال دستگاه نانوشته یا نامعتبر است." : error.Message,
            "DEVICE_LIMIT_REACHED" => "این رایانه قبلا در حساب کاربری ثبت شده است. برای توسعه کمتر از شش ماه از دستگاه فعلی باید وارد حساب شوید تا به کد انتقال دسترسی پیدا کنید و برای رفع محدودیت کدی به دستگاه جدید بدهید، یا پس از شش ماه می‌توانید خودتان دستگاه جدیدی اضافه کنید.",
            _ => firstValidationMessage ?? (string.IsNullOrWhiteSpace(error.Message) ? "خطای نامشخص از سمت سرور" : error.Message)
        };
    }

    /// <summary>
    /// Takes the first message of the first field in the dictionary's enumeration order. It returns
    /// null when Errors is null or every list is empty.
    /// </summary>
    private static string? FirstValidationMessage(ApiErrorDto error)
    {
        return error.Errors?.Values.SelectMany(messages => messages).FirstOrDefault();
    }

    /// <summary>
    /// Both conditions must hold. "The mobile must be 11 digits." matches, while "Code must be 6
    /// digits" has neither "mobile" nor "11" and does not match.
    /// </summary>
    private static bool IsMobileLengthMessage(string? message)
    {
        return !string.IsNullOrWhiteSpace(message)
            && (message.Contains("mobile", StringComparison.OrdinalIgnoreCase)
                || message.Contains("11"))
            && (message.Contains("must be")
                || message.Contains("باید", StringComparison.OrdinalIgnoreCase)
                || message.Contains("11 digits"));
    }

    /// <summary>
    /// Disposes the owned HttpClient. The instance should not be used afterwards, because every API
    /// method goes through that client.
    /// </summary>
    public void Dispose()
    {
        _httpClient.Dispose();
    }

    /// <summary>
    /// Serialized as the device object in login requests. HardwareFingerprintHash may be null.
    /// </summary>
    private sealed record DeviceDto(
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

    /// <summary>
    /// Errors holds validation messages keyed by field name. Only its first message is used,
    /// through FirstValidationMessage.
    /// </summary>
    private sealed record ApiErrorDto(
        string? Code,
        string? Message,
        Dictionary<string, string[]>? Errors = null,
        JsonElement? Details = null);

    /// <summary>
    /// Generic wrapper for responses whose payload sits under data, used for bootstrap and
    /// offline-licence responses.
    /// </summary>
    private sealed record ApiEnvelope<T>(
        T Data);

    private sealed record LoginEnvelopeDto(
        string? Message,
        LoginDataDto? Data);

    /// <summary>
    /// Only AccessToken and User are checked before use. A null Device makes MapSession fall back
    /// to the local identity.
    /// </summary>
    private sealed record LoginDataDto(
        string? TokenType,
        string AccessToken,
        DateTimeOffset? ExpiresAt,
        UserDto User,
        LoginDeviceDto? Device);

    private sealed record LoginDeviceDto(
        string Id,
        string Name,
        DateTimeOffset? LastSeenAt);

    private sealed record UserDto(
        long Id,
        string? DisplayName,
        string? FirstName,
        string? LastName,
        string? Email,
        string? Mobile);

    /// <summary>
    /// When download_max_connections is absent from the JSON, the parameter default of 8 is used
    /// during deserialization.
    /// </summary>
    private sealed record BootstrapDto(
        string? LatestVersion,
        string? MinimumSupportedVersion,
        bool UpdateAvailable,
        bool ForceUpdate,
        MaintenanceDto? Maintenance,
        string? DownloadUrl,
        string? FileName,
        long? FileSizeBytes,
        string? Sha256,
        string? Signature,
        string? SignatureKeyId,
        string? ReleaseNotes,
        DateTimeOffset? ReleasePublishedAt,
        string? SetupDownloadUrl,
        int DownloadMaxConnections = 8,
        NetworkDto? Network = null);
        // Network is optional so a server that does not send it leaves the
        // warning off.

    private sealed record MaintenanceDto(
        bool Enabled,
        string? Message);

    /// <summary>
    /// The server's view of whether this machine appears to be outside Iran.
    /// <see cref="Warning"/> is shown to the user; <see cref="Blocked"/> is set
    /// only when the server enforces the check.
    /// </summary>
    private sealed record NetworkDto(
        bool OutsideIran,
        bool Blocked,
        string? Warning);

    /// <summary>
    /// With the Web defaults, a null transfer code is still written as device_transfer_code: null
    /// rather than left out.
    /// </summary>
    private sealed record LoginRequestDto(
        string Login,
        string Password,
        DeviceDto Device,
        string? DeviceTransferCode);

    private sealed record OtpRequestDto(
        string Mobile);

    private sealed record OtpLoginRequestDto(
        string Mobile,
        string OtpCode,
        DeviceDto Device);

    private sealed record OtpRequestEnvelopeDto(
        string? Message,
        OtpRequestDataDto? Data);

    /// <summary>
    /// RetryAfterSeconds and ExpiresAfterSeconds are passed straight into OtpRequestResult.Success.
    /// </summary>
    private sealed record OtpRequestDataDto(
        bool Sent,
        bool AlreadySent,
        int RetryAfterSeconds,
        int ExpiresAfterSeconds);
}
