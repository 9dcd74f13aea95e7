/*
 * Verifies, extracts and records a product install, and removes an installed product. InstallAsync
 * checks each downloaded archive's hash and the free space, then runs 7-Zip through
 * RunSevenZipAsync on every first volume. It copies the option folder out and, when
 * CanExtractInitialPackageDirectly refuses, merges a working copy into the install folder. Last it
 * writes the install marker and saves the Installed state under _stateLock. A failure rolls back
 * what was extracted and puts back the in-memory state snapshot taken before the work began.
 * DeletePathRobustAsync is the retrying delete that rollback, uninstall and option-folder cleanup
 * share.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using RenriDex.Core.Configuration;
using RenriDex.Core.Models;

namespace RenriDex.Infrastructure.Runtime;

/// <summary>
/// Installing a downloaded product and uninstalling it: the archives are checked against their SHA-256 and
/// extracted with 7-Zip (<see cref="FindSevenZip"/>) with the manifest's archive password, straight into an empty
/// install folder or through a temporary folder merged over an existing one; the option folder goes to the
/// user's documents and the install marker closes the install.
/// </summary>
public sealed partial class LaravelProductOperationService
{
    /// <summary>
    /// Progress moves through three bands that restart, so the bar can move backwards: verification
    /// spans 0 to 100 over the archives, extraction 5 to 80 over the first volumes and the merge 80
    /// to 95, then Completed reports 100.
    /// </summary>
    public async Task InstallAsync(ProductDetails product, bool deleteArchivesAfterInstall, IProgress<ProductOperationProgress> progress, CancellationToken cancellationToken = default)
    {
        // The manifest is required and validated before the try block, so a bad manifest throws
        // with no state change and no rollback.
        var manifest = RequireManifest(product);
        ValidateManifest(manifest);
        var installDirectory = GetInstallDirectory(product);
        var downloadRoot = GetDownloadRoot(product);
        // Archives follow the manifest's Order, each paired with its path under the download root;
        // this one array drives verification, first-volume selection and the optional deletion at
        // the end.
        var archives = manifest.Files.OrderBy(file => file.Order).Select(file => (File: file, Path: SafeCombine(downloadRoot, file.FileName))).ToArray();
        // Snapshot taken before any change; the catch puts exactly this object back.
        var before = GetOrCreateState(product);
        var direct = CanExtractInitialPackageDirectly(installDirectory);
        // Without direct extraction, 7-Zip writes into a "package" folder inside a working folder
        // under the install folder; that working folder is deleted before extraction and again
        // after the merge.
        var target = direct ? installDirectory : Path.Combine(installDirectory, ra.aaw.@as(), "package");
        // Top-level entries present before extraction; in a direct install the rollback deletes
        // only entries missing here, e.g. [a, b] before and [a, b, c] after removes only c.
        var existing = Directory.Exists(installDirectory) ? Directory.GetFileSystemEntries(installDirectory) : [];
        // Marks the product Installing, keeping the earlier downloaded byte count and the
        // manifest's total size; the catch undoes this.
        UpdateStateInMemory(manifest.AccessId, ProductLocalState.Installing, before.DownloadedBytes, manifest.TotalSizeBytes, "در حال نصب");
        try
        {
            for (var index = 0; index < archives.Length; index++)
            {
                var (file, path) = archives[index];
                progress.Report(new ProductOperationProgress(ProductOperationStage.Verifying, index * 100d / archives.Length, currentFile: file.FileName));
                // A valid verified marker for this path, hash and size skips rehashing; otherwise
                // the file is hashed now, and only when both fail is the archive reset with
                // ResetDownloadFile and the throw sent to the rollback.
                if (!HasValidVerifiedMarker(path, file.Sha256, file.SizeBytes) && !await VerifyFileAsync(path, file.Sha256, cancellationToken))
                {
                    ResetDownloadFile(path);
                    throw new InvalidDataException($"فایل {file.FileName} آسیب دیده است و با SHA-256 آن نمی‌خواند؛ بسته را دوباره دانلود کنید.");
                }
            }

            // Space is checked after every archive has verified and before anything is extracted,
            // so a shortfall leaves the install folder untouched.
            EnsureOperationFreeSpace(installDirectory, ProductSpaceCalculator.ForProduct(manifest, manifest.TotalSizeBytes), AppStrings.StorageProductFiles, "فایل تنظیمات بازی", downloadRoot);
            var sevenZip = FindSevenZip();
            // An empty manifest password counts as none: the test pass below is skipped and
            // RunSevenZipAsync types an empty line.
            var password = string.IsNullOrEmpty(manifest.ArchivePassword) ? null : manifest.ArchivePassword;
            // Clears a working folder left by an earlier run before the target is created, so
            // stale files cannot be merged in.
            DeleteDirectoryIfExists(Path.Combine(installDirectory, ra.aaw.@as()));
            Directory.CreateDirectory(target);

            // Only whole archives and first volumes go to 7-Zip: game.7z.001, game.7z.002 and
            // extra.7z give game.7z.001 and extra.7z, because the extension 002 parses as 2.
            var firstVolumes = archives.Where(archive => IsFirstVolume(archive.Path)).ToArray();
            for (var index = 0; index < firstVolumes.Length; index++)
            {
                var (file, path) = firstVolumes[index];
                // Extraction fills 5 to 80 percent by first volume; with 3 volumes the second
                // starts at 5 + 1 * 75 / 3 = 30.
                progress.Report(new ProductOperationProgress(ProductOperationStage.Installing, 5 + index * 75d / firstVolumes.Length, currentFile: file.FileName));

                // A wrong password is found on the smallest entry before anything is written.
                if (password is not null && await FindPackageRegionAsync(sevenZip, path, cancellationToken) is { } region)
                {
                    await ExtractAsync(["t", "-bd", "--", path, region]);
                }

                // -aoa overwrites without asking, -bb1 prints each extracted file so the stall
                // timer keeps restarting, -bd drops the percentage indicator, and -- stops a path
                // that begins with a dash being read as a switch.
                await ExtractAsync(["x", "-y", "-bd", "-bb1", "-aoa", "-o" + target, "--", path]);

                // Shares file and password with the loop; a non-zero exit code becomes
                // InvalidDataException with only 7-Zip's ERROR lines, and TrimEnd drops the
                // trailing space when there are none.
                async Task ExtractAsync(string[] arguments)
                {
                    var (exitCode, output) = await RunSevenZipAsync(sevenZip, arguments, password, ExtractStallLimit, cancellationToken);
                    if (exitCode != 0)
                    {
                        throw new InvalidDataException($"7-Zip فایل {file.FileName} را باز نکرد (کد {exitCode}): {SevenZipErrors(output)}".TrimEnd());
                    }
                }
            }

            // Empty when the manifest has no option file or names no folder, which skips the
            // option step.
            var optionFolder = manifest.Installation.HasOptionFile ? manifest.Installation.OptionFileFolderName ?? "" : "";
            if (optionFolder != "" && Directory.Exists(Path.Combine(target, optionFolder)))
            {
                // The folder is copied under the product title while it sits in the extracted
                // tree; a direct install then deletes it from the install folder, while a merge
                // passes its name to MergeDirectoryAsync instead.
                await TryCopyOptionDirectoryAsync(Path.Combine(target, optionFolder), product.Summary.Title, cancellationToken);
                if (direct)
                {
                    await DeletePathRobustAsync(Path.Combine(target, optionFolder), cancellationToken);
                }
            }

            if (!direct)
            {
                // Files are counted once before the merge so progress has a fixed total.
                var counter = new FileMoveCounter { Total = CountFilesRecursive(target) };
                await MergeDirectoryAsync(target, installDirectory, optionFolder, cancellationToken, counter,
                    percent => progress.Report(new ProductOperationProgress(ProductOperationStage.Installing, 80 + percent * 0.15, currentFile: product.Summary.Title)));
                DeleteDirectoryIfExists(Path.Combine(installDirectory, ra.aaw.@as()));
            }

            // Written only after extraction and merge succeed, with the manifest id, "install" and
            // the UTC time; if this write throws, the catch still rolls back.
            File.WriteAllText(Path.Combine(installDirectory, InstallMarkerFileName), JsonSerializer.Serialize(new InstallMarker(manifest.ManifestId, "install", DateTimeOffset.UtcNow), _json));
            if (deleteArchivesAfterInstall)
            {
                // Archives are reset only once the marker exists; a failure before this keeps
                // them, apart from any reset as damaged.
                Array.ForEach(archives, archive => ResetDownloadFile(archive.Path));
            }

            lock (_stateLock)
            {
                _finishedQueueOperations.Remove(manifest.AccessId);
                // State is read again under the lock rather than taken from before, so only the
                // fields named here change; the finished-queue entry for the product is dropped in
                // the same lock.
                SaveStateUnsafe(GetOrCreateState(product) with { State = ProductLocalState.Installed, CurrentFile = "نصب کامل شد", BytesPerSecond = 0, Error = null, UpdatedAt = DateTimeOffset.UtcNow });
            }

            LogRuntime($"Install {manifest.AccessId}: {manifest.ManifestId} in {installDirectory} ({(direct ? "direct" : "merged")}, archives {(deleteArchivesAfterInstall ? "deleted" : "kept")}).");
            progress.Report(new ProductOperationProgress(ProductOperationStage.Completed, 100, currentFile: product.Summary.Title));
        }
        catch (Exception exception)
        {
            // What this install extracted goes; the product stays as it was before it.
            LogRuntime($"Install {manifest.AccessId} failed: {exception.Message}");
            // A direct install removes only top-level entries added since the snapshot; otherwise
            // the working folder alone is deleted.
            var created = direct && Directory.Exists(installDirectory) ? Directory.GetFileSystemEntries(installDirectory).Except(existing) : [Path.Combine(installDirectory, ra.aaw.@as())];
            foreach (var entry in created)
            {
                // CancellationToken.None lets cleanup finish even when cancellation caused the
                // failure.
                await DeletePathRobustAsync(entry, CancellationToken.None);
            }

            lock (_stateLock)
            {
                // Only the in-memory entry is restored; no save follows here.
                _states[manifest.AccessId] = before;
            }

            // Rethrows the original exception with its stack once cleanup is done.
            throw;
        }
    }

    /// <summary>
    /// Uninstall: removes the product's install folder, only a folder named as its manifest names it inside a RenriDex
    /// folder, with the archives kept in it, and forgets the product's local state and updates; false when the folder stays.
    /// </summary>
    private async Task<bool> RemoveProtectedInstallRootAsync(ProductDetails product, string installDirectory, CancellationToken token)
    {
        var manifest = RequireManifest(product);
        // Full path with the trailing separator trimmed, so the name lookups give the last
        // segments: C:\Games\X\Y\ gives Y and its parent X, and the folder goes only when Y
        // matches InstallFolderName and X matches RenriDexFolder, ignoring case.
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(installDirectory));
        if (!string.Equals(Path.GetFileName(root), manifest.InstallFolderName, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(Path.GetFileName(Path.GetDirectoryName(root)), RenriDexFolder, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        try
        {
            // Cancellation is not caught and propagates; locked or denied files end as false with
            // the local state untouched.
            await DeletePathRobustAsync(root, token);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            LogRuntime($"Uninstall {manifest.AccessId}: {root} stays: {exception.Message}");
            return false;
        }

        // Updates, state, finished-queue entry and storage cache are forgotten only after the
        // folder is gone, and both stores are saved under one lock.
        ResetUpdatesAfterBaseInstall(product);
        lock (_stateLock)
        {
            _states.Remove(manifest.AccessId);
            _finishedQueueOperations.Remove(manifest.AccessId);
            _storageUsageCache.Remove(manifest.AccessId);
            SaveStatesUnsafe();
            SaveStorageUsageCacheUnsafe();
        }

        return true;
    }

    /// <summary>
    /// Runs 7-Zip with these arguments and answers its exit code and what it wrote; a password is typed at its prompt
    /// (it never stands on the command line). 7-Zip is stopped when it writes nothing for the given time.
    /// </summary>
    private static string SevenZipErrors(string output) =>
        string.Join(" ", output.Split('\n').Select(line => line.Trim()).Where(line => line.StartsWith("ERROR", StringComparison.OrdinalIgnoreCase)).Distinct());

    /// <summary>A package file 7-Zip opens: a whole archive or the first of its volumes (name.7z.002, ... are read with it).</summary>
    private static bool IsFirstVolume(string fileName) =>
        !int.TryParse(Path.GetExtension(fileName).TrimStart('.'), out var volume) || volume <= 1;

    /// <summary>
    /// The stall token is linked to the caller's token and its timer restarts on every output line,
    /// so the limit bounds silence rather than run time: with 10 minutes, a 2-hour extraction
    /// printing a file name each minute runs to the end.
    /// </summary>
    private static async Task<(int ExitCode, string Output)> RunSevenZipAsync(string sevenZip, string[] args, string? password, TimeSpan timeout, CancellationToken token)
    {
        // Standard input is redirected so the password can be typed; both output streams are read
        // asynchronously as UTF-8, with no window.
        var start = new ProcessStartInfo(sevenZip, args)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        using var process = Process.Start(start) ?? throw new FileNotFoundException(ra.aaw.cb());
        using var stall = CancellationTokenSource.CreateLinkedTokenSource(token);
        stall.CancelAfter(timeout);
        var output = new StringBuilder();
        // Runs on reader threads for stdout and stderr, hence the lock; null Data marks end of
        // stream. Each line goes to ExtractHeartbeat when set and restarts the stall timer, and
        // the ObjectDisposedException catch covers lines arriving after the token source is
        // disposed.
        DataReceivedEventHandler read = (_, line) =>
        {
            if (line.Data is null)
            {
                return;
            }

            lock (output)
            {
                output.AppendLine(line.Data);
            }

            ExtractHeartbeat?.Invoke(line.Data);
            try { stall.CancelAfter(timeout); } catch (ObjectDisposedException) { }
        };
        process.OutputDataReceived += read;
        process.ErrorDataReceived += read;
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        try
        {
            // The password or an empty line is written once, then input is closed.
            await process.StandardInput.WriteLineAsync(password ?? "");
            process.StandardInput.Close();
        }
        catch (IOException)
        {
            // 7-Zip asked for no password and has already exited.
        }

        try
        {
            await process.WaitForExitAsync(stall.Token);
        }
        catch (OperationCanceledException)
        {
            // Kills the whole process tree and waits for it; a cancelled caller token rethrows as
            // OperationCanceledException, otherwise the stall becomes TimeoutException with the
            // limit in whole minutes.
            process.Kill(entireProcessTree: true);
            await process.WaitForExitAsync(CancellationToken.None);
            token.ThrowIfCancellationRequested();
            throw new TimeoutException($"7-Zip {timeout.TotalMinutes:0} دقیقه پیشرفتی نداشت و متوقف شد.");
        }

        // Read under the lock because the handlers may still be appending.
        lock (output)
        {
            return (process.ExitCode, output.ToString());
        }
    }

    /// <summary>Deletes a file or a folder with all it holds, read-only files too, trying again while something holds them.</summary>
    private static async Task DeletePathRobustAsync(string path, CancellationToken token)
    {
        // Retries IOException or UnauthorizedAccessException up to LockedFileOpenAttempts times,
        // LockedFileOpenDelay apart; on the last attempt the filter is false and the exception
        // propagates. A missing path returns at once.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                if (Directory.Exists(path))
                {
                    // Read-only flags are cleared first because a recursive delete fails on
                    // read-only files.
                    foreach (var file in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
                    {
                        MakeWritable(file);
                    }

                    Directory.Delete(path, recursive: true);
                }
                else if (File.Exists(path))
                {
                    MakeWritable(path);
                    File.Delete(path);
                }

                return;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException && attempt < LockedFileOpenAttempts)
            {
                // The delay observes the token, so cancellation ends the retries with
                // OperationCanceledException.
                await Task.Delay(LockedFileOpenDelay, token).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// No retries and no read-only clearing, unlike DeletePathRobustAsync; failures reach the
    /// caller.
    /// </summary>
    private static void DeleteDirectoryIfExists(string path)
    {
        if (Directory.Exists(path))
        {
            Directory.Delete(path, recursive: true);
        }
    }

    /// <summary>
    /// Counts files in all subfolders; folders themselves are not counted.
    /// </summary>
    private static int CountFilesRecursive(string dir) => Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories).Count();

    private static void ReportMergeProgress(FileMoveCounter counter, Action<double>? onProgress)
    {
        if (counter.Total > 0)
        {
            // Nothing is reported while Total is 0; 40 moved of 200 gives 20, and the value is
            // capped at 100 if more move than were counted.
            onProgress?.Invoke(Math.Min(100, counter.Moved * 100d / counter.Total));
        }
    }

    /// <summary>
    /// Tree form of the transactional copy; the work is done by CopyDirectoryWithRollbackAsync.
    /// </summary>
    private static Task CopyTreeWithRollbackAsync(string source, string destination, string backup, UpdateTransaction transaction, CancellationToken token, FileMoveCounter? counter, Action<double>? onProgress)
        => CopyDirectoryWithRollbackAsync(source, destination, backup, transaction, token, counter!, onProgress!);

    /// <summary>Copies a file over its destination as a step of the transaction: a copy is staged under the file's own name and moved into place, the file it replaces backed up.</summary>
    private static async Task CopyFileWithRollbackAsync(string source, string destination, string backup, UpdateTransaction transaction, CancellationToken token, FileMoveCounter? counter, Action<double>? onProgress)
    {
        // Staging folder is the backup path plus .staged: backup C:\b\x.dll stages to
        // C:\b\x.dll.staged\x.dll, and the folder is removed only after the transaction step
        // returns.
        var staged = Path.Combine(backup + ".staged", Path.GetFileName(source));
        Directory.CreateDirectory(Path.GetDirectoryName(staged)!);
        // The copy runs on the thread pool; the token can stop it only before it starts.
        await Task.Run(() => File.Copy(source, staged, overwrite: true), token).ConfigureAwait(false);
        await StageFileReplayTransactionAsync(transaction, destination, backup, staged, token, counter, onProgress);
        DeleteDirectoryIfExists(backup + ".staged");
    }

    private static void MakeWritable(string path)
    {
        // Only the ReadOnly flag is cleared; other attributes stay.
        var attributes = File.GetAttributes(path);
        if (attributes.HasFlag(FileAttributes.ReadOnly))
        {
            File.SetAttributes(path, attributes & ~FileAttributes.ReadOnly);
        }
    }

    /// <summary>Files a file browser leaves in folders, never part of a game.</summary>
    private static bool IsShellJunkFile(string path) => Path.GetFileName(path) is { } name
        && (name.Equals("Thumbs.db", StringComparison.OrdinalIgnoreCase) || name.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase) || name.Equals(".DS_Store", StringComparison.Ordinal));

    private static partial class ProcessIntegrity
    {
        /// <summary>Stops the programs running from the install folder and waits for them to exit: false when one still runs after the timeout.</summary>
        public static async Task<bool> TryTerminateRunningProgramAsync(string installDirectory, TimeSpan timeout)
        {
            // Every process on the machine is checked; those whose main module lies in the install
            // folder are killed with their child trees, and kill errors are ignored because the
            // process may already be gone.
            var running = Process.GetProcesses().Where(process => IsRunningFrom(process, installDirectory)).ToArray();
            foreach (var process in running)
            {
                try { process.Kill(entireProcessTree: true); } catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception) { }
            }

            // One deadline covers all the waits; with nothing running, WhenAll completes at once
            // and the result is true.
            using var deadline = new CancellationTokenSource(timeout);
            try
            {
                await Task.WhenAll(running.Select(process => process.WaitForExitAsync(deadline.Token)));
                return true;
            }
            catch (OperationCanceledException)
            {
                return false;
            }
        }

        private static bool IsRunningFrom(Process process, string installDirectory)
        {
            try
            {
                // A process whose main module cannot be read counts as not running from the
                // folder.
                return process.MainModule?.FileName is { } executable && IsSameOrInside(executable, installDirectory);
            }
            catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException)
            {
                return false;
            }
        }
    }
}
