/*
 * Prepares and guards the hand-over of a product's content key to a running game.
 * PrepareProtectedLaunch runs the pre-start checks and, when all pass, bundles the locked modules,
 * the held library handle, the key and a new pipe into one ProtectedLaunch.
 * HandOverContentKeyAsync then delivers the key through the game's own gate or through Sider, and
 * turns any failure into a ProductLaunchResult. Within a session, rounds share the pipe through
 * ProductLaunchSession's one-slot semaphore; CompleteOwnedPipeRoundAsync rehashes the held library
 * and frees the slot. ContentKeyPipe, PeerReport and ProcessIntegrity supply the framing, message
 * decoding and peer checks these steps use.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32.SafeHandles;
using RenriDex.Core.Contracts;
using RenriDex.Core.Models;

namespace RenriDex.Infrastructure.Runtime;

/// <summary>
/// The protected launch: the checks before the start (modules, the gate's host files, the trusted hash of the gate or
/// Sider library), the content key the server issues, and the pipe it is handed over. Framing on the pipe: the peer
/// opens with <see cref="ContentKeyPipe.HandshakeMarker"/>, a line <c>k&lt;product&gt;.&lt;pid&gt;</c> and the line's
/// HMAC-SHA256 keyed with the purpose; then each message is a 4-byte little-endian length and a JSON object
/// <c>{"purpose","type","version","body"}</c>.
/// </summary>
public sealed partial class LaravelProductOperationService
{
    /// <summary>
    /// Owns everything a prepared launch holds open. Dispose closes the library handle, the module
    /// locks and the pipe, and zeroes the key array in place.
    /// </summary>
    private sealed record ProtectedLaunch(
        bool ContentGate,
        string PolicyText,
        IntegrityTarget Integrity,
        FileStream IntegrityHandle,
        List<FileStream> Locks,
        byte[] Key,
        NamedPipeServerStream Pipe) : IDisposable
    {
        public void Dispose()
        {
            IntegrityHandle.Dispose();
            Locks.ForEach(handle => handle.Dispose());
            Pipe.Dispose();
            CryptographicOperations.ZeroMemory(Key);
        }
    }

    /// <summary>
    /// Returns exactly one of a refusal and a guard. The key id is checked first because it also
    /// names the pipe. The Sider requirement is checked next, and only after that are files opened
    /// and locked.
    /// </summary>
    private (ProductLaunchResult? Refusal, ProtectedLaunch? Guard) PrepareProtectedLaunch(ProductDetails product, string root, string game, string? sider)
    {
        var launch = product.Manifest!.Launch;
        var keyId = launch.ContentKeyId;
        // A missing id and one that IsValidContentKeyId rejects both give ContentKeyUnavailable.
        if (keyId is null || !IsValidContentKeyId(keyId))
        {
            return (new ProductLaunchResult(ProductLaunchStatus.ContentKeyUnavailable, "کلید محتوای این بازی تعریف نشده است؛ با پشتیبانی تماس بگیرید."), null);
        }

        // Without a content gate the key can only go to Sider, so a missing Sider path means no
        // launch.
        if (!launch.ContentGate && sider is null)
        {
            return (new ProductLaunchResult(ProductLaunchStatus.ContentKeyUnavailable, "این بازی بدون Sider اجرا نمی‌شود؛ Sider را فعال کنید و دوباره تلاش کنید."), null);
        }

        var locks = new List<FileStream>();
        // The integrity target follows the delivery route: the gate's library for a gate launch,
        // and Sider's library otherwise.
        var integrity = launch.ContentGate ? GateIntegrity : SiderIntegrity;
        (ProductLaunchResult?, ProtectedLaunch?) Refuse(string message)
        {
            // Releases every module lock taken so far, because no ProtectedLaunch takes them over
            // on refusal. The library handle is not closed here, so callers close it first.
            locks.ForEach(handle => handle.Dispose());
            return (new ProductLaunchResult(ProductLaunchStatus.ContentKeyHandshakeFailed, message.Trim()), null);
        }

        // The policy text travels in the guard and reaches both hand-over routes together with the
        // key.
        var policyText = BuildContentProtectionPolicy(keyId, launch.ContentProtection);
        // CheckNativeDlls gets paths relative to the install root and adds each file it holds open
        // to locks; a non-null result names a file that failed its check.
        if (CheckNativeDlls(root, Path.GetRelativePath(root, game), sider is null ? null : Path.GetRelativePath(root, sider), keyId, launch.ContentProtection, locks) is { } mismatch)
        {
            return Refuse($"فایل «{mismatch}» بازی با نسخهٔ تأییدشده مطابقت ندارد؛ بازی را از طریق لانچر تعمیر کنید.");
        }

        // Only a gate launch checks the game's host files, and that check may add more locks.
        if (launch.ContentGate && CheckGateHostFiles(game, keyId, locks) is not null)
        {
            return Refuse(DescribeHandshakeFailure(integrity.FailReason, null));
        }

        // The check that keeps the content protected: the library that receives the key must be a trusted build.
        var (handle, sha256) = OpenAndHash(Path.Combine(Path.GetDirectoryName(launch.ContentGate ? game : sider!)!, integrity.Artifact));
        // A missing file, an unreadable file or a hash outside the trusted set each refuse the
        // launch. The handle is closed here because Refuse releases only the locks.
        if (handle is null || sha256 is null || !integrity.TrustedHashes.Contains(sha256))
        {
            handle?.Dispose();
            RecordSecurityEvent(integrity.EventType, integrity.Artifact, sha256);
            LogRuntime($"RUNTIME {product.Summary.Slug} refused: {integrity.Artifact} is not a trusted build ({sha256 ?? "missing"}).");
            return Refuse(DescribeHandshakeFailure(integrity.FailReason, null));
        }

        // The key is looked up only after every file check has passed, so a refused launch never
        // loads key bytes into memory.
        var key = FindContentKey(keyId);
        if (key is null)
        {
            // On this path the handle and the locks are released directly, because the result is
            // ContentKeyUnavailable rather than Refuse's handshake failure.
            handle.Dispose();
            locks.ForEach(locked => locked.Dispose());
            return (new ProductLaunchResult(ProductLaunchStatus.ContentKeyUnavailable, "کلید محتوای این بازی از سرور دریافت نشد؛ اتصال اینترنت را بررسی کنید و دوباره تلاش کنید."), null);
        }

        // The game finds the pipe by its content key id (IsValidContentKeyId keeps that a plain name).
        var pipe = new NamedPipeServerStream("RenriDex." + keyId, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        // From here the guard owns the handle, the locks, the key and the pipe, and its Dispose
        // releases them.
        return (null, new ProtectedLaunch(launch.ContentGate, policyText, integrity, handle, locks, key, pipe));
    }

    /// <summary>The product's content key, from the unexpired licence the server issued for this account and device (the session's key vault).</summary>
    private byte[]? FindContentKey(string keyId)
    {
        // The key must decode to exactly 32 bytes. TryFromBase64String fails when the text decodes
        // to more than the buffer holds, and a shorter result fails the length test. An absent id,
        // a 16-byte key and a 48-byte key all give null.
        var key = new byte[ContentKeyPipe.KeyLength];
        // A session with no offline expiry also gives null, because comparing a null
        // DateTimeOffset is false.
        return _authentication.CurrentSession is { } session && session.OfflineExpiresAt > Auth.ServerClock.UtcNow
               && Convert.TryFromBase64String(session.OfflineContentKeys?.Keys.GetValueOrDefault(keyId) ?? "", key, out var length)
               && length == key.Length ? key : null;
    }

    /// <summary>Hands the key to the game's content gate, or to Sider; a failure is described for the user.</summary>
    private async Task<ProductLaunchResult?> HandOverContentKeyAsync(ProductDetails product, ProtectedLaunch guard, Process game, Process? sider)
    {
        var slug = product.Summary.Slug;
        string? reason;
        // On the gate route, success returns null, meaning no refusal. On failure, the reject
        // reason recorded for this slug, if there is one, becomes the reason.
        if (guard.ContentGate)
        {
            try
            {
                var answer = await DeliverContentKeyAsync(guard.Pipe, slug, guard.Key, game.Id, guard.IntegrityHandle, guard.Integrity, guard.PolicyText, game).ConfigureAwait(false);
                LogRuntime($"RUNTIME {slug} content key delivered: {answer}");
                return null;
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                LogRuntime($"RUNTIME {slug} content key not delivered: {exception.Message}");
                // _issueRejects is shared state, so it is read under _stateLock.
                lock (_stateLock)
                {
                    reason = _issueRejects.GetValueOrDefault(slug);
                }

                // An integrity veto is shown with the integrity target's own fail reason instead
                // of the bare "integrity" code.
                reason = reason == EntitlementRejectReason.IntegrityVeto ? guard.Integrity.FailReason : reason;
            }
        }
        else
        {
            // Sider's route receives a copy of the key made by ToArray, so zeroing the guard's
            // array leaves that copy as it was. A null reason means success.
            reason = await VerifyAndNotifySiderAsync(guard.IntegrityHandle, guard.Integrity, slug, game, guard.Pipe, sider!.Id, guard.PolicyText, guard.Key.ToArray()).ConfigureAwait(false);
            if (reason is null)
            {
                return null;
            }
        }

        // A game that has already exited is reported with its exit code and a fixed reason in
        // place of the recorded one. Otherwise a missing reason falls back to the handshake
        // timeout.
        var exited = HasExitedSafely(game);
        return new ProductLaunchResult(ProductLaunchStatus.ContentKeyHandshakeFailed,
            DescribeHandshakeFailure(exited ? ra.aaw.Ch() : reason ?? EntitlementTimeoutReason.HandshakeTimedOut, exited ? game.ExitCode : null).Trim());
    }

    /// <summary>The server's word on the user's access, asked before each key hand-over while online; an unreachable server refuses the hand-over.</summary>
    private EntitlementDecisionResult GetMaterialDecision(string productSlug)
    {
        // Needs a current session, because the user id is read from it. The slug is parsed as a
        // numeric id with the invariant culture, so a non-numeric slug throws FormatException. The
        // call blocks until the catalog answers.
        var product = _catalog.GetDetailsAsync(long.Parse(productSlug, System.Globalization.CultureInfo.InvariantCulture), _disposeCancellation.Token, _authentication.CurrentSession!.User.Id).GetAwaiter().GetResult();
        // Only a throw stops the hand-over: without a valid entitlement this raises
        // UnauthorizedAccessException with S1's coded message.
        return HasValidEntitlement(product)
            ? new EntitlementDecisionResult(FromServer: true)
            : throw new UnauthorizedAccessException(Runtime.IT.Strings.S1(14120));
    }

    /// <summary>
    /// Logs the accepted peer, its reason, and whether the pipe can identify it at this moment.
    /// </summary>
    private void ReportIntegrity(NamedPipeServerStream pipe, int peerProcessId, PipePeer peer)
        => LogRuntime($"RUNTIME content key peer {peerProcessId} accepted: {peer.Reason}; identified={pipe.InAllowedImpersonationLevel()}");

    /// <summary>A game that has exited ends its session's rounds: no further instance takes the pipe.</summary>
    private void AdvanceToNextGameInstance(ProductLaunchSession session)
    {
        // Cancelling SessionCts signals everything that watches its token. A game that is still
        // running leaves the session unchanged.
        if (HasExitedSafely(session.Game))
        {
            session.SessionCts.Cancel();
        }
    }

    /// <summary>Closes a round the game ended: the gate library must be unchanged, the pipe is freed for the next round.</summary>
    private Task CompleteOwnedPipeRoundAsync(ProductLaunchSession session, string productSlug, byte[] keyBytes, int expectedProcessId, FileStream integrityHandle, IntegrityTarget integrity, string policyText, Process? game)
    {
        try
        {
            // The held handle is rehashed before the pipe is freed, so a library that changed
            // during the round is recorded as a security event.
            ProcessIntegrity.AssertIntegrityUnchanged(integrityHandle, integrity);
            // Only a connected pipe is disconnected; disconnecting lets the server accept the next
            // client.
            if (session.Pipe.IsConnected)
            {
                session.Pipe.Disconnect();
            }

            LogRuntime($"RUNTIME {productSlug} content key round closed (launcher {expectedProcessId}, game exit {(game is not null && HasExitedSafely(game) ? game.ExitCode : null)})");
        }
        catch (IntegrityCheckFailureException)
        {
            RecordSecurityEvent(integrity.EventType, integrity.Artifact);
        }
        catch (Exception exception) when (exception is IOException or ObjectDisposedException or InvalidOperationException)
        {
        }
        finally
        {
            // Released on every path, failures included, so the next round or the session's watch
            // can take the pipe. With a maximum count of one, this must only run after the
            // semaphore was taken.
            session.PipeAvailableForNextGame.Release();
        }

        // The work above is synchronous, so the returned task is already complete.
        return Task.CompletedTask;
    }

    /// <summary>True once the game lets go of the pipe while it runs; false when it exits first or the watch is cancelled.</summary>
    private static async Task<bool> WaitForPipeRoundEndWhileProcessRunsAsync(Process game, NamedPipeServerStream pipe, CancellationToken token)
    {
        // Polls once a second. A pipe that disconnects while the game still runs means the game
        // ended its round: a disconnect at 3.4 s is seen at the 4 s check and returns true.
        while (!token.IsCancellationRequested && !HasExitedSafely(game))
        {
            try
            {
                if (!pipe.IsConnected)
                {
                    return true;
                }

                await Task.Delay(TimeSpan.FromSeconds(1), token).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is OperationCanceledException or ObjectDisposedException)
            {
                // Cancellation during the wait and a disposed pipe both count as no round end.
                return false;
            }
        }

        // Reached when the token is cancelled or the game exits between polls.
        return false;
    }

    private static async Task<bool> TryWriteContentKeyRequestAsync(NamedPipeServerStream pipe, bool allowAdvisoryReset, CancellationToken token)
    {
        // Returns false rather than writing to a disconnected pipe.
        if (!pipe.IsConnected)
        {
            return false;
        }

        // A version-3 request. Under PeerReport's snake_case options the body goes out as
        // {"advisory_reset": true} or false.
        await ContentKeyPipe.WriteMessageAsync(pipe, "content-key-request", 3, new { advisoryReset = allowAdvisoryReset }, token).ConfigureAwait(false);
        return true;
    }

    private sealed partial record ProductLaunchSession : IDisposable
    {
        public NamedPipeServerStream Pipe => ContentKeyPipe!;

        /// <summary>Held by whoever works on the pipe (a key round, or the session's own watch).</summary>
        public SemaphoreSlim PipeAvailableForNextGame { get; } = new(1, 1);

        /// <summary>
        /// Cancelled by Dispose, and by AdvanceToNextGameInstance once the game has exited.
        /// </summary>
        public CancellationTokenSource SessionCts { get; } = new();

        public string ProductSlug { get; init; } = "";

        /// <summary>
        /// Dispose zeroes this array in place.
        /// </summary>
        public byte[] KeyBytes { get; init; } = [];

        public FileStream IntegrityHandle { get; init; } = null!;

        public IntegrityTarget Integrity { get; init; } = null!;

        public string PolicyText { get; init; } = "";

        /// <summary>The checked modules, held open so they cannot change while the game runs.</summary>
        public IReadOnlyList<FileStream> Locks { get; init; } = [];

        /// <summary>Ends the session (called by its holder of the pipe, which it hands on): the key is wiped, the files let go.</summary>
        public void Dispose()
        {
            // Cancellation comes before the wipe, so anything waiting on the token is signalled
            // before the key and the handles go away.
            SessionCts.Cancel();
            CryptographicOperations.ZeroMemory(KeyBytes);
            IntegrityHandle?.Dispose();
            foreach (var handle in Locks)
            {
                handle.Dispose();
            }

            ContentKeyPipe?.Dispose();
            // Hands the slot on. With a maximum count of one, releasing without holding the
            // semaphore throws SemaphoreFullException.
            PipeAvailableForNextGame.Release();
        }
    }

    /// <summary>
    /// Allowed decides whether the peer is accepted, Reason is what gets logged, and
    /// DebuggerDetected sets the debugger case apart from the other refusals.
    /// </summary>
    private sealed record PipePeer(bool Allowed, string Reason, bool DebuggerDetected);

    private sealed record EntitlementDecisionResult(bool FromServer)
    {
        /// <summary>
        /// Cached is a decision that did not come from the server (FromServer is false).
        /// </summary>
        public static EntitlementDecisionResult Cached { get; } = new(false);
    }

    private sealed record ProcessIntegrityFlags(bool Tampered);

    private sealed record ProtectedLauncherMessage<T>(T Body);

    private enum IntegrityCheckFailureKind { Runtime, DebuggerAttached, PeerIdentityMismatch, FileMutated }

    private sealed class IntegrityCheckFailureException(string message, IntegrityCheckFailureKind kind) : Exception(message)
    {
        public IntegrityCheckFailureKind Kind { get; } = kind;
    }

    private sealed class EntitlementTimedOutException(string reason) : Exception(reason)
    {
        public string Reason { get; } = reason;
    }

    private static class ContentKeyPipe
    {
        /// <summary>
        /// Content keys are exactly 32 bytes, and FindContentKey accepts no other length.
        /// </summary>
        public const int KeyLength = 32;
        public const string HandshakeMarker = "RDXK";
        /// <summary>
        /// The largest frame accepted from the game: 64 × 1024 = 65536 bytes.
        /// </summary>
        public const int MaxPeerMessageLength = 64 * 1024;
        public const string DeliveryKeyPurpose = "RD.content-key.delivery.v1";
        public const string ClientIntegrityFlagsMessageType = "client-integrity-flags";
        /// <summary>
        /// Caps the opening line at 256 bytes, so a peer that never sends a newline cannot make the
        /// read grow without bound.
        /// </summary>
        private const int MaxHandshakeLineLength = 256;
        /// <summary>
        /// How long TryReadV1Frame waits for a frame.
        /// </summary>
        private static readonly TimeSpan ReportWait = TimeSpan.FromSeconds(2);

        public static TimeSpan HandshakeTimeout => LaravelProductOperationService.HandshakeTimeout;

        /// <summary>The peer's opening: the marker, then a line <c>k&lt;product&gt;.&lt;pid&gt;</c> and its HMAC-SHA256 keyed with the purpose.</summary>
        public static async Task<(string? Line, bool MacValid)> ReadLineAndHmacAsync(NamedPipeServerStream pipe, byte[] marker, string purpose, CancellationToken token)
        {
            // The marker comes first; any other opening returns (null, false) without reading
            // further.
            var head = new byte[marker.Length];
            await pipe.ReadExactlyAsync(head, token).ConfigureAwait(false);
            if (!head.AsSpan().SequenceEqual(marker))
            {
                return (null, false);
            }

            var line = new List<byte>();
            // Reads one byte at a time. Add runs only after a byte that did not end the loop, so
            // the newline is not kept. Once 256 bytes are kept, the next byte is read and dropped,
            // and the line ends there.
            for (var next = new byte[1]; ; line.Add(next[0]))
            {
                await pipe.ReadExactlyAsync(next, token).ConfigureAwait(false);
                if (next[0] == '\n' || line.Count == MaxHandshakeLineLength)
                {
                    break;
                }
            }

            // The 32-byte MAC follows the line directly.
            var mac = new byte[HMACSHA256.HashSizeInBytes];
            await pipe.ReadExactlyAsync(mac, token).ConfigureAwait(false);
            byte[] read = [.. line];
            var text = Encoding.ASCII.GetString(read);
            var separator = text.LastIndexOf('.');
            // Well-formed means a leading 'k', a last '.' at index 2 or later, and 1 to 9 ASCII
            // digits after it. "k42.1234" passes (dot at 3, four digits); "k.12" fails (dot at 1);
            // "k42.1234567890" fails (ten digits).
            var wellFormed = text.StartsWith('k') && separator > 1 && text.Length - separator - 1 is > 0 and < 10 && text[(separator + 1)..].All(char.IsAsciiDigit);
            // The MAC covers the line's bytes without the newline, keyed with the purpose's UTF-8
            // bytes, and is compared in fixed time. The line text is returned even when this check
            // fails.
            var expected = HMACSHA256.HashData(Encoding.UTF8.GetBytes(purpose), read);
            return (text, wellFormed && CryptographicOperations.FixedTimeEquals(expected, mac));
        }

        public static int GetNamedPipeClientProcessId(nint handle)
        {
            // The SafePipeHandle does not own the handle, so disposing it leaves the pipe open. A
            // result of -1 means the platform is not Windows or the lookup failed.
            using var pipe = new SafePipeHandle(handle, ownsHandle: false);
            return OperatingSystem.IsWindows() && LaravelProductOperationService.GetNamedPipeClientProcessId(pipe, out var processId) ? (int)processId : -1;
        }

        /// <summary>After the server's word and the integrity checks, the key and the policy; the game answers its result, or a veto.</summary>
        public static async Task<string> DealContentKeyAsync(NamedPipeServerStream pipe, string productSlug, byte[] keyBytes, CancellationToken token, Action checkIntegrity, string policyText, Func<Task<EntitlementDecisionResult>> policyGate)
        {
            // Only an exception from the gate stops the hand-over; the returned decision is not
            // read here.
            await policyGate().ConfigureAwait(false);
            // Integrity is checked before the key is written and again after the reply, so a
            // change during the exchange still fails the round.
            checkIntegrity();
            await WriteMessageAsync(pipe, "content-key", 1, new { product = productSlug, key = Convert.ToBase64String(keyBytes), policy = policyText }, token).ConfigureAwait(false);
            // If the pipe closes before the reply's length arrives, that becomes
            // EndOfStreamException.
            var answer = Encoding.UTF8.GetString(await ReadFrameAsync(pipe, MaxPeerMessageLength, token).ConfigureAwait(false) ?? throw new EndOfStreamException());
            // A reply with the prefix that ra.aaw.CcH() returns is thrown as
            // InvalidOperationException carrying the whole reply.
            if (answer.StartsWith(ra.aaw.CcH(), StringComparison.Ordinal))
            {
                throw new InvalidOperationException(answer);
            }

            checkIntegrity();
            return answer;
        }

        /// <summary>A message the peer has sent, waiting a moment for it; null when the pipe is closed or nothing came.</summary>
        public static byte[]? TryReadV1Frame(NamedPipeServerStream pipe, int maxLength)
        {
            if (!pipe.IsConnected)
            {
                return null;
            }

            // Blocks the calling thread for up to 2 s. A timeout gives null, while a length out of
            // bounds still throws ProtocolViolationException.
            using var wait = new CancellationTokenSource(ReportWait);
            try
            {
                return ReadFrameAsync(pipe, maxLength, wait.Token).GetAwaiter().GetResult();
            }
            catch (OperationCanceledException)
            {
                return null;
            }
        }

        public static async Task WriteMessageAsync(NamedPipeServerStream pipe, string type, int version, object body, CancellationToken token)
        {
            // The frame is 4 length bytes followed by this JSON, and the length counts only the
            // JSON bytes.
            var payload = JsonSerializer.SerializeToUtf8Bytes(new { purpose = DeliveryKeyPurpose, type, version, body }, PeerReport.Json);
            // BitConverter writes the int in the host's byte order; on a little-endian host these
            // are the framing's little-endian length bytes.
            await pipe.WriteAsync(BitConverter.GetBytes(payload.Length), token).ConfigureAwait(false);
            await pipe.WriteAsync(payload, token).ConfigureAwait(false);
            // Flushed so the game receives the whole frame before the launcher goes on to read.
            await pipe.FlushAsync(token).ConfigureAwait(false);
        }

        private static async Task<byte[]?> ReadFrameAsync(NamedPipeServerStream pipe, int maxLength, CancellationToken token)
        {
            var length = new byte[4];
            // Fewer than 4 bytes before the end of the stream means the peer closed, which gives
            // null rather than an exception.
            if (await pipe.ReadAtLeastAsync(length, 4, throwOnEndOfStream: false, token).ConfigureAwait(false) < 4)
            {
                return null;
            }

            var size = BitConverter.ToInt32(length);
            // A negative or oversized length throws before any buffer is allocated. Bytes 00 00 01
            // 00 read as 65536 and fit the 64 KiB cap; 01 00 01 00 read as 65537 and do not. A
            // zero length gives an empty payload.
            if (size < 0 || size > maxLength)
            {
                throw new ProtocolViolationException($"A peer message of {size} bytes is out of bounds.");
            }

            var payload = new byte[size];
            await pipe.ReadExactlyAsync(payload, token).ConfigureAwait(false);
            return payload;
        }
    }

    private static partial class ProcessIntegrity
    {
        public static PipePeer InspectNamedPipePeer(NamedPipeServerStream pipe, int processId)
        {
            try
            {
                using var peer = Process.GetProcessById(processId);
                // A debugger attached to the game's process refuses the peer outright, before the
                // identity check.
                if (OperatingSystem.IsWindows() && CheckRemoteDebuggerPresent(peer.SafeHandle, out var debugger) && debugger)
                {
                    return new PipePeer(false, "a debugger is attached to the game", true);
                }

                // When identification is allowed, the peer is accepted while its process still
                // runs, and the process name becomes the logged reason.
                return pipe.InAllowedImpersonationLevel()
                    ? new PipePeer(!peer.HasExited, peer.ProcessName, false)
                    : new PipePeer(false, "the game did not let the launcher identify it", false);
            }
            catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception)
            {
                // GetProcessById throws ArgumentException for an id with no running process, and
                // every caught failure reads as a game that is not running.
                return new PipePeer(false, "the game is not running", false);
            }
        }

        public static void AssertSessionEvidence(Process? game, NamedPipeServerStream pipe)
        {
            // A null game skips the exit check, but a disconnected pipe alone still fails.
            if ((game is not null && HasExitedSafely(game)) || !pipe.IsConnected)
            {
                throw new IntegrityCheckFailureException("The game left before its content key was handed over.", IntegrityCheckFailureKind.Runtime);
            }
        }

        public static void AssertIntegrityUnchanged(FileStream handle, IntegrityTarget integrity)
        {
            // Rewinds the held handle so the whole file is hashed again from the start; the hash
            // is compared as lower-case hex.
            handle.Position = 0;
            if (!integrity.TrustedHashes.Contains(Convert.ToHexStringLower(SHA256.HashData(handle))))
            {
                throw new IntegrityCheckFailureException(integrity.FailReason, IntegrityCheckFailureKind.FileMutated);
            }
        }

        /// <summary>
        /// A frame that is not a version-3 client-integrity-flags message throws
        /// ProtocolViolationException before the flags are read.
        /// </summary>
        public static void ReportRuntimeIntegrityFlags(byte[] report, int processId, string productSlug)
            => ReportRuntimeIntegrityFlags(PeerReport.DecodeV1<ProcessIntegrityFlags>(report, ContentKeyPipe.DeliveryKeyPurpose, ContentKeyPipe.ClientIntegrityFlagsMessageType, 3), processId);

        /// <summary>A game whose runtime reports tampering gets no more keys: the heartbeat, or the hand-over, ends with it.</summary>
        public static void ReportRuntimeIntegrityFlags(ProtectedLauncherMessage<ProcessIntegrityFlags> flags, int processId)
        {
            // Only Tampered = true throws; under the snake_case options the JSON field is
            // "tampered".
            if (flags.Body.Tampered)
            {
                throw new IntegrityCheckFailureException($"The game's runtime reports tampering (launcher {processId}).", IntegrityCheckFailureKind.Runtime);
            }
        }

        /// <summary>
        /// Windows only; the caller checks OperatingSystem.IsWindows() first.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CheckRemoteDebuggerPresent(SafeHandle process, out bool debuggerPresent);
    }

    private static class PeerReport
    {
        /// <summary>
        /// Shared by decoding and by WriteMessageAsync, so both directions use snake_case_lower
        /// names.
        /// </summary>
        public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

        public static ProtectedLauncherMessage<T> DecodeV1<T>(byte[] message, string purpose, string messageType, int version)
        {
            using var document = JsonDocument.Parse(message);
            var root = document.RootElement;
            // Purpose, type and version must each match exactly, and a body must be present. A
            // version that is not a JSON number makes GetInt32 throw InvalidOperationException.
            if (!root.TryGetProperty("purpose", out var messagePurpose) || messagePurpose.GetString() != purpose
                || !root.TryGetProperty("type", out var type) || type.GetString() != messageType
                || !root.TryGetProperty("version", out var messageVersion) || messageVersion.GetInt32() != version
                || !root.TryGetProperty("body", out var body))
            {
                throw new ProtocolViolationException("The peer sent a message of another kind.");
            }

            // A JSON null body deserializes to null and is turned into JsonException.
            return new ProtectedLauncherMessage<T>(body.Deserialize<T>(Json) ?? throw new JsonException("The peer sent an empty message."));
        }
    }

    private static class EntitlementTimeoutReason
    {
        public static string HandshakeTimedOut => ra.aaw.CI();
    }

    private static class EntitlementRejectReason
    {
        public const string DebuggerAttached = "debugger";
        public const string RuntimeVeto = "runtime";
        public const string IntegrityVeto = "integrity";

        /// <summary>
        /// Runtime, and any kind without its own case, maps to "runtime".
        /// </summary>
        public static string FromIntegrityCheckFailureKind(IntegrityCheckFailureKind kind) => kind switch
        {
            IntegrityCheckFailureKind.DebuggerAttached => DebuggerAttached,
            IntegrityCheckFailureKind.PeerIdentityMismatch => ra.aaw.Cj(),
            IntegrityCheckFailureKind.FileMutated => IntegrityVeto,
            _ => RuntimeVeto,
        };
    }

    private static class EntitlementRejectKind
    {
        public const string GameDisconnected = "game_disconnected";

        /// <summary>
        /// For example, "timeout" becomes "pre_delivery_timeout".
        /// </summary>
        public static string ForUnknownPreDeliveryReason(string reason) => "pre_delivery_" + reason;
    }

    private static class EntitlementIncidentRecovery
    {
        public static string MessageFor(string incident) => DescribeHandshakeFailure(EntitlementTimeoutReason.HandshakeTimedOut, null).Trim();
    }

    /// <summary>Files Sider encrypted with a content key start with "SDRX" and the key's id (12 ASCII bytes, zero-padded).</summary>
    private static class SiderEncryption
    {
        /// <summary>
        /// At least 16 bytes are required: 4 for "SDRX" and 12 for the id.
        /// </summary>
        public static bool IsEncryptedFile(byte[] header) => header.Length >= 16 && header.AsSpan(0, 4).SequenceEqual("SDRX"u8);

        /// <summary>
        /// Bytes 4 to 15 are read as ASCII with trailing zero bytes trimmed: "SDRX" + "ab12" +
        /// eight zero bytes gives "ab12".
        /// </summary>
        public static string ReadKeyId(byte[] header) => Encoding.ASCII.GetString(header, 4, 12).TrimEnd('\0');
    }
}

/// <summary>What the launch reads from the authentication session, the key pipe and the content-protection policy.</summary>
internal static class LaunchExtensions
{
    /// <summary>
    /// No session gives false, the same as an offline session.
    /// </summary>
    extension(IAuthenticationService authentication)
    {
        /// <summary>Online, a key is handed over only after the server confirms the product; offline, the cached decision stands.</summary>
        public bool RequiresOnlineVerification => authentication.CurrentSession is { IsOffline: false };
    }

    extension(NamedPipeServerStream pipe)
    {
        /// <summary>Whether the connected game lets the launcher identify it (a client that forbids impersonation cannot be named).</summary>
        public bool InAllowedImpersonationLevel()
        {
            try
            {
                // GetImpersonationUserName fails unless the client allowed impersonation. An empty
                // name and each of the listed exceptions count as not identified.
                return pipe.IsConnected && pipe.GetImpersonationUserName().Length > 0;
            }
            catch (Exception exception) when (exception is IOException or InvalidOperationException or UnauthorizedAccessException or PlatformNotSupportedException)
            {
                return false;
            }
        }
    }

    extension(ContentProtectionPolicy policy)
    {
        /// <summary>A path the policy protects: listed exactly, or inside a folder it marks, and not excluded.</summary>
        public bool IsProtectedPath(string relativePath)
        {
            // Backslashes become slashes and a leading slash is dropped, so
            // "\Data\Movies\intro.bik" becomes "Data/Movies/intro.bik".
            var path = relativePath.Replace('\\', '/').TrimStart('/');
            static string Normalize(string value) => value.Replace('\\', '/').Trim('/');
            // Exclusion wins and matches whole segments, because both sides get a trailing slash.
            // Excluded "Data/Mov" does not cover "Data/Movies/intro.bik", but "Data/Movies" does.
            if (policy.ExcludedPaths.Any(excluded => (path + "/").StartsWith(Normalize(excluded) + "/", StringComparison.OrdinalIgnoreCase)))
            {
                return false;
            }

            // Otherwise the path counts when it equals a listed path, or when any folder segment
            // equals a marker, case-insensitively. The file name is left out by [..^1], so marker
            // "movies" protects "Data/Movies/intro.bik" but not a file named "movies".
            return policy.ExactPaths.Any(exact => string.Equals(Normalize(exact), path, StringComparison.OrdinalIgnoreCase))
                   || path.Split('/')[..^1].Any(folder => policy.FolderMarkers.Any(marker => string.Equals(Normalize(marker), folder, StringComparison.OrdinalIgnoreCase)));
        }
    }
}
