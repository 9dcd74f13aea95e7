/*
 * Updates the launcher itself: downloads the release package while hashing it, checks the hash
 * against the bootstrap's SHA-256 and verifies its signature, deleting the package on either
 * mismatch, then starts the updater and waits for its status file. The order matters because the
 * hash computed during the download is both what the signature is checked over and what the
 * updater is told to expect. The install folder, executable name and process id default to the
 * running program's values and are passed to the updater as named arguments.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using RenriDex.Core.Contracts;
using RenriDex.Core.Models;

namespace RenriDex.Infrastructure.Runtime;

/// <summary>
/// The launcher's self-update: downloads the release the bootstrap names into the updater's folder, checks its
/// SHA-256 and its signature against the pinned public key, starts RenriDex.Updater beside the launcher and
/// returns once the updater has accepted its arguments (it writes its status file); the launcher must then exit.
/// Where the launcher lives and which process it is come from the running program unless given. Its work runs off
/// the caller's thread, so the progress it posts there comes before its result.
/// </summary>
public sealed class LauncherUpdateService(
    string? publicKeyPath = null,
    string? installFolder = null,
    string? launcherExecutable = null,
    int? launcherProcessId = null) : ILauncherUpdateService
{
    /// <summary>
    /// Progress is posted at most once per 250 ms during the download, plus once at the end.
    /// </summary>
    private static readonly TimeSpan ProgressInterval = TimeSpan.FromMilliseconds(250);
    /// <summary>
    /// How long the updater has to write its status file before the launcher gives up.
    /// </summary>
    private static readonly TimeSpan StatusTimeout = TimeSpan.FromSeconds(15);
    private readonly string _publicKeyPath = publicKeyPath ?? ProductPackageSignature.DefaultPublicKeyPath;
    /// <summary>
    /// Trimmed so the folder passed as --install has no trailing separator, e.g. "C:\App\" becomes
    /// "C:\App".
    /// </summary>
    private readonly string _installFolder = Path.TrimEndingDirectorySeparator(installFolder ?? AppContext.BaseDirectory);
    /// <summary>
    /// Only the file name of the process path is kept.
    /// </summary>
    private readonly string _executable = launcherExecutable ?? Path.GetFileName(Environment.ProcessPath ?? "RenriDex.exe");
    private readonly int _processId = launcherProcessId ?? Environment.ProcessId;

    /// <summary>The updater's root (its log, staging and backups) and the release's download folder.</summary>
    public static string UpdateRoot =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Auth.AppIdentity.Manufacturer, "Updates");

    public async Task DownloadAndStartInstallerAsync(
        LauncherBootstrap release,
        IProgress<LauncherUpdateProgress> progress,
        CancellationToken cancellationToken = default)
    {
        // The updater must sit in the install folder beside the launcher, with the .exe suffix on
        // Windows.
        var updater = Path.Combine(_installFolder, OperatingSystem.IsWindows() ? "RenriDex.Updater.exe" : "RenriDex.Updater");
        if (!File.Exists(updater))
        {
            throw new FileNotFoundException("برنامه بروزرسانی کنار لانچر پیدا نشد.", updater);
        }

        // Nothing is downloaded unless the URL is absolute and a SHA-256 is given.
        if (!Uri.TryCreate(release.DownloadUrl, UriKind.Absolute, out var url) || string.IsNullOrWhiteSpace(release.Sha256))
        {
            throw new InvalidDataException("اطلاعات نسخه جدید لانچر از سرور کامل نیست.");
        }

        // GetFileName strips directories from the server's name, so "../x.zip" becomes "x.zip"
        // inside the downloads folder; an empty name falls back to RenriDex-{version}.zip.
        var fileName = Path.GetFileName(release.FileName ?? "");
        var package = Path.Combine(UpdateRoot, "downloads", fileName.Length > 0 ? fileName : $"RenriDex-{release.LatestVersion}.zip");
        var sha256 = await DownloadAsync(url, package, release.FileSizeBytes, progress, cancellationToken).ConfigureAwait(false);
        // Compared ignoring case and surrounding spaces, because the computed hash is lowercase
        // hex.
        if (!string.Equals(sha256, release.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(package);
            throw new InvalidDataException("فایل دانلودشده بروزرسانی با نسخه منتشرشده یکی نیست (SHA-256 مطابقت ندارد).");
        }

        // The updater installs only a release signed with the key pinned beside the launcher: refuse the rest here.
        var signature = ProductPackageSignature.Verify(sha256, release.Signature, release.SignatureKeyId, _publicKeyPath);
        // Absent gets its own message; any other non-Valid status gets the generic one.
        // StartUpdaterAsync's use of the signature fields is reached only after Valid.
        if (signature.Status != ProductSignatureStatus.Valid)
        {
            File.Delete(package);
            throw new CryptographicException(signature.Status == ProductSignatureStatus.Absent
                ? "این نسخه لانچر امضا ندارد و نصب نمی‌شود."
                : "امضای فایل بروزرسانی تأیید نشد.");
        }

        await StartUpdaterAsync(updater, package, release, sha256, cancellationToken).ConfigureAwait(false);
    }

    private static async Task<string> DownloadAsync(
        Uri url,
        string path,
        long expectedBytes,
        IProgress<LauncherUpdateProgress> progress,
        CancellationToken cancellationToken)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Reading headers first lets the body stream to disk instead of being buffered whole.
            using var response = await HttpClientFactory.Default.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            // The declared size wins, then Content-Length, then 0, which makes the percent stay 0.
            var total = expectedBytes > 0 ? expectedBytes : response.Content.Headers.ContentLength ?? 0;
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            await using var source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            // FileMode.Create truncates any earlier file of the same name.
            await using var target = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
            var buffer = new byte[81920];
            var elapsed = Stopwatch.StartNew();
            var reported = TimeSpan.Zero;
            long downloaded = 0;
            int read;
            while ((read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
            {
                downloaded += read;
                // Only overshooting the declared size stops the download here; a short file is
                // caught by the hash comparison.
                if (expectedBytes > 0 && downloaded > expectedBytes)
                {
                    throw new InvalidDataException("فایل بروزرسانی از اندازه اعلام‌شده بزرگ‌تر است.");
                }

                hash.AppendData(buffer, 0, read);
                await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                if (elapsed.Elapsed - reported >= ProgressInterval)
                {
                    reported = elapsed.Elapsed;
                    Report(progress, downloaded, total, elapsed.Elapsed);
                }
            }

            // Always posts the final count, even when the last throttled report was recent.
            Report(progress, downloaded, total, elapsed.Elapsed);
            return Convert.ToHexStringLower(hash.GetHashAndReset());
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException)
        {
            throw new IOException("دانلود نسخه جدید لانچر انجام نشد. اتصال اینترنت و فضای دیسک را بررسی کنید.", exception);
        }
    }

    /// <summary>
    /// Speed divides by at least 0.001 s, so an instant read cannot divide by zero; e.g. 5,000,000
    /// bytes in 2 s gives 2,500,000 per second, and 50 of 200 bytes gives 25%.
    /// </summary>
    private static void Report(IProgress<LauncherUpdateProgress> progress, long downloaded, long total, TimeSpan elapsed) =>
        progress.Report(new LauncherUpdateProgress(
            downloaded,
            total,
            downloaded / Math.Max(elapsed.TotalSeconds, 0.001),
            total > 0 ? Math.Min(100, downloaded * 100.0 / total) : 0));

    /// <summary>Starts the updater with the arguments it reads and waits for its status file.</summary>
    private async Task StartUpdaterAsync(string updater, string package, LauncherBootstrap release, string sha256, CancellationToken cancellationToken)
    {
        // An older status file is removed first so it cannot be taken as this updater's answer.
        var status = Path.Combine(UpdateRoot, "updater.status");
        File.Delete(status);
        var start = new ProcessStartInfo(updater) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = UpdateRoot };
        // Each name and value goes in as a separate ArgumentList entry, so values with spaces need
        // no quoting.
        foreach (var (name, value) in new[]
        {
            ("package", package), ("install", _installFolder), ("executable", _executable), ("version", release.LatestVersion),
            ("sha256", sha256), ("pid", _processId.ToString(CultureInfo.InvariantCulture)), ("status", status),
            ("signature", release.Signature!.Trim()), ("signature-key-id", release.SignatureKeyId!.Trim()), ("public-key", _publicKeyPath),
        })
        {
            start.ArgumentList.Add("--" + name);
            start.ArgumentList.Add(value);
        }

        Process process;
        try
        {
            // A null from Start is turned into a Win32Exception so it is reported the same way.
            process = Process.Start(start) ?? throw new Win32Exception();
        }
        catch (Win32Exception exception)
        {
            throw new InvalidOperationException("برنامه بروزرسانی اجرا نشد.", exception);
        }

        using (process)
        {
            var waited = Stopwatch.StartNew();
            // Polls every 100 ms; cancelling ends the wait, and disposing the Process releases
            // only its handle, not the updater.
            while (!File.Exists(status))
            {
                // The status file is checked again because the updater may have written it and
                // exited since the loop condition.
                if (process.HasExited && !File.Exists(status))
                {
                    throw new InvalidOperationException($"برنامه بروزرسانی نسخه جدید را نپذیرفت (کد خروج {process.ExitCode}).");
                }

                if (waited.Elapsed > StatusTimeout)
                {
                    throw new TimeoutException("برنامه بروزرسانی پاسخ نداد.");
                }

                await Task.Delay(100, cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
