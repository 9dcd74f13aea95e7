/*
 * Applies a downloaded update package to an installed application. Main sets up a log under local
 * application data and hands off to Run. Run parses paired arguments, waits for and stops the
 * running launcher, checks the package's SHA-256 hash and RSA-PSS signature, extracts it under
 * size and path limits into a fresh staging folder, checks the staged launcher's assembly version,
 * and copies the staged files over the installation. Overwritten files are first copied to a
 * per-version backup folder and new files are recorded, so a failure can be rolled back from those
 * two lists. Afterwards the launcher is started again whether the update succeeded or failed.
 */
using System.IO.Compression;
using System.Reflection;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace RenriDex.Updater;

internal static class Program
{
    /// <summary>
    /// Counts only file entries, because directory entries have an empty Name and are filtered out
    /// before this limit is checked.
    /// </summary>
    private const int MaxUpdateFileCount = 5000;
    /// <summary>
    /// 1 GiB per extracted file, checked against both the declared entry length and the bytes
    /// actually streamed.
    /// </summary>
    private const long MaxUpdateSingleFileBytes = 1024L * 1024L * 1024L;
    /// <summary>
    /// 4 GiB summed over all file entries; the sums use checked arithmetic, so an overflow also
    /// aborts extraction.
    /// </summary>
    private const long MaxUpdateExtractedBytes = 4L * 1024L * 1024L * 1024L;
    /// <summary>
    /// Extra 512 MiB kept free on the staging drive beyond the declared extracted size.
    /// </summary>
    private const long UpdateFreeSpaceReserveBytes = 512L * 1024L * 1024L;
    /// <summary>
    /// Run rejects a target version that does not match this pattern before anything is touched,
    /// because the version also becomes part of the backup folder name.
    /// </summary>
    private static readonly Regex ReleaseVersionPattern = new(XLf.t("HA"), RegexOptions.CultureInvariant);
    /// <summary>
    /// Appended, with a GUID, to a locked destination's name when it is moved aside so the new file
    /// can take its path.
    /// </summary>
    private const string RenamedAsideMarker = ".mwold-";

    /// <summary>
    /// Unicode Win32 message box used only to report a failed update; ShowUpdateFailure swallows
    /// any failure of this call.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "MessageBox", CharSet = CharSet.Unicode)]
    private static extern int MessageBox(nint windowHandle, string text, string caption, uint type);

    /// <summary>
    /// Returns Run's code (0 updated, 1 rolled back) or 2 when an exception escapes Run, such as
    /// missing or invalid arguments, which are read before Run's own rollback handling begins.
    /// </summary>
    private static int Main(string[] args)
    {
        // Same folder that Run later uses as the update root, so both write to one log file.
        var debugLog = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), XLf.t(XwC.s), XLf.t(TWg.XTY), XLf.t(KFM.NGn));
        try
        {
            // The log folder must exist before the first append, or Log would silently drop every
            // entry.
            Directory.CreateDirectory(Path.GetDirectoryName(debugLog)!);
            Log(debugLog, XLf.t(TWg.dQT) + Environment.ProcessId + XLf.t(TWg.VAw) + args.Length + XLf.t(TWg.cvs) +
                XLf.t(TWg.mcI) + Environment.ProcessPath + XLf.t(TWg.RGb));
            return Run(args);
        }
        catch (Exception ex)
        {
            Log(debugLog, XLf.t(KFM.Oas) + ex);
            return 2;
        }
    }

    /// <summary>
    /// The order matters: the launcher must be gone before files are replaced, the package must
    /// pass its hash and signature checks before extraction, and the version checks must pass
    /// before the installation is changed, so that a bad package never touches the installation.
    /// </summary>
    private static int Run(string[] args)
    {
        // Argument errors raised from here to the backup path escape to Main, which logs them and
        // returns 2 without any rollback or launcher restart.
        var values = Parse(args);
        var package = Required(values, XLf.t("XF"));
        var install = Path.GetFullPath(Required(values, XLf.t("bKJ")));
        var executable = Required(values, XLf.t("aA"));
        var targetVersion = Required(values, XLf.t("YB"));
        // Requiring the value to equal its own file name keeps directory separators out of it,
        // since it is appended to the backup folder path.
        if (!ReleaseVersionPattern.IsMatch(targetVersion) || Path.GetFileName(targetVersion) != targetVersion)
            throw new ArgumentException(XLf.t("UxwzZBC"));
        var expectedHash = Required(values, XLf.t("Rpa"));
        // Throws FormatException for a non-numeric value, which Main turns into exit code 2.
        var parentPid = int.Parse(Required(values, XLf.t("WKd")));
        var statusFile = Path.GetFullPath(Required(values, XLf.t("aPw")));
        // Signature values are optional here, but VerifyPackage throws if any of them is missing,
        // so an unsigned package still fails.
        values.TryGetValue(XLf.t("Uz"), out var signature);
        values.TryGetValue(XLf.t("LM"), out var signatureKeyId);
        values.TryGetValue(XLf.t("eM"), out var publicKeyPath);
        var updateRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), XLf.t(XwC.s), XLf.t(TWg.XTY));
        Directory.CreateDirectory(updateRoot);
        var debugLog = Path.Combine(updateRoot, XLf.t(KFM.NGn));
        // A new GUID per run gives each attempt its own staging folder, so leftovers from an
        // earlier run cannot mix into this one.
        var staging = Path.Combine(updateRoot, XLf.t(KFM.ZIe) + Guid.NewGuid().ToString(XLf.t(KFM.pgD)));
        var backup = Path.Combine(updateRoot, XLf.t(TWg.gkd) + targetVersion);
        // Destination paths that did not exist before copying; on rollback they are deleted.
        var created = new List<string>();
        // Pairs of overwritten destination and its backup copy; on rollback each backup is copied
        // back.
        var replaced = new List<(string Original, string Backup)>();

        try
        {
            Log(debugLog, XLf.t(KFM.TqR) + targetVersion);
            Directory.CreateDirectory(Path.GetDirectoryName(statusFile)!);
            // Writes the current UTC time to the status file before waiting on the launcher.
            File.WriteAllText(statusFile, DateTimeOffset.UtcNow.ToString(XLf.t(KFM.fTT)));
            WaitForLauncher(parentPid);
            StopRemainingLauncherProcesses(install, executable);
            // Runs before extraction to clear moved-aside files left by earlier runs, and runs
            // again after copying for files moved aside in this run.
            CleanupRenamedAsideFiles(install);
            VerifyPackage(package, expectedHash, signature, signatureKeyId, publicKeyPath);
            ExtractSafely(package, staging);
            var stagedExecutable = Path.Combine(staging, executable);
            if (!File.Exists(stagedExecutable))
                throw new InvalidDataException(XLf.t(TWg.pez) + executable + XLf.t(TWg.Acn));
            // The staged launcher assembly must carry the target version, so a package whose
            // contents do not match the requested version is refused before installing.
            VerifyLauncherVersion(staging, executable, targetVersion);
            // Compares against the launcher currently installed; with no installed launcher
            // assembly the check is skipped.
            EnsureNotDowngrade(install, executable, targetVersion);
            CleanupOldBackups(updateRoot, backup);
            // A backup folder for the same version from an earlier attempt is cleared so stale
            // copies cannot be restored.
            if (Directory.Exists(backup)) Directory.Delete(backup, true);
            Directory.CreateDirectory(backup);

            foreach (var sourceFile in Directory.EnumerateFiles(staging, XLf.t(TWg.spd), SearchOption.AllDirectories))
            {
                var relative = Path.GetRelativePath(staging, sourceFile);
                // SafeCombine throws if a staged relative path would resolve outside the install
                // folder.
                var destinationFile = SafeCombine(install, relative);
                Directory.CreateDirectory(Path.GetDirectoryName(destinationFile)!);
                if (File.Exists(destinationFile))
                {
                    var backupFile = SafeCombine(backup, relative);
                    Directory.CreateDirectory(Path.GetDirectoryName(backupFile)!);
                    // The backup is made before the overwrite and recorded only after the copy
                    // succeeds, so Rollback restores only files that really have a backup.
                    File.Copy(destinationFile, backupFile, true);
                    replaced.Add((destinationFile, backupFile));
                }
                else
                {
                    // Recorded before copying, so a file partly written by a failed copy is still
                    // deleted on rollback.
                    created.Add(destinationFile);
                }
                ReplaceFileRobustly(sourceFile, destinationFile, debugLog);
            }

            CleanupRenamedAsideFiles(install);
            // Reads the launcher assembly back from the install folder, so the copied result
            // itself must carry the target version.
            VerifyLauncherVersion(install, executable, targetVersion);
            TryDeleteDirectory(staging);
            // The package is removed only after a successful install; on failure it stays on disk.
            TryDeleteFile(package);
            Log(debugLog, XLf.t(KFM.idF) + targetVersion + XLf.t(TWg.JUM));
            StartLauncherWithRetry(install, executable, debugLog);
            return 0;
        }
        catch (Exception exception)
        {
            Log(debugLog, XLf.t(KFM.Cgg) + exception);
            // Undo runs before the error dialog, so the installation is already restored while the
            // user reads the message.
            Rollback(created, replaced, debugLog);
            TryDeleteDirectory(staging);
            ShowUpdateFailure(exception.Message, debugLog);
            // Errors starting the launcher after a failure are ignored, so the exit code stays 1.
            try { StartLauncherWithRetry(install, executable, debugLog); }
            catch { }
            return 1;
        }
    }

    /// <summary>
    /// Tries up to 20 copies. Only lock-type IOExceptions are retried, and only while attempts
    /// remain; any other exception, or a lock on the 20th attempt, propagates to Run and triggers
    /// rollback.
    /// </summary>
    private static void ReplaceFileRobustly(string source, string destination, string logPath)
    {
        const int attempts = 20;
        for (var attempt = 1; attempt <= attempts; attempt++)
        {
            try
            {
                File.Copy(source, destination, true);
                return;
            }
            catch (IOException exception) when (IsLockedFileError(exception) && attempt < attempts)
            {
                // Logs only the first lock, so a long retry sequence adds a single entry.
                if (attempt == 1) Log(logPath, XLf.t(KFM.BJU) + destination + XLf.t(KFM.wfi) + exception.Message + XLf.t(TWg.UmW));
                // From the third attempt on, each retry first tries the rename-aside path before
                // sleeping.
                if (attempt >= 3)
                {
                    var staleMove = destination + RenamedAsideMarker + Guid.NewGuid().ToString(XLf.t(KFM.pgD));
                    try
                    {
                        // Windows can replace only a file path, while a loaded image
                        // can keep the old file open. Renaming the target aside lets
                        // the new binary take the same path.
                        File.Move(destination, staleMove);
                        File.Copy(source, destination, true);
                        Log(logPath, XLf.t(KFM.ciM) + Path.GetFileName(destination));
                        // The moved-aside file may still be held open; a failed delete leaves it
                        // for CleanupRenamedAsideFiles on a later run.
                        TryDeleteFile(staleMove);
                        return;
                    }
                    catch (IOException)
                    {
                        // Fall through to another bounded retry.
                    }
                    catch (UnauthorizedAccessException)
                    {
                        // Same fallback for permission errors.
                    }
                }
                // Back-off grows by one second per attempt up to five: 1, 2, 3, 4, then 5 seconds,
                // about 85 seconds over 19 retries.
                Thread.Sleep(Math.Min(1000 * attempt, 5000));
            }
        }
        File.Copy(source, destination, true);
    }

    /// <summary>
    /// Example: HResult 0x80070020 masked with 0xFFFF gives 0x20, which is 32 and counts as a lock.
    /// </summary>
    private static bool IsLockedFileError(IOException exception)
    {
        var code = exception.HResult & 0xFFFF;
        return code is 32 or 33 or 1224; // sharing violation, lock violation, user-mapped section open
    }

    /// <summary>
    /// Deletes every file under the install folder that matches the XLf pattern; any enumeration
    /// error ends the pass without raising.
    /// </summary>
    private static void CleanupRenamedAsideFiles(string install)
    {
        try
        {
            foreach (var renamedFile in Directory.EnumerateFiles(install, XLf.t(KFM.ldH), SearchOption.AllDirectories))
                TryDeleteFile(renamedFile);
        }
        catch
        {
            // Cleanup failures must not block installing a new version.
        }
    }

    /// <summary>
    /// Allows the parent launcher 60 seconds to exit on its own, then kills its whole process tree
    /// and waits up to 10 more seconds.
    /// </summary>
    private static void WaitForLauncher(int processId)
    {
        try
        {
            // GetProcessById throws ArgumentException when no process has that id, which is
            // handled below as already exited.
            using var process = Process.GetProcessById(processId);
            if (!process.WaitForExit(60000))
            {
                process.Kill(entireProcessTree: true);
                process.WaitForExit(10000);
            }
        }
        catch (ArgumentException)
        {
            // The launcher has already exited.
        }
    }

    /// <summary>
    /// Finds processes sharing the launcher's file name and stops only those whose main module is
    /// the launcher at the install path, so copies running from other folders are left alone.
    /// </summary>
    private static void StopRemainingLauncherProcesses(string install, string executable)
    {
        var expectedPath = Path.GetFullPath(Path.Combine(install, executable));
        foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(executable)))
        {
            using (process)
            {
                // Skips this updater's own process in case it shares the launcher's file name.
                if (process.Id == Environment.ProcessId)
                    continue;
                string? currentPath;
                // Processes whose module path cannot be read, for example because of access
                // rights, are skipped rather than killed.
                try { currentPath = process.MainModule?.FileName; }
                catch { continue; }
                if (string.IsNullOrWhiteSpace(currentPath) ||
                    !Path.GetFullPath(currentPath).Equals(expectedPath, StringComparison.OrdinalIgnoreCase))
                    continue;
                try
                {
                    // Gives a two-second grace period before killing the process tree.
                    if (!process.WaitForExit(2000))
                    {
                        process.Kill(entireProcessTree: true);
                        process.WaitForExit(10000);
                    }
                }
                catch (InvalidOperationException)
                {
                    // The process has already exited.
                }
            }
        }
    }

    /// <summary>
    /// Throws unless the launcher assembly in the given folder exists and its major, minor and
    /// build numbers equal the expected version's; the revision is ignored.
    /// </summary>
    private static void VerifyLauncherVersion(string directory, string executable, string expectedVersion)
    {
        var launcherAssembly = Path.Combine(directory, Path.GetFileNameWithoutExtension(executable) + XLf.t("Vt"));
        if (!File.Exists(launcherAssembly))
            throw new InvalidDataException(XLf.t("Sb"));
        var expected = expectedVersion.Split(new[] { '-', '+' }, 2)[0];
        if (!Version.TryParse(expected, out var expectedNumeric))
            throw new InvalidDataException(XLf.t("jE"));
        var actual = AssemblyName.GetAssemblyName(launcherAssembly).Version
            ?? throw new InvalidDataException(XLf.t("ku"));
        if (actual.Major != expectedNumeric.Major || actual.Minor != expectedNumeric.Minor || actual.Build != expectedNumeric.Build)
            throw new InvalidDataException(XLf.t("bk") + actual.Major + XLf.t("kd") + actual.Minor + XLf.t("kd") + actual.Build + XLf.t("ck") + expected + XLf.t("HC"));
    }

    /// <summary>
    /// Refuses an incoming version that is not newer than the installed launcher assembly;
    /// unreadable or unparsable versions skip the check.
    /// </summary>
    private static void EnsureNotDowngrade(string install, string executable, string incomingVersion)
    {
        var current = Path.Combine(install, Path.GetFileNameWithoutExtension(executable) + XLf.t("Vt"));
        if (!File.Exists(current)) return;
        var currentVersion = AssemblyName.GetAssemblyName(current).Version;
        var normalized = incomingVersion.Split(new[] { '-', '+' }, 2)[0];
        if (currentVersion is null || !Version.TryParse(normalized, out var incoming)) return;
        if (incoming <= currentVersion)
            throw new InvalidDataException(XLf.t("NSM") + incomingVersion + XLf.t("LQS") + currentVersion + XLf.t("xU") +
                XLf.t("JHCYOE"));
    }

    /// <summary>
    /// The SHA-256 digest computed once from the file serves both the hash comparison and the
    /// signature check.
    /// </summary>
    private static void VerifyPackage(string package, string expectedHash, string? signature, string? signatureKeyId, string? publicKeyPath)
    {
        using var input = File.OpenRead(package);
        var actual = SHA256.HashData(input);
        // Invalid hex throws FormatException; a digest of the wrong length makes FixedTimeEquals
        // return false.
        var expected = Convert.FromHexString(expectedHash);
        if (!CryptographicOperations.FixedTimeEquals(actual, expected))
            throw new InvalidDataException(XLf.t("aC"));

        if (string.IsNullOrWhiteSpace(signature) || string.IsNullOrWhiteSpace(signatureKeyId) ||
            string.IsNullOrWhiteSpace(publicKeyPath) || !File.Exists(publicKeyPath))
            throw new CryptographicException(XLf.t("CPV"));

        using var rsa = RSA.Create();
        rsa.ImportFromPem(File.ReadAllText(publicKeyPath));
        // The key id is the lowercase hex SHA-256 of the key's DER SubjectPublicKeyInfo, so a PEM
        // file holding a different key than the one named is rejected.
        var keyHash = SHA256.HashData(rsa.ExportSubjectPublicKeyInfo());
        var actualKeyId = Convert.ToHexString(keyHash).ToLowerInvariant();
        if (!FixedTimeTextEquals(actualKeyId, signatureKeyId))
            throw new CryptographicException(XLf.t("Djl"));

        byte[] signatureBytes;
        try { signatureBytes = Convert.FromBase64String(signature); }
        catch (FormatException exception) { throw new CryptographicException(XLf.t("aA"), exception); }
        // Checks an RSA-PSS signature over the SHA-256 digest computed above.
        if (!rsa.VerifyHash(actual, signatureBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pss))
            throw new CryptographicException(XLf.t("jk"));
    }

    /// <summary>
    /// Compares case-insensitively by lowercasing both sides; unequal lengths return false at once,
    /// before the constant-time comparison.
    /// </summary>
    private static bool FixedTimeTextEquals(string left, string right)
    {
        var leftBytes = Encoding.UTF8.GetBytes(left.ToLowerInvariant());
        var rightBytes = Encoding.UTF8.GetBytes(right.ToLowerInvariant());
        return leftBytes.Length == rightBytes.Length &&
            CryptographicOperations.FixedTimeEquals(leftBytes, rightBytes);
    }

    /// <summary>
    /// The first pass checks only declared sizes and the file count, so oversized archives fail
    /// before any byte is written. The second pass enforces the same limits on the bytes actually
    /// read.
    /// </summary>
    private static void ExtractSafely(string package, string destination)
    {
        Directory.CreateDirectory(destination);
        // The trailing separator stops a sibling such as "staging2" from passing the prefix check
        // meant for "staging".
        var destinationFull = Path.GetFullPath(destination) + Path.DirectorySeparatorChar;
        using var archive = ZipFile.OpenRead(package);
        var entries = archive.Entries.Where(entry => !string.IsNullOrEmpty(entry.Name)).ToArray();
        if (entries.Length > MaxUpdateFileCount)
            throw new InvalidDataException(XLf.t("dae") + entries.Length + XLf.t("VO"));
        long totalExtractedBytes = 0;
        foreach (var entry in entries)
        {
            if (entry.Length < 0 || entry.Length > MaxUpdateSingleFileBytes)
                throw new InvalidDataException(XLf.t("rLW") + entry.FullName + XLf.t("QiY"));
            // checked turns an overflowing sum into an OverflowException instead of a wrapped
            // negative total.
            totalExtractedBytes = checked(totalExtractedBytes + entry.Length);
            if (totalExtractedBytes > MaxUpdateExtractedBytes)
                throw new InvalidDataException(XLf.t("EC"));
        }
        EnsureExtractionFreeSpace(destination, totalExtractedBytes);
        long actualExtractedBytes = 0;
        foreach (var entry in archive.Entries)
        {
            var target = Path.GetFullPath(Path.Combine(destination, entry.FullName));
            // Rejects entries whose names, for example through "..", resolve outside the staging
            // folder.
            if (!target.StartsWith(destinationFull, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException(XLf.t("Wgc"));
            if (string.IsNullOrEmpty(entry.Name))
            {
                Directory.CreateDirectory(target);
                continue;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            using var input = entry.Open();
            // WriteThrough pushes each write through the cache to disk.
            using var output = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None, 128 * 1024, FileOptions.WriteThrough);
            var buffer = new byte[128 * 1024];
            long writtenForEntry = 0;
            while (true)
            {
                var read = input.Read(buffer, 0, buffer.Length);
                if (read == 0) break;
                writtenForEntry = checked(writtenForEntry + read);
                actualExtractedBytes = checked(actualExtractedBytes + read);
                // Declared lengths can be wrong, so the real stream is counted against both limits
                // while it is written.
                if (writtenForEntry > MaxUpdateSingleFileBytes || actualExtractedBytes > MaxUpdateExtractedBytes)
                    throw new InvalidDataException(XLf.t("Dae"));
                output.Write(buffer, 0, read);
            }
            // A stream shorter or longer than its declared length aborts the update.
            if (writtenForEntry != entry.Length)
                throw new InvalidDataException(XLf.t("GK") + entry.FullName + XLf.t("tek"));
            // Outside Windows keep the entry's Unix mode, so the launcher stays executable.
            var unixMode = (UnixFileMode)((entry.ExternalAttributes >> 16) & 0x1FF);
            if (!OperatingSystem.IsWindows() && unixMode != UnixFileMode.None)
                File.SetUnixFileMode(target, unixMode);
        }
    }

    /// <summary>
    /// Example: 300 MiB of declared content needs 812 MiB free on the staging drive's root.
    /// </summary>
    private static void EnsureExtractionFreeSpace(string destination, long extractedBytes)
    {
        var root = Path.GetPathRoot(Path.GetFullPath(destination));
        if (string.IsNullOrWhiteSpace(root))
            throw new InvalidDataException(XLf.t("SJy"));
        var drive = new DriveInfo(root);
        var required = checked(extractedBytes + UpdateFreeSpaceReserveBytes);
        if (drive.AvailableFreeSpace < required)
            throw new IOException(XLf.t("cdE") + required + XLf.t("lfc"));
    }

    /// <summary>
    /// Appending one separator after trimming gives the same prefix whether or not root already
    /// ends in one. A rooted or ".."-escaping relative path is rejected.
    /// </summary>
    private static string SafeCombine(string root, string relative)
    {
        var rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var result = Path.GetFullPath(Path.Combine(rootFull, relative));
        if (!result.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException(XLf.t("UTu"));
        return result;
    }

    /// <summary>
    /// Walks both lists in reverse order: new files are deleted, then backups are copied back. A
    /// failed restore is logged and the remaining files are still processed.
    /// </summary>
    private static void Rollback(IEnumerable<string> created, IEnumerable<(string Original, string Backup)> replaced, string logPath)
    {
        foreach (var file in created.Reverse())
            TryDeleteFile(file);
        foreach (var item in replaced.Reverse())
        {
            try { File.Copy(item.Backup, item.Original, true); }
            catch (Exception exception) { Log(logPath, XLf.t("klX") + exception.Message); }
        }
    }

    /// <summary>
    /// Makes up to three attempts, one second apart. A launch counts as successful if the process
    /// is still running after three seconds, or if it exited but another process is running from
    /// the same launcher path. Otherwise the last error is thrown.
    /// </summary>
    private static void StartLauncherWithRetry(string install, string executable, string logPath)
    {
        var launcherPath = SafeCombine(install, executable);
        Exception? lastStartException = null;
        for (var attempt = 1; attempt <= 3; attempt++)
        {
            try
            {
                Log(logPath, XLf.t("Rdz") + attempt + XLf.t("GP") + launcherPath);
                var startInfo = new ProcessStartInfo(launcherPath)
                {
                    UseShellExecute = true,
                    WorkingDirectory = install,
                    Arguments = XLf.t("PGS")
                };
                using var process = Process.Start(startInfo) ?? throw new InvalidOperationException(XLf.t("NYl"));
                if (!process.WaitForExit(3000))
                {
                    Log(logPath, XLf.t("Gyu"));
                    return;
                }
                var expectedPath = Path.GetFullPath(launcherPath);
                var candidates = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(executable));
                var running = candidates.Any(candidate => IsProcessAtPath(candidate, expectedPath));
                // Any stops at the first match, so the remaining candidates are disposed here.
                Array.ForEach(candidates, candidate => candidate.Dispose());
                if (running)
                {
                    Log(logPath, XLf.t("wvi"));
                    return;
                }
                // The exit code of the quickly ended launcher is kept as the error thrown after
                // the final attempt.
                lastStartException = new InvalidOperationException(XLf.t("ZBN") + process.ExitCode + XLf.t("DlD"));
            }
            catch (Exception retryException)
            {
                lastStartException = retryException;
                Log(logPath, XLf.t("Pm") + retryException.Message);
            }
            Thread.Sleep(1000);
        }
        throw new InvalidOperationException(XLf.t("mSz"), lastStartException);
    }

    /// <summary>
    /// Disposes the given process and returns false when its module path cannot be read.
    /// </summary>
    private static bool IsProcessAtPath(Process process, string expectedPath)
    {
        using (process)
        {
            try
            {
                var actualPath = process.MainModule?.FileName;
                return !string.IsNullOrWhiteSpace(actualPath) &&
                    Path.GetFullPath(actualPath).Equals(expectedPath, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Reads arguments in pairs. When the first of a pair starts with the prefix, its text after
    /// the first two characters is the key and the second is the value. Non-matching pairs and an
    /// odd trailing argument are skipped, and later duplicate keys win.
    /// </summary>
    private static Dictionary<string, string> Parse(string[] args)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i + 1 < args.Length; i += 2)
            if (args[i].StartsWith(XLf.t("KB"), StringComparison.Ordinal))
                values[args[i][2..]] = args[i + 1];
        return values;
    }

    /// <summary>
    /// Missing or blank values throw ArgumentException, which ends the run with exit code 2.
    /// </summary>
    private static string Required(IReadOnlyDictionary<string, string> values, string key)
    {
        if (!values.TryGetValue(key, out var value) || string.IsNullOrWhiteSpace(value))
            throw new ArgumentException(XLf.t("LA") + key + XLf.t("qAy"));
        return value;
    }

    /// <summary>
    /// Writes local time in round-trip format. Failures are ignored, so logging can never abort an
    /// update or a rollback.
    /// </summary>
    private static void Log(string path, string message)
    {
        try { File.AppendAllText(path, $"{DateTimeOffset.Now:O} {message}{Environment.NewLine}"); }
        catch { }
    }

    /// <summary>
    /// Shows the failure message together with the log path. MessageBox blocks until dismissed, so
    /// Run restarts the launcher only after the user closes the dialog.
    /// </summary>
    private static void ShowUpdateFailure(string message, string logPath)
    {
        var fullMessage = XLf.t("bhN") + message +
            XLf.t("Iy") + logPath;
        try
        {
            // MB_ICONERROR
            _ = MessageBox(nint.Zero, fullMessage, XLf.t("OGD"), 0x00000010);
        }
        catch { }
    }

    private static void TryDeleteFile(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch { }
    }

    private static void TryDeleteDirectory(string path)
    {
        try { if (Directory.Exists(path)) Directory.Delete(path, true); }
        catch { }
    }

    /// <summary>
    /// Removes every matching backup folder under the update root except the current version's,
    /// which Run clears and recreates itself.
    /// </summary>
    private static void CleanupOldBackups(string updateRoot, string currentBackup)
    {
        foreach (var directory in Directory.EnumerateDirectories(updateRoot, XLf.t("snN")))
        {
            if (Path.GetFullPath(directory).Equals(Path.GetFullPath(currentBackup), StringComparison.OrdinalIgnoreCase))
                continue;
            TryDeleteDirectory(directory);
        }
    }
}
