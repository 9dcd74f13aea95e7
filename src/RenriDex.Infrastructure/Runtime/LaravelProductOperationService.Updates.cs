using System.Security.Cryptography;
using System.Text;
using RenriDex.Core.Configuration;
using RenriDex.Core.Models;
using RenriDex.Infrastructure.Runtime.LaravelOperations;

namespace RenriDex.Infrastructure.Runtime;

/// <summary>
/// Product updates: an update's files are downloaded by the download engine into the update's own folder,
/// then extracted with 7-Zip, as the base install's are, into a folder beside the installed product and
/// placed over it, each file they replace backed up so that a failure puts the product back as it was.
/// </summary>
public sealed partial class LaravelProductOperationService
{
    /// <summary>Lets the next update install change the product's files.</summary>
    private void ReleaseGameDataMutation() => _gameDataMutationGate.Release();

    /// <summary>An update goes only over an installation of this product: its install folder holds the product's marker and payload.</summary>
    private void EnsureOwnedInstallDirectory(ProductDetails product)
    {
        if (!HasBaseInstallation(product))
        {
            throw new InvalidOperationException(AppStrings.UpdateRequiresInstalledBase);
        }
    }

    /// <summary>
    /// Extracts the update's downloaded archives (the first volume of each, 7-Zip reads the rest with it) into the
    /// target folder, after checking them against their SHA-256; answers how much the install folder grows once
    /// the extracted files are placed over it.
    /// </summary>
    private async Task<OperationResult> ExtractUpdateArchivesAsync(ProductDetails product, ProductUpdate update, string downloadDirectory, string target, IProgress<OperationResult> progress, CancellationToken token)
    {
        var sevenZip = FindSevenZip();
        // Any earlier extraction is cleared first, so leftover files are neither counted in the
        // size increase nor placed over the install.
        DeleteDirectoryIfExists(target);
        Directory.CreateDirectory(target);
        foreach (var file in update.Files.OrderBy(file => file.Order).Where(file => IsFirstVolume(file.FileName)))
        {
            var archive = SafeCombine(downloadDirectory, file.FileName);
            // A valid verified marker skips hashing the archive again; without one, the full
            // SHA-256 check must pass or the update stops before anything is extracted.
            if (!HasValidVerifiedMarker(archive, file.Sha256, file.SizeBytes) && !await VerifyFileAsync(archive, file.Sha256, token))
            {
                throw new InvalidDataException($"فایل {file.FileName} آسیب دیده است و با SHA-256 آن نمی‌خواند؛ به‌روزرسانی را دوباره دانلود کنید.");
            }

            progress.Report(new OperationResult($"استخراج {file.FileName}", "", "", []));
            // -aoa overwrites files already extracted by an earlier volume, and "--" ends the
            // switches so an archive name starting with '-' is read as a file.
            var (exitCode, _) = await RunSevenZipAsync(sevenZip, ["x", "-y", "-bd", "-aoa", "-o" + target, "--", archive], update.ArchivePassword, ExtractStallLimit, token);
            if (exitCode != 0)
            {
                throw new InvalidDataException($"7-Zip فایل {file.FileName} را باز نکرد (کد {exitCode})؛ بستهٔ به‌روزرسانی آسیب دیده است و بازی دست نخورد.");
            }
        }

        var installDirectory = GetInstallDirectory(product);
        // Each extracted file counts its size less the length reported for the file it will
        // replace, e.g. a 10 MB file over an 8 MB one adds 2 MB; an update that shrinks the folder
        // reports 0.
        var increase = Directory.EnumerateFiles(target, "*", SearchOption.AllDirectories)
            .Sum(path => new FileInfo(path).Length - GetDownloadFileLength(Path.Combine(installDirectory, Path.GetRelativePath(target, path))));
        return new OperationResult($"به‌روزرسانی {update.Version} استخراج شد.", "", "", [new ExtractedDestination("", Math.Max(0, increase))]);
    }

    /// <summary>
    /// Places the extracted update over the installed product, each file it replaces moved aside into the
    /// transaction's backups; once all are in place, the update's option folder goes to the user's documents.
    /// </summary>
    private async Task PlaceUpdateAsync(ProductDetails product, ProductUpdate update, string workDirectory, UpdateTransaction transaction, IProgress<ProductOperationProgress> progress, CancellationToken token)
    {
        var package = Path.Combine(workDirectory, "package");
        var optionFolder = update.HasOptionFile ? update.OptionFileFolderName : "";
        var counter = new FileMoveCounter { Total = CountFilesRecursive(package) };
        await CopyDirectoryWithRollbackAsync(package, GetInstallDirectory(product), optionFolder, Path.Combine(workDirectory, "backup"), transaction, token, counter,
            percent => progress.Report(new ProductOperationProgress(ProductOperationStage.Installing, percent, currentFile: update.Title)));
        // The option folder goes to the documents only after every file is in place, and only when
        // the package holds it.
        if (optionFolder != "" && Directory.Exists(Path.Combine(package, optionFolder)))
        {
            await TryCopyOptionDirectoryAsync(Path.Combine(package, optionFolder), product.Summary.Title, token);
        }
    }
}

/// <summary>
/// What an installed update's marker names it by: the server gives an update no hash of its own, so its files
/// (ids, sizes, SHA-256 and names) stand for it; an update whose files changed is no longer the one installed.
/// </summary>
internal static class ProductUpdateFingerprint
{
    extension(ProductUpdate update)
    {
        // Files are sorted by order, then id, so the server's listing order doesn't change the
        // fingerprint; each hash is lowercased so its letter case doesn't either.
        public string Sha256 => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("\n", update.Files
            .OrderBy(file => file.Order)
            .ThenBy(file => file.FileId)
            .Select(file => $"{file.FileId}:{file.SizeBytes}:{file.Sha256.ToLowerInvariant()}:{file.FileName}")))));
    }
}
