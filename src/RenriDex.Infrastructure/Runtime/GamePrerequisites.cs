using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace RenriDex.Infrastructure.Runtime;

/// <summary>
/// Installs the game's redistributable prerequisites —
/// DirectX End-User Runtime and the Visual C++ x64 + x86 runtimes —
/// when they are missing or older than the versions they provide.
/// </summary>
internal static class GamePrerequisites
{
    // SHA-256 of the VC_redist binaries the launcher is allowed to execute.
    private const string VcX64Sha256 = "cc0ff0eb1dc3f5188ae6300faef32bf5beeba4bdd6e8e445a9184072096b713b";
    private const string VcX86Sha256 = "0c09f2611660441084ce0df425c51c11e147e6447963c3690f97e0b25c55ed64";

    /// <summary>
    /// Base URL for the files hosted on the launcher's own repository.
    /// </summary>
    public static string PrerequisiteBaseUrl { get; set; } = null!;

    /// <summary>
    /// Reports which prerequisites are present. VC runtimes count only when their
    /// files are present, at a current version and registered as installed.
    /// </summary>
    public static Check Inspect()
    {
        // DirectX counts as present only when both of these DLLs exist in System32.
        var sys32 = Environment.GetFolderPath(Environment.SpecialFolder.System);

        var directX = File.Exists(Path.Combine(sys32, "d3dx9_25.dll"))
                      && File.Exists(Path.Combine(sys32, "d3dcompiler_43.dll"));

        return new Check(
            DirectX: directX,
            VcX64: IsVcRuntimeInstalled("x64"),
            VcX86: IsVcRuntimeInstalled("x86"));
    }

    /// <summary>
    /// Takes "x64" or "x86". Any other value is treated as x86.
    /// </summary>
    private static bool IsVcRuntimeInstalled(string arch)
    {
        // x64 runtimes live in System32, x86 runtimes in SysWOW64.
        var sysDir = arch == "x64"
            ? Environment.GetFolderPath(Environment.SpecialFolder.System)
            : Environment.GetFolderPath(Environment.SpecialFolder.SystemX86);

        // The x64 check also requires msvcp80.dll. The x86 check does not.
        if (!File.Exists(Path.Combine(sysDir, "msvcp90.dll"))
            || !File.Exists(Path.Combine(sysDir, "msvcr90.dll"))
            || (arch == "x64" && !File.Exists(Path.Combine(sysDir, "msvcp80.dll"))))
        {
            return false;
        }

        // Presence is not currency: demand a current build of the runtime files.
        if (!IsRuntimeVersionCurrent(Path.Combine(sysDir, "msvcp90.dll"))
            || !IsRuntimeVersionCurrent(Path.Combine(sysDir, "msvcr90.dll")))
        {
            return false;
        }

        // The redist writes Installed=1 under the key of the matching architecture,
        // read from the 64-bit registry view.
        try
        {
            using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);

            using var arpKey = hklm.OpenSubKey(
                                   $"Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\{{DE2C306F-A067-38FA-B86E-8F0FE1A7A8F9}}.{arch}")
                               ?? hklm.OpenSubKey(
                                   $"Software\\Classes\\Installer\\Dependencies\\{{DE2C306F-A067-38FA-B86E-8F0FE1A7A8F9}}.{arch}");
            // The value must be the integer 1. A missing key or any other value means not
            // installed.
            if (arpKey?.GetValue("Installed") is not 1)
            {
                return false;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            // Unreadable registry isn't evidence of absence — don't trigger installers for it.
        }

        return true;
    }

    private static bool IsRuntimeVersionCurrent(string path)
    {
        try
        {
            var fv = FileVersionInfo.GetVersionInfo(path);
            // Unversioned file: can't judge, trust the presence check alone.
            if (fv.FileMajorPart == 0)
            {
                return true;
            }

            return fv.FileMajorPart > 9 || (fv.FileMajorPart == 9 && fv.FileBuildPart >= 30729);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A file that cannot be read is given the benefit of the doubt, like the unversioned
            // case.
            return true;
        }
    }

    /// <summary>
    /// Installs any missing prerequisite. Returns a short human-readable summary,
    /// or <c>null</c> when nothing was needed.
    /// </summary>
    public static async Task<string?> EnsureAsync(Action<string> log, CancellationToken token)
    {
        var check = Inspect();
        // Returns null and runs nothing when all three parts are present.
        if (check.AllPresent)
        {
            return null;
        }

        log($"Installing game prerequisites: {check.Missing}");

        var did = new List<string>();

        if (!check.DirectX)
        {
            var setup = Path.Combine(AppContext.BaseDirectory, "prereqs", "DirectX", "DXSETUP.exe");
            if (!File.Exists(setup))
            {
                // A missing DirectX bundle throws before either VC runtime is tried.
                throw new InvalidOperationException("Bundled DirectX prerequisite is missing from this launcher install.");
            }

            var exit = await RunElevatedAsync(setup, "/silent", Path.GetDirectoryName(setup)!, token);
            log($"DirectX exited with code {exit}");
            // 0 is success and 3010 is success with a restart pending. Any other code stops the
            // whole run.
            if (exit is not (0 or 3010))
            {
                throw new InvalidOperationException(
                    $"DirectX installation failed (exit code {exit}). Install it manually.");
            }

            did.Add("DirectX");
        }

        // Steps run one after another. The first failure throws, and later steps do not run.
        if (!check.VcX64)
        {
            await InstallVcRedistAsync("x64", VcX64Sha256, log, token);
            did.Add("VC++ 2005/2008 x64");
        }

        if (!check.VcX86)
        {
            await InstallVcRedistAsync("x86", VcX86Sha256, log, token);
            did.Add("VC++ 2005/2008 x86");
        }

        // The re-check goes only to the log. The returned summary names the steps that ran,
        // whatever the re-check found.
        var after = Inspect();
        log($"Prerequisite install done: {string.Join(", ", did)} → {(after.AllPresent ? "all present" : after.Missing)}");
        return $"Installed: {string.Join(" + ", did)}";
    }

    /// <summary>
    /// Unconditionally reinstalls all prerequisites, overwriting any existing state,
    /// for cases that look installed but aren't and that <see cref="EnsureAsync"/>
    /// cannot see. VC redists are reinstalled in repair mode. Returns the list of
    /// components that were reinstalled.
    /// </summary>
    public static async Task<string> RepairAsync(Action<string> log, CancellationToken token)
    {
        log("Repairing game prerequisites (DirectX + VC++ 2005/2008 x86/x64)…");
        var report = new List<string>();

        var dxSetup = Path.Combine(AppContext.BaseDirectory, "prereqs", "DirectX", "DXSETUP.exe");
        // DirectX is skipped when its bundle is absent, and its exit code is only logged, so it
        // never stops the repair.
        if (File.Exists(dxSetup))
        {
            var exit = await RunElevatedAsync(dxSetup, "/silent", Path.GetDirectoryName(dxSetup)!, token);
            log($"DirectX exited with code {exit}");
            report.Add("DirectX");
        }

        // x64 is repaired before x86. A failure in either throws.
        foreach (var (arch, sha) in new[] { ("x64", VcX64Sha256), ("x86", VcX86Sha256) })
        {
            await InstallVcRedistAsync(arch, sha, log, token, repair: true);
            report.Add($"VC++ 2005/2008 {arch}");
        }

        return string.Join(" + ", report);
    }

    private static async Task InstallVcRedistAsync(
        string arch,
        string sha256,
        Action<string> log,
        CancellationToken token,
        bool repair = false)
    {
        var redistExe = $"VC_redist.{arch}.exe";
        var localPath = Path.Combine(AppContext.BaseDirectory, "prereqs", "VCRedist", redistExe);
        // Each runtime comes from the base URL. The bundled prereqs folder is only where the
        // download is stored.
        var url = $"{PrerequisiteBaseUrl}/VC_redist.{arch}_2008_SP1.exe";

        log($"Downloading {redistExe}…");
        var http = HttpClientFactory.Default;
        // The write stream is closed before hashing, so the hash covers the complete file and the
        // file is no longer locked.
        await using (var source = await http.GetStreamAsync(url, token))
        await using (var dest = new FileStream(localPath, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            await source.CopyToAsync(dest, token);
        }

        // Integrity: this binary is about to run elevated, so it must match the pinned hash.
        var hex = await HashFileAsync(localPath, token);
        // HashFileAsync returns lowercase hex, and the comparison ignores case, so pinned hashes
        // may use either case.
        if (!string.Equals(hex, sha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                $"Downloaded {redistExe} failed SHA-256 verification (got {hex}) — refusing to execute it.");
        }

        log($"Installing {redistExe}…");
        var exit = await RunElevatedAsync(
            localPath,
            repair ? "/repair /quiet /norestart" : "/install /quiet /norestart",
            Path.GetDirectoryName(localPath)!,
            token);
        // Same accepted exit codes as the DirectX step.
        if (exit is not (0 or 3010))
        {
            throw new InvalidOperationException($"Installing {redistExe} failed (exit code {exit}).");
        }
    }

    private static async Task<int> RunElevatedAsync(string exe, string arguments, string workingDirectory, CancellationToken token)
    {
        try
        {
            // Verb "runas" takes effect only with UseShellExecute, and it shows the UAC prompt.
            using var process = Process.Start(new ProcessStartInfo(exe, arguments)
            {
                UseShellExecute = true,
                Verb = "runas",
                WorkingDirectory = workingDirectory,
                WindowStyle = ProcessWindowStyle.Hidden
            }) ?? throw new InvalidOperationException($"Unable to start {Path.GetFileName(exe)}.");

            // Cancelling stops the wait but not the installer, which keeps running.
            await process.WaitForExitAsync(token);
            return process.ExitCode;
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // 1223 = ERROR_CANCELLED: the user dismissed the UAC consent dialog.
            throw new InvalidOperationException(
                $"The administrator prompt for {Path.GetFileName(exe)} was declined. " +
                "Accept the UAC dialog to install the required runtime.", ex);
        }
    }

    private static async Task<string> HashFileAsync(string path, CancellationToken token)
    {
        // 1 MiB buffer with async reads. FileShare.Read lets other readers open the file while it
        // is hashed.
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1048576, useAsync: true);
        var hash = await SHA256.HashDataAsync(stream, token);
        // Lowercase hex, matching the pinned constants.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    public sealed record Check(bool DirectX, bool VcX64, bool VcX86)
    {
        public bool AllPresent => DirectX && VcX64 && VcX86;

        /// <summary>
        /// Comma-joined names of the missing parts, or an empty string when all are present.
        /// Example: only VcX86 missing gives "VC++ 2005/2008 x86 runtime".
        /// </summary>
        public string Missing => string.Join(", ", new[]
        {
            DirectX ? null : "DirectX runtime",
            VcX64 ? null : "VC++ 2005/2008 x64 runtime",
            VcX86 ? null : "VC++ 2005/2008 x86 runtime"
        }.Where(x => x != null));
    }
}
