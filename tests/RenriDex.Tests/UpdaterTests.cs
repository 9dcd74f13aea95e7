/*
 * Runs the updater program as a separate dotnet process against a launcher installed in a scratch
 * folder, passing each setting as a --name value pair built by Arguments. Package zips the
 * launcher folder for a version and can plant a path-escaping entry or a launcher that cannot
 * start. Arguments then hashes and signs the finished zip, so any planted fault is covered by a
 * valid hash and signature. The refusal cases check the exit code, the updater log, and that the
 * installed version and its relaunch stay the same.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;

namespace RenriDex.Tests;

// Runs the updater as the launcher starts it, on packages of the stand-in launcher signed with the test's own key.
public sealed class UpdaterTests : ScratchInstall
{
    /// <summary>
    /// The updater's log folder, inside the data folder that RunUpdater points XDG_DATA_HOME at.
    /// </summary>
    private string UpdateRoot => Path.Combine(_root, "data", "RenriDex", "Updates");

    [Fact]
    public void AppliesASignedUpdateAndRelaunchesTheNewLauncher()
    {
        InstallLauncher("1.0.0");
        var arguments = Arguments(Package("1.1.0"), "1.1.0");

        Assert.Equal(0, RunUpdater(arguments));

        Assert.Equal(new Version(1, 1, 0, 0), InstalledVersion());
        // The updater starts the launcher again with --updated, and launched.txt records the new
        // version.
        Assert.Contains("1.1.0.0 --updated", File.ReadAllText(Path.Combine(Install, "launched.txt")));
        Assert.True(DateTimeOffset.TryParse(File.ReadAllText(arguments["status"]), out _));
        Assert.False(File.Exists(arguments["package"]));
    }

    [Theory]
    [InlineData("sha256", "Update package SHA-256 mismatch.")]
    [InlineData("signature", "Update package signature is invalid.")]
    [InlineData("downgrade", "Refusing to install 1.0.0 over installed 1.1.0.0. Downgrades are not allowed.")]
    [InlineData("escape", "Update package contains an unsafe path.")]
    [InlineData("missing", "Missing argument --sha256.")]
    [InlineData("no start", "Launcher could not be started after the update.")]
    public void RefusesABadUpdateAndKeepsTheInstalledLauncher(string fault, string reason)
    {
        // Only the downgrade case swaps the versions, installing 1.1.0 and offering 1.0.0.
        var (installed, incoming) = fault == "downgrade" ? ("1.1.0", "1.0.0") : ("1.0.0", "1.1.0");
        InstallLauncher(installed);
        var arguments = Arguments(Package(incoming, fault), incoming);
        // Sixty-four zeros keep the hash a valid hex string while matching no package.
        if (fault == "sha256") arguments["sha256"] = new string('0', 64);
        // A genuine signature made with the same key, but over the single byte 1 instead of over
        // the package.
        if (fault == "signature") arguments["signature"] = Convert.ToBase64String(_key.SignData([1], HashAlgorithmName.SHA256, RSASignaturePadding.Pss));
        if (fault == "missing") arguments.Remove("sha256");

        Assert.Equal(fault == "missing" ? 2 : 1, RunUpdater(arguments));

        Assert.Contains(reason, File.ReadAllText(Path.Combine(UpdateRoot, "updater.log")));
        Assert.Equal(Version.Parse(installed + ".0"), InstalledVersion());
        Assert.False(File.Exists(Path.Combine(UpdateRoot, "escaped.txt")));
        // Each refusal past argument checking still restarts the installed launcher, which records
        // its old version.
        if (fault != "missing")
            Assert.Contains($"{installed}.0 --updated", File.ReadAllText(Path.Combine(Install, "launched.txt")));
    }

    private string Package(string version, string? fault = null)
    {
        var package = Path.Combine(_root, $"RenriDex-{version}.zip");
        ZipFile.CreateFromDirectory(StandIn(version), package);
        if (fault is "escape" or "no start")
        {
            using var archive = ZipFile.Open(package, ZipArchiveMode.Update);
            if (fault == "escape") archive.CreateEntry("../escaped.txt");
            else archive.GetEntry("RenriDex.runtimeconfig.json")!.Open().SetLength(0); // a launcher that exits at once
        }
        return package;
    }

    private Dictionary<string, string> Arguments(string package, string version)
    {
        var bytes = File.ReadAllBytes(package);
        var publicKey = PublicKey();
        // Runs a short dotnet command to completion, so the pid passed on names a process that has
        // already exited.
        using var exited = Process.Start("dotnet", "--version");
        exited.WaitForExit();
        // sha256 is the upper-case hex of the whole zip, and the key id is the lower-case hex
        // SHA-256 of the public key's SubjectPublicKeyInfo.
        return new()
        {
            ["package"] = package, ["install"] = Install, ["executable"] = Executable,
            ["version"] = version, ["sha256"] = Convert.ToHexString(SHA256.HashData(bytes)), ["pid"] = exited.Id.ToString(),
            ["status"] = Path.Combine(_root, "updater.status"),
            ["signature"] = Convert.ToBase64String(_key.SignData(bytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pss)),
            ["signature-key-id"] = Convert.ToHexStringLower(SHA256.HashData(_key.ExportSubjectPublicKeyInfo())),
            ["public-key"] = publicKey,
        };
    }

    private int RunUpdater(Dictionary<string, string> arguments)
    {
        // The updater works under LocalApplicationData, which XDG_DATA_HOME moves into the test's folder.
        Directory.CreateDirectory(Path.Combine(_root, "data"));
        var start = new ProcessStartInfo("dotnet") { ArgumentList = { Path.Combine(AppContext.BaseDirectory, "RenriDex.Updater.dll") } };
        start.Environment["XDG_DATA_HOME"] = Path.Combine(_root, "data");
        foreach (var (name, value) in arguments)
        {
            start.ArgumentList.Add("--" + name);
            start.ArgumentList.Add(value);
        }
        using var updater = Process.Start(start)!;
        // Fails the test if the updater runs longer than 60 seconds, instead of letting it hang.
        Assert.True(updater.WaitForExit(60_000));
        return updater.ExitCode;
    }
}
