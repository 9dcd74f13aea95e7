/*
 * Checks installs that follow a completed download. The archives are extracted with 7-Zip into
 * RenriDex/<title> under the chosen drive and kept or deleted in _internal as
 * Dialogs.DeleteArchives says. The result is checked against the server's content folder plus the
 * .mw-install.json marker. Tests also move an install to another drive, install again in place,
 * uninstall after confirmation, and fail on a wrong password or a damaged archive. DownloadAsync
 * and InstallAsync wrap the smart action, which downloads first and installs next, and other test
 * classes use them too.
 */
using RenriDex.ApiStandIn;
using RenriDex.Core.Models;
using RenriDex.Infrastructure;
using RenriDex.Modules.ProductDetails;
using static RenriDex.Tests.ProductOperationsTests;

namespace RenriDex.Tests;

/// <summary>
/// Installing a downloaded product through its page, installing it again elsewhere and in place, uninstalling it:
/// football 2021 (one archive, with an option folder) and the champions edition (two volumes, with a password).
/// </summary>
public class InstallTests
{
    private const long Football = 102;
    private const long Champions = 104;
    private const string Installed = "نصب با موفقیت انجام شد";

    [Fact]
    public Task ADownloadedProductInstallsKeepingOrDeletingItsArchivesAndShowsItsVersionAndStorage() => UiThread.RunAsync(async () =>
    {
        await using var launcher = await Launcher.StartAsync();
        using var drive = new TempFolder();
        var dialogs = new Dialogs { InstallLocation = new InstallLocationChoice(drive.Path, null!) };
        var services = launcher.Start();
        await Launcher.SignInAsync(services);
        var option = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Football 2021", "option.txt");
        // The option file is removed first, so the later check shows this install wrote it into
        // the user's Documents.
        if (File.Exists(option)) File.Delete(option);

        var football = await DownloadAsync(services, Football, dialogs);
        await InstallAsync(football);
        var folder = Path.Combine(drive.Path, "RenriDex", "Football 2021");
        Assert.Equal((Installed, "بازی نصب است", "1.0.0"), (football.ProgressText, football.RuntimeReadinessLabel, football.DisplayVersion));
        AssertInstalled(launcher.Server, "football-2021", folder);
        // The package's option folder goes to Documents/Football 2021 and not into the install
        // folder.
        Assert.Equal(Content("football-2021", "option/Football 2021/option.txt"), File.ReadAllText(option));
        // The install empties the storage cache and the page measures again in the background; its text already showed the measure taken when the location was chosen.
        await Launcher.UntilAsync(() => football.StorageBreakdownText.StartsWith("بازی نصب‌شده", StringComparison.Ordinal) && services.ProductOperations.GetCachedStorageUsage(football.Product) is not null);
        var archives = Path.Combine(folder, "_internal");
        Assert.True(File.Exists(Path.Combine(archives, "football-2021.7z")));
        // Storage splits into the installed game (folder size minus archives) and the kept
        // archives, with the other two parts zero.
        Assert.Equal(new ProductStorageUsage(SizeOf(folder) - SizeOf(archives), SizeOf(archives), 0, 0), services.ProductOperations.GetCachedStorageUsage(football.Product));

        // From here on the archives are deleted after the install, so _internal ends empty and the
        // whole folder counts as installed game.
        dialogs.DeleteArchives = true;
        var champions = await DownloadAsync(services, Champions, dialogs);
        await InstallAsync(champions);
        folder = Path.Combine(drive.Path, "RenriDex", "Champions Edition");
        Assert.Equal((Installed, "بازی نصب است", "2.0.0"), (champions.ProgressText, champions.RuntimeReadinessLabel, champions.DisplayVersion));
        AssertInstalled(launcher.Server, "champions-edition", folder);
        Assert.Empty(Directory.GetFiles(Path.Combine(folder, "_internal")));
        await Launcher.UntilAsync(() => champions.StorageBreakdownText.StartsWith("بازی نصب‌شده", StringComparison.Ordinal) && services.ProductOperations.GetCachedStorageUsage(champions.Product) is not null);
        Assert.Equal(new ProductStorageUsage(SizeOf(folder), 0, 0, 0), services.ProductOperations.GetCachedStorageUsage(champions.Product));
        // A fresh, signed-in start still sees the product installed.
        Assert.Equal("بازی نصب است", (await OpenAsync(launcher.Start(), Champions, dialogs, signIn: true)).RuntimeReadinessLabel);
    });

    [Fact]
    public Task AnInstalledProductMovedToAnotherDriveIsInstalledThereAndAgainInPlace() => UiThread.RunAsync(async () =>
    {
        await using var launcher = await Launcher.StartAsync();
        using var drive = new TempFolder();
        using var other = new TempFolder();
        var dialogs = new Dialogs { InstallLocation = new InstallLocationChoice(drive.Path, null!) };
        var services = launcher.Start();
        await Launcher.SignInAsync(services);
        var page = await DownloadAsync(services, Champions, dialogs);
        await InstallAsync(page);

        // The user keeps the downloaded package where it is.
        var archives = Path.Combine(drive.Path, "RenriDex", "Champions Edition", "_internal");
        // The new choice keeps the download folder at the old _internal, so the next install reads
        // the archives from there.
        dialogs.InstallLocation = new InstallLocationChoice(other.Path, archives);
        page.ChangeInstallLocationCommand.Execute(null);
        // Changing the location only records it; the install runs on the next smart action.
        Assert.Equal(("محل نصب تغییر کرد. برای نصب به این محل، دکمهٔ نصب را بزنید.", "نصب بازی"), (page.ProgressText, page.SmartActionLabel));
        Assert.Equal(archives, page.DownloadLocationText);
        await InstallAsync(page);
        var moved = Path.Combine(other.Path, "RenriDex", "Champions Edition");
        Assert.Equal((Installed, moved), (page.ProgressText, services.ProductOperations.GetInstallDirectory(page.Details!)));
        AssertInstalled(launcher.Server, "champions-edition", moved);

        // Installed again where it is: the package is merged over the installed files, a damaged one is replaced.
        File.WriteAllText(Path.Combine(moved, "readme.txt"), "damaged");
        page.ChangeInstallLocationCommand.Execute(null);
        await InstallAsync(page);
        Assert.Equal(Installed, page.ProgressText);
        AssertInstalled(launcher.Server, "champions-edition", moved);
        // The install's _temp folder is gone once it finishes.
        Assert.False(Directory.Exists(Path.Combine(moved, "_temp")));
    });

    [Fact]
    public Task AnInstalledProductIsUninstalledAfterConfirmationAndIsReadyToDownloadAgain() => UiThread.RunAsync(async () =>
    {
        await using var launcher = await Launcher.StartAsync();
        using var drive = new TempFolder();
        var dialogs = new Dialogs { InstallLocation = new InstallLocationChoice(drive.Path, null!) };
        var services = launcher.Start();
        await Launcher.SignInAsync(services);
        var page = await DownloadAsync(services, Football, dialogs);
        await InstallAsync(page);
        var folder = Path.Combine(drive.Path, "RenriDex", "Football 2021");

        page.UninstallCommand.Execute(null);
        // Without Dialogs.Uninstall the confirmation is refused, and the product stays installed.
        Assert.Equal("بازی نصب است", page.RuntimeReadinessLabel);
        dialogs.Uninstall = true;
        await Launcher.RunAsync(page.UninstallCommand, () => !page.IsUninstalling && page.ProgressText == "محتوای نصب شده حذف شد.");
        Assert.Equal(("بازی نصب نیست", "شروع دانلود", ""), (page.RuntimeReadinessLabel, page.SmartActionLabel, page.OperationError));
        Assert.False(Directory.Exists(folder));
        // The uninstall tells the server to release the installation, exactly once.
        Assert.Equal(Football, Assert.Single(launcher.Server.ReleasedInstallations).ProductId);
        Assert.Equal("شروع دانلود", (await OpenAsync(launcher.Start(), Football, dialogs, signIn: true)).SmartActionLabel);
    });

    [Fact]
    public Task AFailedInstallLeavesTheProductAsItWasAndADamagedArchiveToBeDownloadedAgain() => UiThread.RunAsync(async () =>
    {
        await using var launcher = await Launcher.StartAsync();
        using var drive = new TempFolder();
        var dialogs = new Dialogs { InstallLocation = new InstallLocationChoice(drive.Path, null!) };
        var services = launcher.Start();
        await Launcher.SignInAsync(services);
        await DownloadAsync(services, Champions, dialogs);
        var folder = Path.Combine(drive.Path, "RenriDex", "Champions Edition");

        // 7-Zip refuses the archive under a wrong password: its message shows and the archives stay to install.
        launcher.Server.Data.Products.Single(product => product.Id == Champions).Manifest["download"]!["archive_password"] = "wrong";
        // The page is opened again so it reads the changed manifest.
        var page = await OpenAsync(services, Champions, dialogs);
        await InstallAsync(page);
        Assert.StartsWith("7-Zip فایل champions-edition.7z.001 را باز نکرد (کد 2): ERROR: Data Error in encrypted file. Wrong password?", page.OperationError);
        // Only _internal remains, so the failed install left no extracted files behind.
        Assert.Equal(["_internal"], Directory.GetFileSystemEntries(folder).Select(Path.GetFileName));
        Assert.Equal("نصب بازی", (await OpenAsync(services, Champions, dialogs)).SmartActionLabel);

        var football = await DownloadAsync(services, Football, dialogs);
        var archive = Path.Combine(drive.Path, "RenriDex", "Football 2021", "_internal", "football-2021.7z");
        var bytes = File.ReadAllBytes(archive);
        // One byte near the end is flipped, so the SHA-256 check fails.
        bytes[^10] ^= 0xFF;
        File.WriteAllBytes(archive, bytes);
        await InstallAsync(football);
        Assert.Equal("فایل football-2021.7z آسیب دیده است و با SHA-256 آن نمی‌خواند؛ بسته را دوباره دانلود کنید.", football.OperationError);
        // The damaged archive is deleted, and the product goes back to needing a download.
        Assert.False(File.Exists(archive));
        Assert.Equal("شروع دانلود", (await OpenAsync(services, Football, dialogs)).SmartActionLabel);
    });

    /// <summary>
    /// Shared with other test classes: opens the page and runs the smart action until the download
    /// is done and the install is offered.
    /// </summary>
    internal static async Task<ProductDetailsViewModel> DownloadAsync(LauncherServices services, long productId, Dialogs dialogs)
    {
        var page = await OpenAsync(services, productId, dialogs);
        await Launcher.RunAsync(page.SmartActionCommand, () => page.SmartActionLabel == "نصب بازی");
        return page;
    }

    /// <summary>
    /// Waits for either success or an error, so failing installs also return.
    /// </summary>
    internal static Task InstallAsync(ProductDetailsViewModel page) =>
        Launcher.RunAsync(page.SmartActionCommand, () => page.ProgressText == Installed || page.OperationError != "");

    private static string Content(string product, string file) => File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "content", product, "game", file));

    /// <summary>The install folder holds the package's files (its option folder aside) and the install marker.</summary>
    private static void AssertInstalled(StandInServer server, string product, string folder)
    {
        var content = Path.Combine(server.ContentFolder, product, "game");
        // Files under option are left out because they go to Documents.
        var files = Directory.GetFiles(content, "*", SearchOption.AllDirectories).Select(file => Path.GetRelativePath(content, file)).Where(file => !file.StartsWith("option")).ToArray();
        // The install folder must hold exactly those files plus the marker, with _internal
        // ignored.
        Assert.Equal(files.Append(".mw-install.json").Order(), Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Select(file => Path.GetRelativePath(folder, file)).Where(file => !file.StartsWith("_internal")).Order());
        Assert.All(files, file => Assert.Equal(File.ReadAllText(Path.Combine(content, file)), File.ReadAllText(Path.Combine(folder, file))));
    }

    /// <summary>
    /// Total length of every file under the folder, subfolders included.
    /// </summary>
    private static long SizeOf(string folder) => Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Sum(file => new FileInfo(file).Length);
}
