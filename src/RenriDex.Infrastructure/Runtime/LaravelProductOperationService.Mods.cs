using System.Text.Json;
using RenriDex.Core.Models;

namespace RenriDex.Infrastructure.Runtime;

/// <summary>
/// The helpers of the mod flow: a mod's archives are downloaded into the product's download folder under
/// "mods", extracted with 7-Zip into its package folder (<see cref="ModPackageFolders"/> names the
/// payload folders), and the payload is copied into the game; a game file a mod replaces is kept beside it
/// until the mod is disabled, which puts it back.
/// </summary>
public sealed partial class LaravelProductOperationService
{
    /// <summary>
    /// Suffix of the game's own file kept beside a file a mod replaces; disabling restores the file
    /// from it.
    /// </summary>
    private const string ModBackupSuffix = ".mwmodbackup";

    /// <summary>
    /// Keyed by access id; entries are created on demand under _stateLock and are never removed
    /// here.
    /// </summary>
    private readonly Dictionary<long, SemaphoreSlim> _productActivityLocks = [];

    /// <summary>Continues a mod install from the downloads queue; the install reads the product again itself.</summary>
    private Task ResumeModInstallAsync(ProductDetails product, ModSummary mod, IProgress<ProductOperationProgress> progress, CancellationToken token)
        => InstallAndEnableModAsync(product, mod, progress, token);

    /// <summary>A content change needs a signed-in user; an online session's token must not have expired.</summary>
    private Task EnsureSessionAuthorizationAsync(CancellationToken token)
    {
        var session = _authentication.CurrentSession;
        // Offline sessions are not checked for expiry.
        if (session is null || (!session.IsOffline && session.ExpiresAt <= DateTimeOffset.UtcNow))
        {
            throw new InvalidOperationException(ra.aaw.CV());
        }

        return Task.CompletedTask;
    }

    /// <summary>One change at a time per product (install, mod, update), by access id.</summary>
    private SemaphoreSlim GetProductActivityLock(long accessId)
    {
        lock (_stateLock)
        {
            if (!_productActivityLocks.TryGetValue(accessId, out var semaphore))
            {
                // Created under _stateLock, so two callers never get different semaphores for one
                // access id.
                _productActivityLocks[accessId] = semaphore = new SemaphoreSlim(1, 1);
            }

            return semaphore;
        }
    }

    private static void ValidateMod(ModSummary mod)
    {
        // A mod needs at least one file, and each needs a positive size, a 64-character hex
        // SHA-256 and a file name.
        if (mod.Files.Count == 0)
        {
            throw new InvalidDataException($"ماد «{mod.Title}» فایلی برای دانلود ندارد.");
        }

        foreach (var file in mod.Files)
        {
            if (file.SizeBytes <= 0 || file.Sha256.Length != 64 || !file.Sha256.All(Uri.IsHexDigit) || string.IsNullOrWhiteSpace(file.FileName))
            {
                throw new InvalidDataException($"اطلاعات فایل «{file.Title}» از ماد «{mod.Title}» معتبر نیست.");
            }
        }
    }

    /// <summary>A package file's name as a plain file name; a name that is not one becomes one from the file's id.</summary>
    private static string GetSafePackageFileName(string fileName, long fileId)
    {
        // Backslashes become slashes so a Windows path reduces to its last segment: "a\b\..\x.7z"
        // gives "x.7z". A name of ".." gives "mod-file-42" for id 42.
        var name = Path.GetFileName(fileName.Replace('\\', '/'));
        return name.Length == 0 || name is "." or ".." || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ? $"mod-file-{fileId}" : name;
    }

    /// <summary>Extracts each archive of a mod (of volumes, the first) into a fresh folder that then becomes its package folder.</summary>
    private static async Task ExtractModPackageAsync(IReadOnlyList<string> archives, string packageRoot, string? password, CancellationToken token)
    {
        // Extraction goes into a sibling folder that replaces packageRoot only after every archive
        // succeeded, so a failed run never leaves a half-filled package.
        var extracting = packageRoot + ".extracting";
        DeleteDirectoryIfExists(extracting);
        var sevenZip = FindSevenZip();
        foreach (var archive in archives.Where(IsFirstVolume))
        {
            // "--" ends the switches, so an archive path that starts with "-" is not read as one.
            var (exitCode, output) = await RunSevenZipAsync(sevenZip, ["x", "-y", "-bd", "-o" + extracting, "--", archive], password, ExtractStallLimit, token);
            if (exitCode != 0)
            {
                DeleteDirectoryIfExists(extracting);
                throw new InvalidDataException($"7-Zip بستهٔ ماد {Path.GetFileName(archive)} را باز نکرد (کد {exitCode}): {SevenZipErrors(output)}".TrimEnd());
            }
        }

        DeleteDirectoryIfExists(packageRoot);
        Directory.Move(extracting, packageRoot);
    }

    private static bool IsLocalFileDescriptorAvailable(string path) => File.Exists(path);

    private static string AppendTrailingSeparator(string path) => Path.EndsInDirectorySeparator(path) ? path : path + Path.DirectorySeparatorChar;

    /// <summary>A path inside root from a relative path of a package; a path that leads out of root is refused.</summary>
    private static string SafeCombineRelativePath(string root, string relative)
    {
        // The trailing separator keeps a sibling such as "C:\game2" from passing as inside
        // "C:\game"; case is ignored.
        var path = Path.GetFullPath(Path.Combine(root, relative));
        return path.StartsWith(AppendTrailingSeparator(Path.GetFullPath(root)), StringComparison.OrdinalIgnoreCase)
            ? path
            : throw new InvalidDataException($"مسیر «{relative}» در بستهٔ ماد بیرون از پوشهٔ مقصد است.");
    }

    /// <summary>Puts a payload file in the game; the game's own file it replaces is kept beside it (once) for disabling.</summary>
    private static void PlacePayloadFile(string source, string target)
    {
        // The backup is made only once, so a second mod replacing the same file cannot overwrite
        // the game's original with the first mod's copy.
        if (File.Exists(target) && !File.Exists(target + ModBackupSuffix))
        {
            File.Move(target, target + ModBackupSuffix);
        }

        File.Copy(source, target, overwrite: true);
    }

    /// <summary>A permanent mod's payload moves into the game: its package keeps no copy.</summary>
    private static PayloadCopyResult MovePayload(string payloadRoot, string targetRoot, CancellationToken token, IProgress<ProductOperationProgress> progress, ProductOperationStage stage, double start = 0, double end = 100)
    {
        var result = CopyPayload(payloadRoot, targetRoot, token, progress, stage, start, end);
        // The payload folder is deleted only after the copy finished.
        Directory.Delete(payloadRoot, recursive: true);
        return result;
    }

    /// <summary>Removes the files a mod installed and puts back the game files they replaced.</summary>
    private void RemoveModInstall(ProductDetails product, ModSummary mod, InstalledModMarker marker)
    {
        var targetRoot = GetModTargetRoot(product, marker.TargetKind);
        foreach (var relative in marker.Files)
        {
            // Marker paths are checked again, so an edited marker cannot delete outside the target
            // root.
            var target = SafeCombineRelativePath(targetRoot, relative);
            if (File.Exists(target))
            {
                File.Delete(target);
            }

            // The backup moves back only after the mod's file is gone.
            if (File.Exists(target + ModBackupSuffix))
            {
                File.Move(target + ModBackupSuffix, target);
            }
        }

        LogRuntime($"Mod {mod.Id} {mod.Version}: {marker.Files.Count} files removed from {targetRoot}.");
    }

    /// <summary>
    /// Rewrites the marker file without modId; every other entry is kept.
    /// </summary>
    private void RemoveMarker(ProductDetails product, long modId)
        => File.WriteAllText(Path.Combine(GetInstallDirectory(product), "RenriDex.Mods.json"), JsonSerializer.Serialize(ReadModMarkers(product, forSave: true).Where(item => item.ModId != modId).ToArray(), _json));

    private static string GetModDownloadRoot(string downloadRoot, long modId, string version)
        => Path.Combine(downloadRoot, "mods", modId.ToString(), GetSafePathSegment(version, "v"));

    /// <summary>Removes what a mod download left in the product's download folder (a cancelled download that was not running).</summary>
    private void DeleteModDownload(ModRuntimeState mod)
    {
        ProductRuntimeState? product;
        lock (_stateLock)
        {
            product = _states.GetValueOrDefault(mod.AccessId);
        }

        // Without an install directory there is no download folder to clean.
        if (product is not null && !string.IsNullOrWhiteSpace(product.InstallDirectory))
        {
            DeleteDirectoryIfExists(GetModDownloadRoot(GetDownloadRoot(product), mod.ModId, mod.Version));
        }
    }

    /// <summary>The folders of an extracted mod package: the payload copied into the game, and the folder a mod that can be disabled has.</summary>
    private static class ModPackageFolders
    {
        public const string ModPayloadDirectory = "Install";
        public const string EnablePayloadDirectory = "Enable";
    }
}
