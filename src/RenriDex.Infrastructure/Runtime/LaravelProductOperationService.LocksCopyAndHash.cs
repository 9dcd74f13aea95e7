/*
 * Runs the file-level steps of product operations. One semaphore per access id lets only one
 * operation work on a product at a time, and a shared `_stateLock` check refuses to start while
 * that product is launching or has a launch session. A separate shared scheduler semaphore limits
 * download connections. The helpers copy directory trees, compute uppercase hex SHA-256 digests
 * (optionally reporting progress), and move single files into place while recording undo entries
 * on an update transaction.
 */
using System.Buffers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Collections.Concurrent;
using Microsoft.Win32;
using RenriDex.Core.Contracts;
using RenriDex.Core.Models;

namespace RenriDex.Infrastructure.Runtime;

public sealed partial class LaravelProductOperationService : IProductOperationService, IProductUpdateService, IDownloadService, IDisposable
{
    private async Task<ProductActivityLease> AcquireProductActivityAsync(
        ProductDetails product,
        CancellationToken cancellationToken,
        string operation)
    {
        var manifest = RequireManifest(product);
        long access = manifest.AccessId;
        SemaphoreSlim gate = GetProductActivityLock(access);
        // Cancellation throws here before the gate is taken, so only the code after this line
        // needs to release it.
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            lock (_stateLock)
            {
                // The launch check happens after the gate is held, so a launch that starts while
                // this call is waiting is still seen.
                if (_launchingProducts.Contains(access) ||
                    _launchSessions.ContainsKey(access))
                {
                    throw new InvalidOperationException(
                        ra.aaw.Bi() + operation + ra.aaw.iM());
                }
            }

            // The gate is still held when it is handed to the lease.
            return new ProductActivityLease(gate);
        }
        catch
        {
            // Any failure after the wait succeeds, including the launch conflict, releases the
            // gate before rethrowing. Without this, the product would stay blocked for every later
            // operation.
            gate.Release();
            throw;
        }
    }
    private async ValueTask<DownloadSchedulerLease> AcquireDownloadSchedulerAsync(
        CancellationToken cancellationToken)
    {
        // The scheduler slot is taken before the lease is built, so each lease holds exactly one
        // slot.
        await _downloadConnectionScheduler.WaitAsync(cancellationToken).ConfigureAwait(false);
        return new DownloadSchedulerLease(_downloadConnectionScheduler);
    }

    /// <summary>
    /// Merges the source tree into destination, creating directories first and then copying files.
    /// A file standing where a directory is needed, or a directory where a file is needed, is
    /// deleted first. Same-named files are overwritten, and destination entries missing from source
    /// are left untouched.
    /// </summary>
    private static async Task CopyDirectoryAsync(
        string source,
        string destination,
        CancellationToken token)
    {
        if (File.Exists(destination))
        {
            await DeletePathRobustAsync(destination, token);
        }

        Directory.CreateDirectory(destination);

        foreach (string directory in Directory.EnumerateDirectories(
                     source,
                     ra.aaw.aC(),
                     SearchOption.AllDirectories))
        {
            string relative = Path.GetRelativePath(source, directory);
            string target = Path.Combine(destination, relative);

            if (File.Exists(target))
            {
                await DeletePathRobustAsync(target, token);
            }

            Directory.CreateDirectory(target);
        }

        foreach (string filePath in Directory.EnumerateFiles(
                     source,
                     ra.aaw.aC(),
                     SearchOption.AllDirectories))
        {
            // Cancellation is checked once per file. A single file's copy sees the token through
            // `CopyToAsync`.
            token.ThrowIfCancellationRequested();

            string relative = Path.GetRelativePath(source, filePath);
            string target = Path.Combine(destination, relative);

            if (Directory.Exists(target))
            {
                await DeletePathRobustAsync(target, token);
            }

            Directory.CreateDirectory(Path.GetDirectoryName(target)!);

            // Resets attributes such as read-only so `FileMode.Create` can truncate the file. A
            // failure here is ignored, and opening the output stream below raises any real error.
            if (File.Exists(target))
            {
                try
                {
                    File.SetAttributes(target, FileAttributes.Normal);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                }
            }

            await using FileStream input = new(
                filePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                4 * 1024 * 1024,
                true);
            await using FileStream output = new(
                target,
                FileMode.Create,
                FileAccess.Write,
                FileShare.None,
                4 * 1024 * 1024,
                true);

            await input.CopyToAsync(output, token);
        }
    }

    /// <summary>
    /// With no callback, the whole stream is hashed in one call. With a callback, the file is read
    /// in chunks and the callback gets the running total. For example, reads of 4, 4 and 2 units
    /// report 4, 8 and then 10.
    /// </summary>
    private static async Task<string> HashFileAsync(
        string path,
        CancellationToken token,
        Action<long>? bytesHashed = null)
    {
        await using FileStream stream = new(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            DownloadBufferSize,
            true);

        if (bytesHashed is null)
        {
            using SHA256 sha = SHA256.Create();
            byte[] hashBytes = await sha.ComputeHashAsync(stream, token);
            // Returns 64 uppercase hex characters.
            return Convert.ToHexString(hashBytes);
        }

        using var incremental = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        byte[] rented = ArrayPool<byte>.Shared.Rent(DownloadBufferSize);
        try
        {
            long processed = 0;
            int read;
            // The pool may return an array longer than requested, and its full length is used for
            // each read.
            while ((read = await stream.ReadAsync(rented.AsMemory(0, rented.Length), token).ConfigureAwait(false)) > 0)
            {
                incremental.AppendData(rented, 0, read);
                processed += read;
                bytesHashed(processed);
            }

            return Convert.ToHexString(incremental.GetHashAndReset());
        }
        finally
        {
            // Returned in `finally` so the pooled buffer goes back even on cancellation or a read
            // error.
            ArrayPool<byte>.Shared.Return(rented);
        }
    }

    private static async Task<string> HashOpenFileAsync(
        FileStream stream,
        CancellationToken token)
    {
        // Rewinds so the digest covers the whole file, whatever was read or written before. The
        // stream must be readable and seekable.
        stream.Position = 0;
        using SHA256 sha = SHA256.Create();
        byte[] hashBytes = await sha.ComputeHashAsync(stream, token);
        return Convert.ToHexString(hashBytes);
    }

    /// <summary>
    /// Moves one source file onto target and records how to undo it. An existing target is moved to
    /// backup and listed in `Backups`; a new target is listed in `CreatedFiles`. Shell junk files
    /// are not moved but are still counted, so progress reaches the total.
    /// </summary>
    private static async Task StageFileReplayTransactionAsync(
        UpdateTransaction transaction,
        string target,
        string backup,
        string source,
        CancellationToken token,
        FileMoveCounter? counter,
        Action<double>? onProgress)
    {
        token.ThrowIfCancellationRequested();

        if (IsShellJunkFile(source))
        {
            if (counter is not null)
            {
                counter.Moved++;
                ReportMergeProgress(counter, onProgress);
            }

            return;
        }

        Directory.CreateDirectory(Path.GetDirectoryName(target)!);

        if (File.Exists(target))
        {
            MakeWritable(target);

            Directory.CreateDirectory(Path.GetDirectoryName(backup)!);

            // `File.Move` without overwrite throws if backup exists, so a stale backup is removed
            // first.
            if (File.Exists(backup))
            {
                MakeWritable(backup);
                File.Delete(backup);
            }

            await Task.Run(() => File.Move(target, backup), token).ConfigureAwait(false);
            // The backup is recorded only after the move succeeds, so the undo list never names a
            // backup that does not exist.
            transaction.Backups.Add(new BackupEntry(target, backup));
        }
        else
        {
            transaction.CreatedFiles.Add(target);
        }

        MakeWritable(source);

        await Task.Run(() => File.Move(source, target), token).ConfigureAwait(false);

        if (counter is not null)
        {
            counter.Moved++;
            ReportMergeProgress(counter, onProgress);
        }
    }

    /// <summary>
    /// Copies the option directory straight into the Documents folder root and merges it with what
    /// is there. Returns `false` after logging on I/O or permission errors. Cancellation and other
    /// exceptions propagate to the caller.
    /// </summary>
    private async Task<bool> TryCopyOptionDirectoryAsync(
        string? optionFile,
        string productTitle,
        CancellationToken token)
    {
        string documentOption = Environment.GetFolderPath(
            Environment.SpecialFolder.MyDocuments);

        try
        {
            await CopyDirectoryAsync(optionFile!, documentOption, token);

            LogRuntime(
                ra.aaw.im() + productTitle +
                ra.aaw.iN() + documentOption + ra.aaw.av());

            return true;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            LogRuntime(
                ra.aaw.@in() + productTitle +
                ra.aaw.iN() + documentOption + ra.aaw.ax() +
                ra.aaw.cs() + ex.Message + ra.aaw.av());

            return false;
        }
    }
}
