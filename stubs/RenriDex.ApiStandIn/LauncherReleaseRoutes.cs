// Stand-in for the product's API server: the launcher release the bootstrap offers. At start the stand-in
// launcher built at the release's version (launcher/<version>/ beside the server) is zipped into the package
// folder and the bootstrap gives its size and SHA-256; it is signed only with a key handed in (a test's own key
// through SignLauncherRelease, or --release-key <private key PEM> on the command line).
using System.IO.Compression;
using System.Security.Cryptography;

namespace RenriDex.ApiStandIn;

public sealed partial class StandInServer
{
    /// <summary>The release package served at the bootstrap's download_url, or null when no build of it is beside the server.</summary>
    public string? LauncherReleaseFile { get; private set; }

    /// <summary>Test hook: signs the release with the given key, as the product's release pipeline signs it.</summary>
    public void SignLauncherRelease(RSA key)
    {
        var bytes = File.ReadAllBytes(LauncherReleaseFile!);
        Data.Release["signature"] = Convert.ToBase64String(key.SignData(bytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pss));
        Data.Release["signature_key_id"] = Convert.ToHexStringLower(SHA256.HashData(key.ExportSubjectPublicKeyInfo()));
    }

    private void MapLauncherReleaseRoutes(WebApplication app, string? releaseKey)
    {
        var build = Path.Combine(AppContext.BaseDirectory, "launcher", Data.Release["latest_version"]?.ToString() ?? "");
        if (Directory.Exists(build) && Data.Release["file_name"]?.ToString() is { Length: > 0 } fileName)
        {
            LauncherReleaseFile = Path.Combine(PackageFolder, fileName);
            ZipFile.CreateFromDirectory(build, LauncherReleaseFile);
            var bytes = File.ReadAllBytes(LauncherReleaseFile);
            Data.Release["file_size_bytes"] = bytes.LongLength;
            Data.Release["sha256"] = Convert.ToHexStringLower(SHA256.HashData(bytes));
        }

        if (releaseKey is not null)
        {
            using var key = RSA.Create();
            key.ImportFromPem(File.ReadAllText(releaseKey));
            SignLauncherRelease(key);
        }

        app.MapGet("downloads/launcher/{fileName}", (string fileName) =>
            LauncherReleaseFile is not null && fileName == Path.GetFileName(LauncherReleaseFile)
                ? Results.File(LauncherReleaseFile, "application/zip", enableRangeProcessing: true)
                : Error(404, "not_found", "این فایل روی سرور نیست."));
    }
}
