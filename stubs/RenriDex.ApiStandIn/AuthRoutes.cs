// Stand-in for the product's API server: the launcher's bootstrap, sign-in and session routes.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RenriDex.ApiStandIn;

public sealed partial class StandInServer
{
    private const int OtpLifetimeSeconds = 120;
    private readonly Dictionary<string, (string Code, DateTimeOffset ExpiresAt)> _otps = [];

    /// <summary>The last one-time code sent by SMS (the stand-in writes it to its console instead).</summary>
    public string? LastOtp { get; private set; }

    /// <summary>Test hook: how long the offline-licence route waits before it refuses.</summary>
    public TimeSpan OfflineLicenseDelay { get; set; }

    /// <summary>Test hook: how long the bootstrap route waits before it answers (a slow server).</summary>
    public TimeSpan BootstrapDelay { get; set; }

    private void MapAuthRoutes(WebApplication app)
    {
        app.MapGet("api/launcher/bootstrap", Bootstrap);
        app.MapPost("api/launcher/login", (LoginRequest request) =>
        {
            var user = Data.Users.FirstOrDefault(u => request.Login is { } login && (u.Username == login || u.Email == login || u.Mobile == login));
            return user is null || user.Password != request.Password
                ? Error(401, "invalid-credentials", "The provided credentials are incorrect.")
                : SignIn(user, request.Device, request.DeviceTransferCode);
        });
        app.MapPost("api/launcher/login/otp/request", (OtpRequest request) => RequestOtp(request.Mobile ?? ""));
        app.MapPost("api/launcher/login/otp", (OtpLoginRequest request) =>
        {
            var user = Data.Users.FirstOrDefault(u => u.Mobile == request.Mobile);
            lock (_gate)
            {
                if (user is null || !_otps.TryGetValue(user.Mobile, out var pending)
                    || pending.ExpiresAt <= DateTimeOffset.UtcNow || pending.Code != request.OtpCode)
                {
                    return Error(422, "invalid-otp", "کد ورود نادرست است یا منقضی شده است.");
                }

                _otps.Remove(user.Mobile);
            }

            return SignIn(user, request.Device, null);
        });
        app.MapPost("api/launcher/session/refresh", (HttpRequest http) =>
        {
            if (Authenticate(http) is not { } session)
            {
                return Unauthenticated();
            }

            session = session with { ExpiresAt = DateTimeOffset.UtcNow.AddDays(30) };
            lock (_gate)
            {
                _sessions[session.Token] = session;
            }

            return Results.Json(new { Data = new { AccessToken = session.Token, session.ExpiresAt } });
        });
        app.MapPost("api/launcher/logout", (HttpRequest http) =>
        {
            if (Authenticate(http) is not { } session)
            {
                return Unauthenticated();
            }

            lock (_gate)
            {
                _sessions.Remove(session.Token);
            }

            return Results.Json(new { Message = "خروج انجام شد." });
        });
        // A licence server: it never issues an offline licence.
        app.MapPost("api/launcher/session/offline-license", async (HttpRequest http) =>
        {
            if (Authenticate(http) is null)
            {
                return Unauthenticated();
            }

            await Task.Delay(OfflineLicenseDelay, http.HttpContext.RequestAborted);
            return Error(403, "offline-license-refused", "صدور مجوز آفلاین برای این حساب مجاز نیست.");
        });
    }

    private async Task<IResult> Bootstrap(HttpRequest http)
    {
        await Task.Delay(BootstrapDelay);
        var release = (JsonObject)Data.Release.DeepClone();
        var current = ParseVersion(http.Query["current_version"]);
        release["update_available"] = current < ParseVersion(release["latest_version"]?.ToString());
        release["force_update"] = current < ParseVersion(release["minimum_supported_version"]?.ToString());
        foreach (var key in new[] { "download_url", "setup_download_url" })
        {
            if (release[key]?.ToString() is { Length: > 0 } url && !Uri.IsWellFormedUriString(url, UriKind.Absolute))
            {
                release[key] = new Uri(new Uri($"{http.Scheme}://{http.Host}/"), url).ToString();
            }
        }

        release["maintenance"] = JsonSerializer.SerializeToNode(Data.Maintenance, JsonOptions);
        release["network"] = JsonSerializer.SerializeToNode(Data.Network, JsonOptions);
        return Results.Json(new { Data = release });
    }

    private static Version ParseVersion(string? text) => Version.TryParse(text, out var version) ? version : new Version(0, 0);

    private IResult RequestOtp(string mobile)
    {
        if (mobile.Length != 11 || !mobile.All(char.IsAsciiDigit))
        {
            return Error(422, "validation-error", "The mobile must be 11 digits.", new() { ["mobile"] = ["The mobile must be 11 digits."] });
        }

        if (Data.Users.All(u => u.Mobile != mobile))
        {
            return Error(404, "user_not_found", "کاربری با این شماره موبایل یافت نشد.");
        }

        var now = DateTimeOffset.UtcNow;
        lock (_gate)
        {
            var alreadySent = _otps.TryGetValue(mobile, out var pending) && pending.ExpiresAt > now;
            if (!alreadySent)
            {
                pending = (RandomNumberGenerator.GetInt32(1_000_000).ToString("D6"), now.AddSeconds(OtpLifetimeSeconds));
                _otps[mobile] = pending;
                LastOtp = pending.Code;
                Console.WriteLine($"SMS to {mobile}: one-time code {pending.Code}");
            }

            var seconds = (int)(pending.ExpiresAt - now).TotalSeconds;
            return Results.Json(new
            {
                Message = alreadySent ? "کد قبلی هنوز معتبر است." : "کد ورود ارسال شد.",
                Data = new { Sent = !alreadySent, AlreadySent = alreadySent, RetryAfterSeconds = seconds, ExpiresAfterSeconds = seconds }
            });
        }
    }

    // Checks the device limit (a transfer code moves the account off its oldest device) and opens a session.
    private IResult SignIn(UserData user, DeviceRequest? device, string? transferCode)
    {
        if (device?.Id is not { Length: > 0 } deviceId)
        {
            return Error(422, "invalid-json", "اطلاعات دستگاه ارسال نشد.", new() { ["device.id"] = ["اطلاعات دستگاه ارسال نشد."] });
        }

        lock (_gate)
        {
            if (!user.Devices.Contains(deviceId) && user.Devices.Count >= user.DeviceLimit)
            {
                if (string.IsNullOrWhiteSpace(transferCode))
                {
                    return Error(409, "device_transfer_required", "این حساب به سقف دستگاه‌های مجاز رسیده است. کد انتقال را از دستگاه قبلی دریافت و وارد کنید.");
                }

                if (transferCode != user.DeviceTransferCode)
                {
                    return Error(422, "DEVICE_TRANSFER_INVALID", "کد انتقال دستگاه نامعتبر است.");
                }

                var oldDevice = user.Devices[0];
                user.Devices.RemoveAt(0);
                foreach (var token in _sessions.Values.Where(s => s.DeviceId == oldDevice).Select(s => s.Token).ToList())
                {
                    _sessions.Remove(token);
                }
            }

            if (!user.Devices.Contains(deviceId))
            {
                user.Devices.Add(deviceId);
            }
        }

        var session = OpenSession(user, deviceId);
        return Results.Json(new
        {
            Message = "ورود با موفقیت انجام شد.",
            Data = new
            {
                TokenType = "Bearer",
                AccessToken = session.Token,
                session.ExpiresAt,
                User = new { user.Id, user.DisplayName, user.FirstName, user.LastName, user.Email, user.Mobile },
                Device = new { Id = deviceId, device.Name, LastSeenAt = DateTimeOffset.UtcNow }
            }
        });
    }

    private sealed record DeviceRequest(string? Id, string? Name);

    private sealed record LoginRequest(string? Login, string? Password, DeviceRequest? Device, string? DeviceTransferCode);

    private sealed record OtpRequest(string? Mobile);

    private sealed record OtpLoginRequest(string? Mobile, string? OtpCode, DeviceRequest? Device);
}
