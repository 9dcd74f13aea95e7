using RenriDex.Core.Models;

namespace RenriDex.Infrastructure.Api;

/// <summary>Where the launcher's API lives and which launcher version talks to it.</summary>
public sealed record LauncherApiOptions(Uri BaseAddress, string AppVersion)
{
    private const string ProductionAddress = "https://launcher-portal.example/";

    /// <summary>The product's API; the environment variable RENRIDEX_API_URL points it elsewhere.</summary>
    public static LauncherApiOptions Production => new(
        new Uri((Environment.GetEnvironmentVariable("RENRIDEX_API_URL") ?? ProductionAddress).TrimEnd('/') + "/"),
        RenriDexVersion.Current);
}
