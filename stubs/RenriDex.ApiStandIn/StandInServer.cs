// Stand-in for the product's API server (the launcher's Laravel API), which cannot be had here.
// One host class: tests start it in-process on a free loopback port, Program.cs runs it from the command line.
// Each area's routes live in their own file as a part of this class (AuthRoutes.cs, CatalogRoutes.cs, ...);
// its data comes from standin-data.json (StandInData.cs) and the package files from the content/ folder beside it.
using System.Security.Cryptography;
using System.Text.Json;

namespace RenriDex.ApiStandIn;

public sealed partial class StandInServer : IAsyncDisposable
{
    internal static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
    };

    private readonly WebApplication _app;
    private readonly object _gate = new();
    private readonly Dictionary<string, StandInSession> _sessions = [];

    private StandInServer(WebApplication app, StandInData data)
    {
        _app = app;
        Data = data;
    }

    /// <summary>The server's data, loaded from its data file; a test may change it before a call.</summary>
    public StandInData Data { get; }

    public Uri BaseAddress => new(_app.Urls.First().TrimEnd('/') + "/");

    /// <summary>Starts on the --urls given, else on a free 127.0.0.1 port; --data names another data file, --release-key signs the launcher release.</summary>
    public static async Task<StandInServer> StartAsync(params string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (string.IsNullOrEmpty(builder.Configuration["urls"]))
        {
            builder.WebHost.UseUrls("http://127.0.0.1:0");
        }

        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        builder.Services.ConfigureHttpJsonOptions(options => options.SerializerOptions.PropertyNamingPolicy = JsonOptions.PropertyNamingPolicy);
        var app = builder.Build();
        var dataPath = Path.GetFullPath(builder.Configuration["data"] ?? Path.Combine(AppContext.BaseDirectory, "standin-data.json"));
        var server = new StandInServer(app, StandInData.Load(dataPath));
        server.MapAuthRoutes(app);
        server.MapCatalogRoutes(app, server.StageContent(Path.Combine(Path.GetDirectoryName(dataPath)!, "content")));
        server.MapDownloadRoutes(app);
        server.MapLauncherReleaseRoutes(app, builder.Configuration["release-key"]);
        await app.StartAsync();
        return server;
    }

    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }

    /// <summary>An error in the shape the client reads: {"code","message","errors"}.</summary>
    internal static IResult Error(int status, string code, string message, Dictionary<string, string[]>? errors = null) =>
        Results.Json(new { code, message, errors }, statusCode: status);

    internal static IResult Unauthenticated() => Error(401, "unauthorized", "نشست ورود منقضی شده است. دوباره وارد شوید.");

    /// <summary>The session of the request's bearer token, or null when it has none that is valid.</summary>
    internal StandInSession? Authenticate(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        lock (_gate)
        {
            return _sessions.TryGetValue(header["Bearer ".Length..].Trim(), out var session) && session.ExpiresAt > DateTimeOffset.UtcNow
                ? session
                : null;
        }
    }

    private StandInSession OpenSession(UserData user, string deviceId)
    {
        var session = new StandInSession(
            Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)), user.Id, deviceId, DateTimeOffset.UtcNow.AddDays(30));
        lock (_gate)
        {
            _sessions[session.Token] = session;
        }

        return session;
    }
}

public sealed record StandInSession(string Token, long UserId, string DeviceId, DateTimeOffset ExpiresAt);
