/*
 * Starts an installed product's game, and Sider when chosen, as a tracked launch session, and
 * stops those sessions. LaunchAsync claims the product in _launchingProducts under _stateLock,
 * refreshes it, refuses while a mandatory update is missing, resolves executables inside the
 * install folder and runs the protected-launch checks. It then starts Sider before the game,
 * applying the CPU fix to each as the manifest says. Every started process is held so the finally
 * block stops it on any early return or exception. Success hands them to a ProductLaunchSession
 * watched by two monitors; _sealedManifests and _issueRejects share _stateLock with the session
 * table.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using RenriDex.Core.Models;

namespace RenriDex.Infrastructure.Runtime;

/// <summary>
/// Launching an installed product: its main executable from the install folder, with the CPU fix and Sider when chosen.
/// A protected product (content gate, content key or content-protection policy) is started only after its modules and
/// its gate or Sider library pass their checks, with its content key handed over a named pipe; every running game is
/// a launch session, watched until it exits.
/// </summary>
public sealed partial class LaravelProductOperationService
{
    private const string AlreadyRunningMessage = "این بازی هم‌اکنون در حال اجراست.";
    private const string ProductBusyMessage = "عملیات دیگری روی این بازی در حال انجام است؛ پس از پایان آن دوباره تلاش کنید.";
    /// <summary>
    /// Sider must keep running this long before the game starts; an exit inside it ends the launch.
    /// </summary>
    private static readonly TimeSpan SiderStartGrace = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Per slug, the last manifest that passed ValidateSealedInstallComponents; read by
    /// TryGetProductFromLedger under _stateLock.
    /// </summary>
    private readonly Dictionary<string, ProductManifest> _sealedManifests = [];
    /// <summary>
    /// Per slug, the reason from the latest content-key round; a later round overwrites it.
    /// </summary>
    private readonly Dictionary<string, string> _issueRejects = [];

    public bool HasActiveLaunchSessions
    {
        get
        {
            lock (_stateLock)
            {
                // True while any session's game still runs; a game whose state cannot be read
                // counts as exited.
                return _launchSessions.Values.Any(session => !HasExitedSafely(session.Game));
            }
        }
    }

    /// <summary>Stops every running game and its Sider (on sign-out and when the launcher closes) and ends their sessions.</summary>
    public async Task StopAllLaunchSessionsAsync()
    {
        KeyValuePair<long, ProductLaunchSession>[] sessions;
        lock (_stateLock)
        {
            // Copied under the lock and stopped outside it, because stopping awaits and waits on
            // processes.
            sessions = _launchSessions.ToArray();
        }

        foreach (var (accessId, session) in sessions)
        {
            // Order per session: cancel the session token, kill the game tree, then stop Sider and
            // its copies.
            session.SessionCts.Cancel();
            StopProcess(session.Game);
            await StopSiderProcessesAsync(session).ConfigureAwait(false);
            lock (_stateLock)
            {
                // Removed only if the same session object is still registered, so a session
                // started meanwhile survives.
                if (_launchSessions.TryGetValue(accessId, out var current) && ReferenceEquals(current, session))
                {
                    _launchSessions.Remove(accessId);
                }
            }
        }
    }

    public async Task<ProductLaunchResult> LaunchAsync(ProductDetails product, bool cpuFixEnabled, bool siderEnabled, CancellationToken cancellationToken = default)
    {
        var accessId = RequireManifest(product).AccessId;
        // One lock covers the checks: a live session refuses, an exited one is dropped, and the
        // product is claimed; a queue operation or a second concurrent launch, whose Add fails,
        // gets ProductBusy.
        lock (_stateLock)
        {
            if (_launchSessions.TryGetValue(accessId, out var running) && !HasExitedSafely(running.Game))
            {
                return new ProductLaunchResult(ProductLaunchStatus.AlreadyRunning, AlreadyRunningMessage);
            }

            RemoveExitedLaunchSessionUnsafe(accessId);
            if (_activeQueueOperations.ContainsKey(accessId) || !_launchingProducts.Add(accessId))
            {
                return new ProductLaunchResult(ProductLaunchStatus.ProductBusy, ProductBusyMessage);
            }
        }

        // Processes started so far and the protection guard; finally stops and disposes whatever
        // is still held here, so each early return or exception leaves nothing running.
        var started = new List<Process>();
        ProtectedLaunch? guard = null;
        try
        {
            // The refreshed product replaces the caller's copy, so the update check and manifest
            // below use it.
            product = await RefreshProductForOperationAsync(product, cancellationToken).ConfigureAwait(false);
            // The server may have published a mandatory update since the page was shown.
            if (product.Updates?.Where(update => update.IsMandatory && GetUpdateState(product, update) != ProductUpdateLocalState.Installed)
                    .OrderBy(update => Version.TryParse(update.Version, out var version) ? version : null).ThenBy(update => update.Version, StringComparer.OrdinalIgnoreCase).FirstOrDefault() is { } pendingUpdate)
            {
                // Names the oldest missing mandatory update: versions compare as Version, so 1.2
                // sorts before 1.10, unparsable ones come first as null, and ties fall back to
                // case-insensitive text.
                throw new InvalidOperationException($"برای اجرای بازی «{pendingUpdate.Title}» با شمارهٔ «{pendingUpdate.Version}» را نصب کنید.");
            }

            var launch = RequireManifest(product).Launch;
            var root = GetInstallDirectory(product);
            // Both files must exist inside the install folder; Sider is resolved when the user
            // chose it or the manifest requires it, and only if a path is given.
            var game = ResolveLaunchFile(root, launch.MainExecutablePath);
            var sider = (siderEnabled || launch.RequiresSider) && !string.IsNullOrWhiteSpace(launch.SiderExecutablePath)
                ? ResolveLaunchFile(root, launch.SiderExecutablePath)
                : null;
            // Any of the three protection settings routes the launch through
            // PrepareProtectedLaunch; a refusal returns before any process starts.
            if (launch.ContentGate || launch.ContentKeyId is not null || launch.ContentProtection is not null)
            {
                (var refusal, guard) = PrepareProtectedLaunch(product, root, game, sider);
                if (refusal is not null)
                {
                    return refusal;
                }
            }

            // Manual cores only with the fix on; null leaves the choice to
            // CpuCompatibilityService.
            var cores = cpuFixEnabled ? GetManualCpuAffinity(product) : null;
            Process? siderProcess = null;
            if (sider is not null)
            {
                // Sider starts first, elevated when the manifest asks, and joins started at once
                // so any later failure stops it.
                siderProcess = StartLaunchProcess(sider, launch.SiderArguments, ResolveWorkingDirectory(root, launch.SiderWorkingDirectory, sider), launch.RunSiderAsAdministrator);
                started.Add(siderProcess);
                if (cpuFixEnabled && launch.CpuCompatibility.ApplyToSider && ApplyCpuFix(siderProcess, cores, product) is { } siderCpuFailure)
                {
                    return siderCpuFailure;
                }

                // Blocks up to two seconds; an exit in that window ends the launch, and finally
                // stops what was started.
                if (siderProcess.WaitForExit(SiderStartGrace))
                {
                    return new ProductLaunchResult(ProductLaunchStatus.SiderExitedEarly, $"Sider پیش از اجرای بازی بسته شد (کد خروج {siderProcess.ExitCode}). Sider را از طریق لانچر دوباره نصب کنید.");
                }
            }

            // The game is never started elevated.
            var gameProcess = StartLaunchProcess(game, launch.Arguments, ResolveWorkingDirectory(root, launch.WorkingDirectory, game), false);
            started.Add(gameProcess);
            if (cpuFixEnabled && launch.CpuCompatibility.ApplyToGame && ApplyCpuFix(gameProcess, cores, product) is { } gameCpuFailure)
            {
                return gameCpuFailure;
            }

            // The content key goes over only after both processes exist; a failed handover returns
            // and finally stops both.
            if (guard is not null && await HandOverContentKeyAsync(product, guard, gameProcess, siderProcess).ConfigureAwait(false) is { } handshakeFailure)
            {
                return handshakeFailure;
            }

            // siderProcess is null when Sider is off; the session keeps the pipe only for a
            // content gate, and guard fields fall back to empty values on an unprotected launch.
            var session = new ProductLaunchSession(gameProcess, siderProcess!, sider ?? "", guard?.ContentGate == true ? guard.Pipe : null)
            {
                ProductSlug = product.Summary.Slug,
                KeyBytes = guard?.Key ?? [],
                IntegrityHandle = guard?.IntegrityHandle!,
                Integrity = guard?.Integrity!,
                PolicyText = guard?.PolicyText ?? "",
                Locks = guard?.Locks ?? [],
            };
            // Without a content gate the pipe is disposed now; with one, the session owns it.
            if (guard is { ContentGate: false })
            {
                guard.Pipe.Dispose();
            }

            lock (_stateLock)
            {
                _launchSessions[accessId] = session;
            }

            // Ownership passes to the session: emptying started and nulling guard keep finally
            // from stopping the processes or disposing the guard.
            started.Clear();
            guard = null;
            LogRuntime($"RUNTIME {accessId} START pid={gameProcess.Id} cpuFix={cpuFixEnabled} sider={siderProcess?.Id}");
            _ = MonitorLaunchedGameAsync(accessId, session);
            // Neither watcher is awaited; the second runs on the thread pool because it blocks.
            _ = Task.Run(() => MonitorLaunchSessionAsync(accessId, session)); // it polls the game with blocking waits
            if (launch.ContentProtection is { } policy)
            {
                // The plaintext scan runs only under a content-protection policy, in the
                // background after the game is up.
                ScanForPlaintextProtectedContentInBackground(root, sider, launch.ContentKeyId, policy);
            }

            return new ProductLaunchResult(ProductLaunchStatus.Started, "بازی اجرا شد.");
        }
        finally
        {
            foreach (var process in started)
            {
                StopProcess(process);
                process.Dispose();
            }

            guard?.Dispose();
            lock (_stateLock)
            {
                // Released on every path, so the product can be launched again.
                _launchingProducts.Remove(accessId);
            }
        }
    }

    /// <summary>A file the manifest names inside the install folder; a missing one means the install is damaged.</summary>
    private static string ResolveLaunchFile(string root, string? relativePath)
    {
        // An empty path resolves to the folder itself, which is not a file and throws; a path
        // leaving the folder, e.g. ..\other.exe, throws too.
        var path = string.IsNullOrWhiteSpace(relativePath) ? root : Path.GetFullPath(Path.Combine(root, relativePath));
        return IsSameOrInside(path, root) && File.Exists(path)
            ? path
            : throw new FileNotFoundException("فایل اجرایی بازی پیدا نشد: " + Path.GetFileName(path) + ". بازی را دوباره نصب کنید.", path);
    }

    private static string ResolveWorkingDirectory(string root, string? relativePath, string executable)
    {
        var path = string.IsNullOrWhiteSpace(relativePath) ? Path.GetDirectoryName(executable)! : Path.GetFullPath(Path.Combine(root, relativePath));
        // Falls back to the executable's folder when none is configured, or the configured one is
        // outside the install folder or missing.
        return IsSameOrInside(path, root) && Directory.Exists(path) ? path : Path.GetDirectoryName(executable)!;
    }

    private static Process StartLaunchProcess(string executable, string? arguments, string workingDirectory, bool asAdministrator)
    {
        var start = new ProcessStartInfo(executable, arguments ?? "")
        {
            WorkingDirectory = workingDirectory,
            UseShellExecute = asAdministrator && OperatingSystem.IsWindows(),
        };
        // Elevation needs the shell, so UseShellExecute is on only for an administrator start on
        // Windows, where the runas verb asks for it.
        if (start.UseShellExecute)
        {
            start.Verb = "runas";
        }

        try
        {
            return Process.Start(start) ?? throw new InvalidOperationException("اجرای " + Path.GetFileName(executable) + " ممکن نشد.");
        }
        catch (System.ComponentModel.Win32Exception exception)
        {
            // Start failures, such as a refused elevation, become InvalidOperationException with
            // the file name and system message.
            throw new InvalidOperationException("اجرای " + Path.GetFileName(executable) + " ممکن نشد: " + exception.Message, exception);
        }
    }

    /// <summary>The CPU fix on a started process: the chosen cores, else the automatic choice; a failure stops the launch and offers it without the fix.</summary>
    private ProductLaunchResult? ApplyCpuFix(Process process, IReadOnlyList<int>? cores, ProductDetails product)
    {
        var result = CpuCompatibilityService.Apply(process, cores);
        // Every attempt is logged; only a Failed status yields a result, and any other status lets
        // the launch go on.
        LogRuntime($"RUNTIME {product.Summary.Slug} CPU {Path.GetFileName(process.StartInfo.FileName)} {result.Status} {result.Strategy} cpus={result.SelectedCpuCount} error={result.NativeErrorCode}");
        return result.Status == CpuCompatibilityApplyStatus.Failed
            ? new ProductLaunchResult(ProductLaunchStatus.CpuFixFailed, result.Message)
            : null;
    }

    private static bool HasExitedSafely(Process process)
    {
        try
        {
            return process.HasExited;
        }
        catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException)
        {
            // A process whose state cannot be read is treated as exited.
            return true;
        }
    }

    private static void StopProcess(Process process)
    {
        try
        {
            if (!process.HasExited)
            {
                // Kills the whole tree and waits up to 5 seconds; the Process object is not
                // disposed here.
                process.Kill(entireProcessTree: true);
                process.WaitForExit(5_000);
            }
        }
        catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException)
        {
            // Already gone, or not ours to stop.
        }
    }

    /// <summary>Sider may leave copies of itself behind (a restarted or elevated instance): each with its executable is stopped too.</summary>
    private static void StopMatchingSiderProcesses(string siderExecutablePath, int exceptPid)
    {
        // Candidates are found by file name without extension, and only those with a matching
        // executable path are stopped; each Process is disposed after its check.
        foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(siderExecutablePath)))
        {
            using (process)
            {
                if (process.Id != exceptPid && IsProcessExecutable(process, siderExecutablePath))
                {
                    StopProcess(process);
                }
            }
        }
    }

    private static Task StopSiderProcessesAsync(ProductLaunchSession session)
    {
        if (session.Sider is null)
        {
            return Task.CompletedTask;
        }

        return Task.Run(() =>
        {
            // The known Sider's id is skipped because StopProcess already handles it; once it has
            // exited, -1 skips nothing. Runs on the thread pool since each stop may block up to 5
            // seconds.
            var pid = HasExitedSafely(session.Sider) ? -1 : session.Sider.Id;
            StopProcess(session.Sider);
            StopMatchingSiderProcesses(session.SiderExecutablePath, pid);
        });
    }

    /// <summary>The launcher's own runtime must be sealed: no start-up hook, extra dependencies or profiler put in through its environment.</summary>
    private void ValidateSealedInstallComponents()
    {
        if (FindRuntimeInjectionVariable() is { } variable)
        {
            // Records a security event naming the variable, then refuses to continue.
            RecordSecurityEvent("runtime.injection_variable", variable);
            throw new InvalidOperationException($"لانچر با متغیر محیطی {variable} اجرا شده است؛ آن را حذف کنید و لانچر را دوباره باز کنید.");
        }
    }

    /// <summary>
    /// A signed content-protection policy must verify against the pinned product key (an unsigned one is taken while
    /// signatures are not required); the manifest that passed is the ledger's copy of the installed product.
    /// </summary>
    private void ValidateSealedInstallComponents(string slug, ProductManifest manifest)
    {
        if (manifest.Launch.ContentProtectionJson is { Length: > 0 } json)
        {
            // Lowercase hex SHA-256 of the policy JSON's UTF-8 bytes; the signature is checked
            // against this digest.
            var digest = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(json)));
            var signature = ProductPackageSignature.Verify(digest, manifest.Launch.ContentProtectionSignature, manifest.Launch.ContentProtectionKeyId);
            // Invalid always fails; Absent fails only while signatures are required; any other
            // status passes.
            if (signature.Status == ProductSignatureStatus.Invalid || (signature.Status == ProductSignatureStatus.Absent && ProductPackageSignature.RequireSignature))
            {
                RecordSecurityEvent("content.policy.signature_invalid", slug);
                throw new InvalidOperationException("امضای سیاست محافظت از محتوای این بازی معتبر نیست؛ لانچر را به‌روز کنید و دوباره تلاش کنید.");
            }
        }

        lock (_stateLock)
        {
            // Stored even when the manifest has no policy JSON, replacing any earlier manifest for
            // the slug.
            _sealedManifests[slug] = manifest;
        }
    }

    /// <summary>Without the server, the product with the manifest last validated for it, if any.</summary>
    private ProductDetails? TryGetProductFromLedger(ProductDetails product)
    {
        lock (_stateLock)
        {
            // A copy of the product with the stored manifest, or null when none was validated for
            // this slug.
            return _sealedManifests.TryGetValue(product.Summary.Slug, out var manifest) ? product with { Manifest = manifest } : null;
        }
    }

    /// <summary>Notes how a content-key round ended; a failed launch describes it from the reason kept here.</summary>
    private void RecordIssueReject(int processId, string slug, string kind, string reason)
    {
        lock (_stateLock)
        {
            // Only the latest reason per slug is kept; the process id and kind go only to the log.
            _issueRejects[slug] = reason;
        }

        LogRuntime($"RUNTIME {slug} content key round ended in {processId}: {kind} ({reason})");
    }
}
