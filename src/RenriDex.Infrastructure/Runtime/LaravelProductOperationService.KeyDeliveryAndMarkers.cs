/*
 * Delivers a fixed-length content key to a launched game over a named pipe, but only after the
 * game's handshake line passes its MAC check, names the expected product and process, and the
 * OS-reported pipe client, peer inspection and integrity evidence all agree; every exit from that
 * path records a reject reason. Launch sessions are supervised by loops that share `_stateLock`,
 * `_launchSessions` and each session's `PipeAvailableForNextGame` semaphore, which every loop
 * acquires before touching the session's pipe or game process. A heartbeat exchanges integrity
 * frames with the game once per second. The rest keeps installs and downloads consistent on disk:
 * payload detection, uninstall, manifest refresh with in-memory archive passwords, per-file
 * verified markers keyed on length and write time, byte recovery for resume, and locating the
 * extraction tool.
 */
using System.Diagnostics;
using System.Net;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using RenriDex.Core.Contracts;
using RenriDex.Core.Models;

namespace RenriDex.Infrastructure.Runtime;

public sealed partial class LaravelProductOperationService : IProductOperationService, IProductUpdateService, IDownloadService, IDisposable
{
    /// <summary>
    /// The method connects, checks the handshake, checks the peer, then hands the key to
    /// `ContentKeyPipe.DealContentKeyAsync` and returns its result. Each failure is mapped onto
    /// `reportedReason` and rethrown, mostly as `TimeoutException` or
    /// `IntegrityCheckFailureException`. The `finally` block then reads one trailing integrity
    /// frame and records a reject.
    /// </summary>
    private async Task<string> DeliverContentKeyAsync(
        NamedPipeServerStream pipe,
        string productSlug,
        byte[] keyBytes,
        int expectedProcessId,
        FileStream integrityHandle,
        IntegrityTarget integrity,
        string policyText,
        Process? gameProcess = null)
    {
        // The timeout covers the whole exchange, connection and key dealing included, and
        // disposing the service cancels it too. The connection wait sits before the `try`, so a
        // cancellation there escapes as `OperationCanceledException` and none of the catch or
        // `finally` handling runs.
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(_disposeCancellation.Token);
        cancellation.CancelAfter(ContentKeyPipe.HandshakeTimeout);
        await pipe.WaitForConnectionAsync(cancellation.Token).ConfigureAwait(false);

        // The `finally` block records whatever value this holds on exit, including after a
        // successful return, where it is still this default.
        string reportedReason = EntitlementTimeoutReason.HandshakeTimedOut;
        try
        {
            ArgumentNullException.ThrowIfNull(pipe);
            ArgumentNullException.ThrowIfNull(productSlug);
            ArgumentNullException.ThrowIfNull(keyBytes);
            // The key must be exactly `ContentKeyPipe.KeyLength` bytes, so a short or long buffer
            // is refused before any byte is read from the game.
            if (keyBytes.Length != ContentKeyPipe.KeyLength)
                throw new ArgumentException(ra.aaw.CcE(), nameof(keyBytes));

            // The first bytes must be the game's own, Signer-verified handshake
            // marker. Anything else — a spoofer, a predecessor, or any other
            // connector that learned this pipe's name — is refused before it
            // receives even the random per-session owner proof.
            var handshake = await ContentKeyPipe.ReadLineAndHmacAsync(
                    pipe,
                    Encoding.ASCII.GetBytes(ContentKeyPipe.HandshakeMarker),
                    ra.aaw.aI()[..2] + ra.aaw.CcF() + ra.aaw.CcG(),
                    cancellation.Token)
                .ConfigureAwait(false);
            // A line whose MAC does not verify is reported under the same reason as a timed-out
            // handshake, not as a distinct integrity failure.
            if (!handshake.MacValid)
            {
                throw new EntitlementTimedOutException(EntitlementTimeoutReason.HandshakeTimedOut);
            }

            // The slug runs from the second character up to the last '.', and the process id is
            // everything after that dot. For example, "Xa.b.77" gives slug "a.b" and id 77, so
            // dots inside a slug stay with the slug.
            var handshakeProductSlug = handshake.Line![1..handshake.Line!.LastIndexOf('.')];
            // The handshake parser ensures the separator, so the process id parses.
            var handshakeProcessId = int.Parse(handshake.Line[(handshake.Line.LastIndexOf('.') + 1)..], System.Globalization.CultureInfo.InvariantCulture);
            // The slug must match ordinally, so a difference in letter case alone fails. The
            // claimed id must equal the launched game's id.
            if (!string.Equals(handshakeProductSlug, productSlug, StringComparison.Ordinal)
                || handshakeProcessId != expectedProcessId)
            {
                throw new EntitlementTimedOutException(EntitlementTimeoutReason.HandshakeTimedOut);
            }

            // The OS is asked which process actually holds the client end, independent of what the
            // handshake line claimed. Both values must equal `expectedProcessId`.
            var peerProcessId = ContentKeyPipe.GetNamedPipeClientProcessId((nint)pipe.SafePipeHandle.DangerousGetHandle());
            if (peerProcessId != expectedProcessId)
            {
                throw new IntegrityCheckFailureException(
                    "Peer PID mismatch — someone other than the expected game process is at the pipe.",
                    IntegrityCheckFailureKind.Runtime);
            }

            // The peer inspection's `DebuggerDetected` flag chooses between the debugger kind and
            // the identity-mismatch kind for the thrown failure.
            var peer = ProcessIntegrity.InspectNamedPipePeer(pipe, peerProcessId);
            if (!peer.Allowed)
            {
                throw new IntegrityCheckFailureException(
                    $"Peer rejected — {peer.Reason}.",
                    peer.DebuggerDetected
                        ? IntegrityCheckFailureKind.DebuggerAttached
                        : IntegrityCheckFailureKind.PeerIdentityMismatch);
            }

            // These checks run once before any key byte leaves. The same two are repeated in the
            // `checkIntegrity` callback, so a change between here and delivery is caught again.
            ProcessIntegrity.AssertSessionEvidence(gameProcess, pipe);
            ProcessIntegrity.AssertIntegrityUnchanged(integrityHandle, integrity);
            // Integrity is reported only after every check above has passed.
            ReportIntegrity(pipe, peerProcessId, peer);

            // The policy gate answers `Cached` without any network call when online verification
            // is not required. Otherwise it runs `GetMaterialDecision` on the thread pool; the
            // token passed to `Task.Run` only prevents that work from starting, it does not stop
            // it once running.
            return await ContentKeyPipe.DealContentKeyAsync(
                    pipe,
                    productSlug,
                    keyBytes,
                    cancellation.Token,
                    checkIntegrity: () =>
                    {
                        ProcessIntegrity.AssertSessionEvidence(gameProcess, pipe);
                        ProcessIntegrity.AssertIntegrityUnchanged(integrityHandle, integrity);
                    },
                    policyText: policyText,
                    policyGate: () => !_authentication.RequiresOnlineVerification
                        ? Task.FromResult(EntitlementDecisionResult.Cached)
                        : Task.Run(() => GetMaterialDecision(productSlug), cancellation.Token))
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // A handshake timeout or service disposal reaches the caller as a `TimeoutException`.
            // The FormatException and ObjectDisposedException paths below throw the same message.
            reportedReason = EntitlementTimeoutReason.HandshakeTimedOut;
            throw new TimeoutException(EntitlementIncidentRecovery.MessageFor(
                ra.aaw.Ba()[..2] + ra.aaw.Q().ToUpperInvariant() + ra.aaw.CcH()));
        }
        catch (IntegrityCheckFailureException ex)
        {
            // The failure kind is translated into a reject reason for the record, and the original
            // exception is rethrown with its stack intact.
            reportedReason = EntitlementRejectReason.FromIntegrityCheckFailureKind(ex.Kind);
            throw;
        }
        catch (FormatException)
        {
            // A FormatException arises, for example, from parsing the process-id part of the
            // handshake line; it is treated like a timeout.
            reportedReason = EntitlementTimeoutReason.HandshakeTimedOut;
            throw new TimeoutException(EntitlementIncidentRecovery.MessageFor(
                ra.aaw.Ba()[..2] + ra.aaw.Q().ToUpperInvariant() + ra.aaw.CcH()));
        }
        catch (EntitlementTimedOutException ex)
        {
            // The exception's own reason is kept, so a MAC failure and a slug/pid mismatch both
            // record `HandshakeTimedOut`.
            reportedReason = ex.Reason;
            throw;
        }
        catch (ObjectDisposedException)
        {
            // A pipe disposed in the middle of the exchange is reported the same way as a timeout.
            reportedReason = EntitlementTimeoutReason.HandshakeTimedOut;
            throw new TimeoutException(EntitlementIncidentRecovery.MessageFor(
                ra.aaw.Ba()[..2] + ra.aaw.Q().ToUpperInvariant() + ra.aaw.CcH()));
        }
        catch (InvalidOperationException ex)
            when (ex.Message.StartsWith(ra.aaw.CcH(), StringComparison.Ordinal))
        {
            // A pipe-side TOCTOU failure arrives as a protected protocol result
            // ("integrity: …" or "runtime: …"). Surface it as the deterministic
            // licence veto it is, so the post-mortem carries the concrete reason
            // instead of a bare timeout.
            var isDebuggerVeto = string.Equals(ex.Message, ra.aaw.CcH() + ra.aaw.CMethod().ToUpperInvariant(), StringComparison.Ordinal);
            // There are three cases: an exact match of the prefix plus the debugger suffix, an
            // exact match of the prefix plus the runtime suffix, and any other message starting
            // with the prefix, which counts as an integrity veto.
            var isRuntimeVeto = string.Equals(ex.Message, ra.aaw.CcH() + ra.aaw.CBuffer(), StringComparison.Ordinal);
            reportedReason = isDebuggerVeto
                ? EntitlementRejectReason.DebuggerAttached
                : isRuntimeVeto
                    ? EntitlementRejectReason.RuntimeVeto
                    : EntitlementRejectReason.IntegrityVeto;
            // The new message and kind follow the same three-way split, with the general integrity
            // case mapped to `FileMutated`.
            throw new IntegrityCheckFailureException(
                isDebuggerVeto
                    ? ra.aaw.Ba()[..2] + ra.aaw.Q().ToUpperInvariant() + ra.aaw.CcI()
                    : isRuntimeVeto
                        ? ra.aaw.Ba().ToUpperInvariant() + ra.aaw.CcJ()
                        : ra.aaw.Ba().ToUpperInvariant() + ra.aaw.CcK(),
                isDebuggerVeto
                    ? IntegrityCheckFailureKind.DebuggerAttached
                    : isRuntimeVeto
                        ? IntegrityCheckFailureKind.Runtime
                        : IntegrityCheckFailureKind.FileMutated);
        }
        finally
        {
            // One trailing frame, bounded by `MaxPeerMessageLength`, is read on every exit path
            // including success. It is reported with this launcher's process id and the product
            // slug.
            try
            {
                var runtimeIntegrityReport = ContentKeyPipe.TryReadV1Frame(
                    pipe,
                    ContentKeyPipe.MaxPeerMessageLength);
                if (runtimeIntegrityReport is not null)
                {
                    ProcessIntegrity.ReportRuntimeIntegrityFlags(
                        runtimeIntegrityReport,
                        Environment.ProcessId,
                        productSlug);
                }
            }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException or ProtocolViolationException or JsonException)
            {
                // A terminal game may have closed the protected pipe after the
                // exact release was delivered. The runtime still holds byte
                // proofs and gate state; never drop that evidence merely
                // because the best-effort report channel also closed.
            }
            string rejectKind;
            try
            {
                // A peer that is still connected gets a kind derived from the recorded reason, and
                // a gone peer counts as disconnected. Reading `IsConnected` on a disposed pipe
                // throws, which the catch below also maps to disconnected.
                rejectKind = pipe.IsConnected
                    ? EntitlementRejectKind.ForUnknownPreDeliveryReason(reportedReason)
                    : EntitlementRejectKind.GameDisconnected;
            }
            catch (ObjectDisposedException)
            {
                rejectKind = EntitlementRejectKind.GameDisconnected;
            }
            // This call is reached on success as well as on every failure.
            RecordIssueReject(
                Environment.ProcessId,
                productSlug,
                rejectKind,
                reportedReason);
        }
    }

    /// <summary>
    /// Converts a handshake reason into a user-facing text, and unrecognised reasons fall through
    /// to the final default. Only the first reason looks at the exit code: one specific code has
    /// its own message, any other code is formatted into the text, and a missing code uses a
    /// separate fragment.
    /// </summary>
    private static string DescribeHandshakeFailure(string reason, int? gameExitCode)
    {
        if (reason == ra.aaw.Ch())
        {
            // The literal is larger than `int.MaxValue`, so `unchecked` reinterprets it as the
            // negative `int` that a process exit code would hold.
            if (gameExitCode == unchecked((int)0xC0000142))
                return ra.aaw.CK();

            return ra.aaw.Ck()
                   + (gameExitCode is { } exitCode
                       ? ra.aaw.Cl() + exitCode.ToString(ra.aaw.CM())
                       : ra.aaw.CL())
                   + ra.aaw.Cm();
        }

        if (reason == ra.aaw.CI())
            return ra.aaw.CN();
        if (reason == ra.aaw.Ci())
            return ra.aaw.Cn();
        if (reason == ra.aaw.CJ())
            return ra.aaw.CO();
        if (reason == ra.aaw.Cj())
            return ra.aaw.Co();
        return ra.aaw.CP();
    }

    // A content-key name becomes part of a kernel named pipe's namespace path, so it
    // must not be able to smuggle a path separator (or any other character) into that
    // name. Accept ASCII letters/digits and the few puncturation marks an engine might
    // legitimately use; reject (empty/oversized/control chars/separators) otherwise.
    private static bool IsValidContentKeyId(string value)
    {
        // For example, "game_v1.2" passes, while "", "a/b", "a b" and any name of 129 or more
        // characters fail.
        return value.Length is > 0 and <= 128
               && value.All(static c => char.IsAsciiLetterOrDigit(c)
                                        || c is '-' or '.' or '_');
    }

    /// <summary>
    /// Each pass takes the session's semaphore and waits up to 2 seconds for the game. If the game
    /// is still running, the session is pruned under the lock (which removes it only if it has
    /// exited by then), the semaphore is released so other loops get a turn, and the wait repeats.
    /// Once the game has exited, the session is disposed and the loop ends.
    /// </summary>
    private async Task MonitorLaunchSessionAsync(long accessId, ProductLaunchSession session)
    {
        while (true)
        {
            await session.PipeAvailableForNextGame.WaitAsync().ConfigureAwait(false);

            bool exited;
            try
            {
                // `WaitForExit(2_000)` returns false when the process is still running after 2
                // seconds.
                exited = session.Game.WaitForExit(2_000);
            }
            catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception or IOException or UnauthorizedAccessException)
            {
                // Best-effort: if we cannot observe the process any longer, treat it as gone.
                exited = true;
            }

            if (!exited)
            {
                lock (_stateLock)
                {
                    RemoveExitedLaunchSessionUnsafe(accessId);
                }
                // This release matches the `WaitAsync` above. Without it,
                // `RunServerEntitlementWatchAsync`, which waits on the same semaphore, would
                // block.
                session.PipeAvailableForNextGame.Release();
                continue;
            }

            session.Dispose();
            break;
        }
    }

    /// <summary>
    /// Each key logs at most once every 10 minutes. For example, a call at minute 0 logs, a call at
    /// minute 5 is dropped, and a call at minute 10 plus a moment logs again. The timestamp is
    /// updated under the lock, but the write happens outside it.
    /// </summary>
    private void LogRuntimeThrottled(string key, string message)
    {
        lock (_throttledLogTimes)
        {
            if (_throttledLogTimes.TryGetValue(key, out var lastLoggedAt)
                && DateTime.UtcNow - lastLoggedAt < TimeSpan.FromMinutes(10))
            {
                return;
            }

            _throttledLogTimes[key] = DateTime.UtcNow;
        }

        LogRuntime(message);
    }

    /// <summary>
    /// `_stateFile` must include a directory part, because the record is placed beside it.
    /// </summary>
    private string DllInitFailureFile => Path.Combine(Path.GetDirectoryName(_stateFile)!, ra.aaw.Cp());

    /// <summary>
    /// A missing file, unreadable file, malformed JSON, JSON null, or a record whose `LastAt` is
    /// more than 14 days old all yield a fresh empty state. For example, a `LastAt` 15 days ago
    /// resets the count.
    /// </summary>
    private DllInitFailureState ReadDllInitFailures()
    {
        try
        {
            if (!File.Exists(DllInitFailureFile))
                return new DllInitFailureState();

            var state = JsonSerializer.Deserialize<DllInitFailureState>(
                            File.ReadAllText(DllInitFailureFile), _json)
                        ?? new DllInitFailureState();
            if (state.LastAt is { } lastAt
                && DateTimeOffset.UtcNow - lastAt > TimeSpan.FromDays(14))
                return new DllInitFailureState();
            return state;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return new DllInitFailureState();
        }
    }

    /// <summary>
    /// The whole record is overwritten on each save.
    /// </summary>
    private void SaveDllInitFailures(DllInitFailureState state)
    {
        try
        {
            File.WriteAllText(DllInitFailureFile, JsonSerializer.Serialize(state, _json));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Recovery state is an optimization only. Failure to persist it
            // must never change the launch decision in this already-installed
            // build; the automatic redownload and a later successful start can
            // still converge. Game-start and install-completion paths clear a
            // stale file best-effort after their more important work succeeds.
        }
    }

    private void ClearDllInitFailures()
    {
        try
        {
            if (File.Exists(DllInitFailureFile))
                File.Delete(DllInitFailureFile);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A record that cannot be deleted never fails an otherwise successful
            // start; the automatic-recovery allowance it keeps still stops safely.
        }
    }

    /// <summary>
    /// Each pass re-reads the session under `_stateLock` and stops once it is gone or its
    /// `SessionCts` is cancelled. After taking the semaphore, it needs three things in order: the
    /// service not disposed, the pipe round ending while the game runs, and the game exiting within
    /// 1 second. Only then is the owned round completed with the session's stored key material and
    /// this launcher's process id, before moving to the next game instance.
    /// </summary>
    private async Task RunServerEntitlementWatchAsync(long accessId, CancellationTokenSource heartbeat)
    {
        while (true)
        {
            ProductLaunchSession? session;
            lock (_stateLock)
            {
                if (!_launchSessions.TryGetValue(accessId, out session) || session.SessionCts.IsCancellationRequested)
                    return;
            }

            await session.PipeAvailableForNextGame.WaitAsync().ConfigureAwait(false);
            // The `||` chain short-circuits, so the disposal check runs first and the round-end
            // wait is never started after disposal.
            if (_disposeCancellation.IsCancellationRequested
                || !await WaitForPipeRoundEndWhileProcessRunsAsync(session.Game, session.Pipe, _disposeCancellation.Token).ConfigureAwait(false)
                || !session.Game.WaitForExit(1_000))
            {
                // The launching token may belong to a process tree the user
                // deliberately closed (such as the bootstrap parent). The lock
                // and heartbeat must survive until their child-controlled
                // round and process end.
                session.PipeAvailableForNextGame.Release();
                // When the game has already exited, the session still advances to the next
                // instance before this loop returns.
                if (session.Game.HasExited)
                    AdvanceToNextGameInstance(session);
                return;
            }
            await CompleteOwnedPipeRoundAsync(session,
                    session.ProductSlug,
                    session.KeyBytes,
                    Environment.ProcessId,
                    session.IntegrityHandle,
                    session.Integrity,
                    session.PolicyText,
                    session.Game)
                .ConfigureAwait(false);
            AdvanceToNextGameInstance(session);
        }
    }

    /// <summary>
    /// Once a second, while the token is not cancelled, the loop writes one request and reads one
    /// frame back. The frame is decoded as a version-3 integrity-flags message under the delivery
    /// key purpose and reported. Any I/O-type failure ends the loop quietly, and a sample that
    /// fails to decode is skipped. Cancellation during the delay escapes as
    /// `OperationCanceledException`, because the delay is outside the `try`.
    /// </summary>
    private static async Task RunContentKeyHeartbeatAsync(NamedPipeServerStream pipe, CancellationToken cancellationToken)
    {
        // The starting value comes from the pipe's impersonation level alone. After each decoded
        // sample it is recomputed.
        var allowAdvisoryReset = pipe.InAllowedImpersonationLevel();
        while (!cancellationToken.IsCancellationRequested)
        {
            byte[] message;
            await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken).ConfigureAwait(false);

            try
            {
                if (!pipe.IsConnected)
                    return;

                if (cancellationToken.IsCancellationRequested)
                    return;
                if (!await TryWriteContentKeyRequestAsync(pipe, allowAdvisoryReset, cancellationToken).ConfigureAwait(false))
                    return;
                if (ContentKeyPipe.TryReadV1Frame(pipe, ContentKeyPipe.MaxPeerMessageLength) is not { } response)
                    return;
                message = response;
            }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException or ProtocolViolationException or JsonException)
            {
                // A disconnected game is the common end of a pipe's round; an
                // already closed pipe must not be able to strand a finished game
                // past its own exit.
                return;
            }

            ProtectedLauncherMessage<ProcessIntegrityFlags> integrityFlags;
            try
            {
                integrityFlags = PeerReport.DecodeV1<ProcessIntegrityFlags>(
                    message,
                    ContentKeyPipe.DeliveryKeyPurpose,
                    ContentKeyPipe.ClientIntegrityFlagsMessageType,
                    3);
                // The flag is recomputed from every sample, not latched. A tampered sample turns
                // it off for the next request, and a later clean sample at an allowed
                // impersonation level turns it back on.
                allowAdvisoryReset =
                    !integrityFlags.Body.Tampered && pipe.InAllowedImpersonationLevel();
                ProcessIntegrity.ReportRuntimeIntegrityFlags(integrityFlags, Environment.ProcessId);
            }
            catch (Exception ex) when (
                ex is ArgumentException or JsonException or System.ComponentModel.Win32Exception or UnauthorizedAccessException or ProtocolViolationException
                or InvalidOperationException)
            {
                // A malformed sample must not turn into an unhandled task
                // fault that drops the runtime's terminal integrity veto; the
                // next typed exchange tears the session down.
                continue;
            }
        }
    }

    /// <summary>
    /// The caller must hold `_stateLock`. A missing key does nothing, and a session is removed only
    /// when `HasExitedSafely` reports that its game has exited.
    /// </summary>
    private void RemoveExitedLaunchSessionUnsafe(long accessId)
    {
        if (!_launchSessions.TryGetValue(accessId, out var session))
            return;

        if (!HasExitedSafely(session.Game))
            return;

        _launchSessions.Remove(accessId);
    }

    public void OpenInstallDirectory(ProductDetails product)
    {
        var dir = GetInstallDirectory(product);
        // The directory is created first, so the shell launch below always has a folder to open.
        // The path is wrapped with the same delimiter string on both sides.
        Directory.CreateDirectory(dir);
        Process.Start(new ProcessStartInfo(ra.aaw.CQ(), ra.aaw.av() + dir + ra.aaw.av()) { UseShellExecute = true });
    }

    public async Task UninstallAsync(ProductDetails product, CancellationToken cancellationToken = default)
    {
        var state = GetOrCreateState(product);
        // The recorded install directory wins, and the computed one is used only when nothing
        // non-blank was recorded.
        var installDir = string.IsNullOrWhiteSpace(state.InstallDirectory)
            ? GetInstallDirectory(product)
            : state.InstallDirectory;
        // Programs running from the install directory get 10 seconds to close. If they do not,
        // nothing is removed and the installation stays activated.
        var closed = await ProcessIntegrity.TryTerminateRunningProgramAsync(installDir, TimeSpan.FromSeconds(10));
        if (!closed)
            throw new InvalidOperationException(ra.aaw.Cd());

        // Remove exactly the recorded install root: the same path and
        // generation that owned the running program, never a merely similar
        // name or an older generation.
        var cleanupSucceeded = await RemoveProtectedInstallRootAsync(
            product,
            installDir,
            cancellationToken);
        if (!cleanupSucceeded)
        {
            throw new IOException(ra.aaw.Ce());
        }
        // Deactivation happens only after the files are gone. A removal failure throws first and
        // leaves the server-side activation untouched.
        await _authentication.DeactivateInstallationAsync(product.Summary.Slug, cancellationToken).ConfigureAwait(false);
        LogRuntimeThrottled(
            ra.aaw.CcZ() + product.Summary.Slug + ra.aaw.Bg(),
            ra.aaw.Cf() + product.Summary.Slug + ra.aaw.ah());
    }

    /// <summary>
    /// The result is false when the directory or the manifest file is missing, or when the manifest
    /// parses to something other than a JSON object. A manifest that cannot be read or parsed is
    /// only logged, and the check goes on to scan files. It is true when any file anywhere below,
    /// other than one ending in the manifest name, lies outside the three excluded subdirectories.
    /// </summary>
    private bool HasInstalledPayload(string installDirectory)
    {
        if (string.IsNullOrWhiteSpace(installDirectory) || !Directory.Exists(installDirectory))
            return false;

        var manifestPath = Path.Combine(installDirectory, ra.aaw.Ba());
        if (!File.Exists(manifestPath))
            return false;

        try
        {
            try
            {
                using var document = JsonDocument.Parse(File.ReadAllText(manifestPath));
                if (document.RootElement.ValueKind != JsonValueKind.Object)
                    return false;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                LogRuntimeThrottled(
                    ra.aaw.Cq(),
                    ra.aaw.CR() + installDirectory + ra.aaw.Bc() + ex.Message + ra.aaw.av());
            }

            var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true };
            // Each exclusion matches only a whole path segment (separator, name, separator), so a
            // folder whose name merely contains an excluded name still counts.
            return Directory.EnumerateFiles(installDirectory, ra.aaw.aC(), options)
                .Any(path => !path.EndsWith(ra.aaw.Ba(), StringComparison.OrdinalIgnoreCase)
                             && !path.Contains($"{Path.DirectorySeparatorChar}{ra.aaw.@as()}{Path.DirectorySeparatorChar}", StringComparison.OrdinalIgnoreCase)
                             && !path.Contains($"{Path.DirectorySeparatorChar}{ra.aaw.Cr()}{Path.DirectorySeparatorChar}", StringComparison.OrdinalIgnoreCase)
                             && !path.Contains($"{Path.DirectorySeparatorChar}{ra.aaw.CS()}{Path.DirectorySeparatorChar}", StringComparison.OrdinalIgnoreCase));
        }
        catch
        {
            // Any other failure during the scan reports the directory as having no payload.
            return false;
        }
    }

    /// <summary>
    /// The result is true when the directory is missing, or when it holds only the excluded names,
    /// entries with the excluded prefix, and empty subdirectories. For example, one empty folder
    /// gives true, while one loose file gives false, because `Directory.Exists` is false for a
    /// file. Enumeration errors give false.
    /// </summary>
    private static bool CanExtractInitialPackageDirectly(string installDirectory)
    {
        if (!Directory.Exists(installDirectory))
            return true;

        try
        {
            foreach (var entry in Directory.EnumerateFileSystemEntries(installDirectory))
            {
                var name = Path.GetFileName(entry);
                if (name.Equals(ra.aaw.@as(), StringComparison.OrdinalIgnoreCase)
                    || name.Equals(ra.aaw.Cr(), StringComparison.OrdinalIgnoreCase)
                    || name.Equals(ra.aaw.CS(), StringComparison.OrdinalIgnoreCase)
                    || name.StartsWith(ra.aaw.Cs(), StringComparison.OrdinalIgnoreCase))
                    continue;

                if (!Directory.Exists(entry) || Directory.EnumerateFileSystemEntries(entry).Any())
                    return false;
            }

            return true;
        }
        catch
        {
            return false;
        }
    }

    private bool HasInstalledPayload(ProductDetails product, string installDirectory)
    {
        return HasInstalledPayload(installDirectory);
    }

    /// <summary>
    /// `updateAvailable` is fixed from the caller's manifest and the installed id before any
    /// network call. Without an update, a server manifest id that differs from the caller's throws
    /// `ProductUpdateRequiredException`. For example, caller and installed both "A" with the server
    /// returning "B" throws. With an update pending, the merged product is returned without the
    /// sealed-component registration.
    /// </summary>
    private async Task<ProductDetails> RefreshProductForOperationAsync(ProductDetails product, CancellationToken cancellationToken)
    {
        var updateAvailable = product.Manifest is not null
                              && product.Manifest.ManifestId != GetInstalledManifestId(product.Summary.Slug);

        try
        {
            var refreshed = await GetProductAsync(product.Summary.Slug, cancellationToken).ConfigureAwait(false);
            var fresh = refreshed.Manifest;
            if (fresh is null)
                throw new KeyNotFoundException(ra.aaw.BM() + product.Summary.Slug);

            if (!updateAvailable)
                ValidateSealedInstallComponents();

            var current = product.Manifest;
            if (current is null)
                throw new KeyNotFoundException(ra.aaw.BM() + product.Summary.Slug);

            // Passwords are merged before the final validation, so the returned product carries
            // any kept passwords.
            product = KeepInMemoryArchivePasswords(product, refreshed);

            if (!updateAvailable && fresh.ManifestId != current.ManifestId)
                throw new ProductUpdateRequiredException();

            if (updateAvailable)
                return product;

            // The sealed components used for the installed runtime check above
            // must remain the single source consumed by the subsequent registration.
            ValidateSealedInstallComponents(product.Summary.Slug, fresh);

            return product;
        }
        catch (ConsumerContractException)
        {
            // Contract failures are rethrown here, before the transport filter below can offer the
            // ledger fallback.
            throw;
        }
        // Core is framework-free, so transport failures stay plain exceptions.
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
                                or IOException or UnauthorizedAccessException
                                or JsonException
                                or InvalidLicenseException)
        {
            // With an update pending there is no offline fallback, and the transport error is
            // wrapped with the pending revision.
            if (updateAvailable)
            {
                throw new InvalidOperationException(ra.aaw.BN() + product.Manifest?.ManifestRevision + ra.aaw.Cu()
                    + ex.Message, ex);
            }

            // Without an update, a ledger copy that has a manifest is validated, logged and
            // returned in place of the fresh product. Without such a copy, the original exception
            // is rethrown.
            var ledgerProduct = TryGetProductFromLedger(product);
            if (ledgerProduct?.Manifest is { } ledgerManifest)
            {
                ValidateManifest(ledgerManifest);
                LogRuntime(ra.aaw.Cv() + product.Summary.Slug + ra.aaw.Cw() + ex.Message);
                return ledgerProduct;
            }

            throw;
        }
    }

    /// <summary>
    /// The main manifest keeps its password only when both manifest ids are equal. Updates are
    /// matched by `Id`, and mods by `Id` and `Version`. For example, a refreshed mod 5 v2 without a
    /// password takes it from a cached mod 5 v2, but not from a cached mod 5 v1. Only the main
    /// manifest adds to `kept`.
    /// </summary>
    private ProductDetails KeepInMemoryArchivePasswords(ProductDetails original, ProductDetails refreshed)
    {
        // The password rotates per release, so carry the caller's copy across a
        // same-release refresh. The value lives only in memory and is never
        // written to disk.
        var kept = 0;
        var manifest = refreshed.Manifest;
        if (manifest is not null && string.IsNullOrEmpty(manifest.ArchivePassword))
        {
            var cached = original.Manifest;
            if (cached is { ArchivePassword.Length: > 0 }
                && string.Equals(cached.ManifestId, manifest.ManifestId, StringComparison.Ordinal))
            {
                manifest = manifest with { ArchivePassword = cached.ArchivePassword };
                kept++;
            }
        }

        // A null `refreshed.Updates` gives null here, and the fallback below then keeps that null.
        // `Mods` is read without a null check.
        var updates = refreshed.Updates?
            .Select(update => string.IsNullOrEmpty(update.ArchivePassword)
                    && original.Updates?.FirstOrDefault(cached => cached.Id == update.Id) is { ArchivePassword.Length: > 0 } cachedUpdate
                    ? update with
                    {
                        ArchivePassword = cachedUpdate.ArchivePassword,
                    }
                    : update)
            .ToArray();
        var mods = refreshed.Mods
            .Select(mod => string.IsNullOrEmpty(mod.ArchivePassword) &&
                original.Mods.FirstOrDefault(cached => cached.Id == mod.Id && cached.Version == mod.Version) is
                { ArchivePassword.Length: > 0 } cachedMod
                    ? mod with
                    {
                        ArchivePassword = cachedMod.ArchivePassword,
                    }
                    : mod)
            .ToArray();

        // A log line is written when the main password was kept or the current session is offline.
        if (kept > 0 || (_authentication.CurrentSession?.IsOffline ?? false))
        {
            LogRuntime(ra.aaw.CT() + refreshed.Summary.Id
                + ra.aaw.Ct() + (_authentication.CurrentSession?.IsOffline ?? false)
                + ra.aaw.Bg() + ra.aaw.CU() + kept);
        }

        return refreshed with
        {
            Manifest = manifest,
            Updates = updates ?? refreshed.Updates,
            Mods = mods,
        };
    }

    /// <summary>
    /// Five fields are joined by one separator, with the hash lowercased so that letter case alone
    /// never changes the identity. For example, manifest "m1", file 7, "a.bin", 100 bytes and hash
    /// "AB…" become m1·7·a.bin·100·ab….
    /// </summary>
    private static string DownloadIdentity(string manifestId, ProductPackageFile file)
        => manifestId
           + ra.aaw.CG()
           + file.FileId
           + ra.aaw.CG()
           + file.FileName
           + ra.aaw.CG()
           + file.SizeBytes
           + ra.aaw.CG()
           + file.Sha256.ToLowerInvariant();

    private static void EnsurePreparedManifestMatches(PreparedDownloadDto prepared, ProductPackageFile file, string destination)
    {
        // Size and file name must match exactly, and the hash is compared without regard to case.
        // Any difference removes the local file and its sidecars before throwing, so a resumed
        // download never continues onto bytes from another source.
        if (prepared.SizeBytes == file.SizeBytes
            && string.Equals(prepared.Sha256, file.Sha256, StringComparison.OrdinalIgnoreCase)
            && string.Equals(prepared.FileName, file.FileName, StringComparison.Ordinal))
            return;

        DeleteStaleDownloadIdentity(destination);
        throw new DownloadSourceChangedException(ra.aaw.Cu());
    }

    private static void DeleteStaleDownloadIdentity(string destination)
    {
        // If deleting the data file throws, the sidecar and marker deletions below are skipped.
        if (File.Exists(destination))
            File.Delete(destination);

        DeleteSessionSidecar(destination);
        DeleteVerifiedMarker(destination);
    }

    private static async Task<ApiErrorDetails> ReadApiErrorDetailsAsync(HttpResponseMessage response, CancellationToken token)
    {
        // Non-binding producer hints only. An authoritative contract failure
        // must never become a silent offline/cached success merely because its
        // JSON was malformed, oversized, or used an unexpected conventional
        // identifier. Authorization and authentication status codes remain
        // closed denials at the caller.
        const int maximumDiagnosticBytes = 8 * 1024 * 1024;
        try
        {
            // When a declared length is over 8 MiB, the body is not read at all, and only the
            // status code is reported.
            if (response.Content.Headers.ContentLength is > maximumDiagnosticBytes)
            {
                return new ApiErrorDetails(
                    null,
                    ra.aaw.CcZ() + response.StatusCode + ra.aaw.ah(),
                    null);
            }

            // A body with a declared length (at most 8 MiB at this point) is read as a string. A
            // body without one is read in full as bytes, passed through `Truncate` with the 8 MiB
            // bound, then decoded as UTF-8.
            var content = response.Content.Headers.ContentLength switch
            {
                { } length => await response.Content.ReadAsStringAsync(token).ConfigureAwait(false),
                _ => Encoding.UTF8.GetString(Truncate(
                        await response.Content.ReadAsByteArrayAsync(token).ConfigureAwait(false),
                        maximumDiagnosticBytes)),
            };
            using var document = JsonDocument.Parse(content);
            // An object root is unwrapped as a contract envelope, and a string root yields its
            // value. Any other root, such as a number or array, falls back to the normalised raw
            // text.
            return document.RootElement.ValueKind == JsonValueKind.Object
                ? ContractEnvelope.Unwrap<ApiErrorDetails>(document.RootElement)
                : new ApiErrorDetails(
                    null,
                    document.RootElement.ValueKind == JsonValueKind.String
                        ? document.RootElement.GetString()
                        : NormalizeApiResponseMessage(content),
                    null);
        }
        catch (JsonException)
        {
            return new ApiErrorDetails(null, ra.aaw.Cj(), null);
        }
        catch (ConsumerContractException contractException)
        {
            // A contract exception thrown while unwrapping keeps its code and message as the
            // details.
            return new ApiErrorDetails(contractException.Code, contractException.Message, null);
        }
        catch (IOException)
        {
            return new ApiErrorDetails(null, ra.aaw.Ck(), null);
        }
    }

    private string GetToken()
    {
        // There must be a current session with a non-null access token; otherwise the call throws.
        return _authentication.CurrentSession?.AccessToken
               ?? throw new InvalidOperationException(ra.aaw.CV());
    }

    /// <summary>
    /// The total size must be positive. Each file needs a positive size, exactly 64 hex characters
    /// in its SHA-256 (either case), and a non-blank name. A 63-character hash fails. An empty file
    /// list passes when the total is positive.
    /// </summary>
    private static void ValidateManifest(ProductManifest manifest)
    {
        if (manifest.TotalSizeBytes <= 0)
            throw new InvalidDataException(ra.aaw.Cv());

        foreach (var file in manifest.Files)
        {
            if (file.SizeBytes <= 0
                || file.Sha256.Length != 64
                || !file.Sha256.All(Uri.IsHexDigit)
                || string.IsNullOrWhiteSpace(file.FileName))
            {
                throw new InvalidDataException(ra.aaw.CW() + file.Title + ra.aaw.Cw());
            }
        }
    }

    private static string SafeCombine(string root, string fileName)
    {
        // Any name carrying a directory part fails. For example, "sub/a.bin" or a rooted path
        // differs from its own file-name part and throws, while "a.bin" is combined under `root`.
        if (Path.GetFileName(fileName) != fileName)
            throw new InvalidDataException(ra.aaw.CX());
        return Path.Combine(root, fileName);
    }

    private static void WriteVerifiedMarker(string path, string sha256)
    {
        try
        {
            var info = new FileInfo(path);
            // The marker records the file's length and last-write ticks as they stand now, so it
            // must be written after the file's final write. A later write changes the ticks and
            // forces a rehash.
            var marker = new VerifiedMarker(1, sha256.ToUpperInvariant(), info.Length, info.LastWriteTimeUtc.Ticks);
            File.WriteAllText(path + ra.aaw.Cx(), JsonSerializer.Serialize(marker, VerifiedMarkerJson));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Best-effort: without a marker the file is simply hashed again.
        }
    }

    private static bool HasValidVerifiedMarker(string path, string expectedSha256, long expectedLength)
    {
        try
        {
            var markerPath = path + ra.aaw.Cx();
            if (!File.Exists(markerPath) || !File.Exists(path))
                return false;

            var marker = JsonSerializer.Deserialize<VerifiedMarker>(File.ReadAllText(markerPath), VerifiedMarkerJson);
            var info = new FileInfo(path);
            // All of these must hold: marker version 1, both the marker's and the file's length
            // equal to `expectedLength`, identical last-write ticks, and a case-insensitively
            // equal hash. A JSON null marker gives false.
            return marker is not null
                   && marker.Version == 1
                   && marker.Length == expectedLength
                   && info.Length == expectedLength
                   && marker.LastWriteUtcTicks == info.LastWriteTimeUtc.Ticks
                   && marker.Sha256.Equals(expectedSha256, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return false;
        }
    }

    private static void DeleteVerifiedMarker(string path)
    {
        try
        {
            var markerPath = path + ra.aaw.Cx();
            if (File.Exists(markerPath))
                File.Delete(markerPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Best-effort.
        }
    }

    private static bool HasCompleteDownloadedPackage(ProductManifest manifest, ProductRuntimeState state)
    {
        if (string.IsNullOrWhiteSpace(state.InstallDirectory))
            return false;

        // Without an install directory, the package counts as incomplete.
        var downloadDirectory = GetDownloadRoot(state);

        var root = Path.GetPathRoot(downloadDirectory);
        // A download root whose path root is missing or does not exist gives false before any file
        // is touched.
        if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
        {
            return false;
        }

        // Every manifest file must exist with all of its resumable bytes present. An empty file
        // list counts as complete.
        return manifest.Files.All(file =>
        {
            var filePath = SafeCombine(downloadDirectory, file.FileName);
            if (!File.Exists(filePath))
                return false;

            return GetResumableDownloadedBytes(filePath, file.SizeBytes, file.Sha256) == file.SizeBytes;
        });
    }

    /// <summary>
    /// Only top-level files are summed, skipping five excluded suffixes. A file with chunk state
    /// counts the sum of its chunk bytes capped at `ExpectedSize`; for example, chunks of 40 and 70
    /// with an expected size of 100 count 100. Any other file counts its length. An error anywhere
    /// returns 0 for the whole directory.
    /// </summary>
    private static long RecoverDownloadedBytesFromDisk(ProductRuntimeState state)
    {
        if (string.IsNullOrWhiteSpace(state.InstallDirectory))
            return 0;

        var downloadDirectory = GetDownloadRoot(state);

        try
        {
            if (!Directory.Exists(downloadDirectory))
                return 0;

            var downloadedBytes = 0L;
            foreach (var filePath in Directory.EnumerateFiles(downloadDirectory))
            {
                var fileName = Path.GetFileName(filePath);
                if (fileName.EndsWith(ra.aaw.aj(), StringComparison.OrdinalIgnoreCase)
                    || fileName.EndsWith(ra.aaw.T(), StringComparison.OrdinalIgnoreCase)
                    || fileName.EndsWith(ra.aaw.Cx(), StringComparison.OrdinalIgnoreCase)
                    || fileName.EndsWith(ra.aaw.CY(), StringComparison.OrdinalIgnoreCase)
                    || fileName.EndsWith(ra.aaw.s(), StringComparison.OrdinalIgnoreCase))
                    continue;

                var chunkState = TryReadChunkState(filePath);
                downloadedBytes += chunkState is null
                    ? GetDownloadFileLength(filePath)
                    : Math.Min(chunkState.Chunks.Sum(chunk => chunk.DownloadedBytes), chunkState.ExpectedSize);
            }

            return downloadedBytes;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return 0;
        }
    }

    /// <summary>
    /// A file that is missing, or that fails with an I/O or access error, counts 0. An invalid file
    /// name throws out of `SafeCombine`, which sits before the `try`.
    /// </summary>
    private static long CalculateExistingDownloadBytes(string downloadDirectory, IReadOnlyList<ProductPackageFile> files)
    {
        var downloadedBytes = 0L;

        foreach (var file in files)
        {
            var filePath = SafeCombine(downloadDirectory, file.FileName);
            try
            {
                if (!File.Exists(filePath))
                    continue;

                var fileBytes = GetResumableDownloadedBytes(filePath, file.SizeBytes, file.Sha256);
                // The sum saturates rather than wrapping. Once adding `fileBytes` would pass
                // `long.MaxValue`, the method returns `long.MaxValue`.
                if (downloadedBytes > long.MaxValue - fileBytes)
                    return long.MaxValue;
                downloadedBytes += fileBytes;
            }
            catch (IOException)
            {
                // Treat as not downloaded.
            }
            catch (UnauthorizedAccessException)
            {
                // Treat as not downloaded.
            }
        }

        return downloadedBytes;
    }

    /// <summary>
    /// The search order is: the single bundled binary in the app-relative folder; then a
    /// console-plus-codec pair in the same folder; then the same pair under each Program Files
    /// folder. The first match wins, and if none is found, the method throws
    /// `FileNotFoundException`.
    /// </summary>
    private static string FindSevenZip()
    {
        var baseDir = Path.Combine(AppContext.BaseDirectory, ra.aaw.Cy(), ra.aaw.CZ());
        var bundled = Path.Combine(baseDir, ra.aaw.Cz());
        if (File.Exists(bundled))
            return bundled;

        // The official 7-Zip CLI splits .exe as console front-end and .dll as codec library.
        // Only return the auto-discovered console binary when both usable parts are present.
        var localConsole = Path.Combine(baseDir, ra.aaw.cA());
        var localCodec = Path.Combine(baseDir, ra.aaw.ca());
        if (File.Exists(localConsole) && File.Exists(localCodec))
            return localConsole;

        foreach (var root in new[]
                 {
                     Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                     Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)
                 })
        {
            // A folder path the OS reports as blank is skipped instead of being combined into a
            // relative path.
            if (!string.IsNullOrWhiteSpace(root))
            {
                var console = Path.Combine(root, ra.aaw.cB(), ra.aaw.cA());
                var codec = Path.Combine(root, ra.aaw.cB(), ra.aaw.ca());
                if (File.Exists(console) && File.Exists(codec))
                    return console;
            }
        }

        throw new FileNotFoundException(ra.aaw.cb());
    }
}
