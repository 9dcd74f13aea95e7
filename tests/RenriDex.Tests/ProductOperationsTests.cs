/*
 * Exercises a product page's local operations for the owned product 102, using a test server and
 * real temporary folders. It covers how the shown state follows the files on disk across home,
 * library and product page, and choosing and resetting install and download folders with a
 * free-space check. It also covers storage measurement and its cache, direct links, opening
 * folders, and keeping CPU settings across starts. Dialogs answers every dialog the page raises
 * with preset values and records what it was shown. Each helper call builds a new shell and page,
 * so a later open reads whatever an earlier one saved.
 */
using RenriDex.Core.Contracts;
using RenriDex.Core.Models;
using RenriDex.Infrastructure;
using RenriDex.Modules.Home;
using RenriDex.Modules.Library;
using RenriDex.Modules.ProductDetails;

namespace RenriDex.Tests;

/// <summary>A product's local state, install location, storage, direct links, folders and CPU settings (football 2021, owned).</summary>
public class ProductOperationsTests
{
    /// <summary>
    /// The product every test here treats as owned; product 103, used once, is not owned.
    /// </summary>
    private const long Owned = 102;
    /// <summary>
    /// Package file name, both in the server's package folder and as written into download folders.
    /// </summary>
    private const string Archive = "football-2021.7z";

    [Fact]
    public async Task TheProductStateFollowsOwnershipAndTheFilesOnDiskOnHomeLibraryAndTheProductPage()
    {
        await using var launcher = await Launcher.StartAsync();
        using var drive = new TempFolder();
        var services = launcher.Start();
        // The second argument is the download folder. Null keeps the default, which a later test
        // shows is the _internal folder inside the install directory.
        var dialogs = new Dialogs { InstallLocation = new InstallLocationChoice(drive.Path, null!) };
        await Launcher.SignInAsync(services);

        Assert.True((await OpenAsync(services, 103, dialogs)).IsProductLocked);
        var page = await OpenAsync(services, Owned, dialogs);
        Assert.Equal("شروع دانلود", page.SmartActionLabel);
        // Before any location is chosen, home and library both report the product as ready to
        // download.
        Assert.Equal(ProductLocalState.ReadyToDownload, (await HomeAsync(services)).State);
        Assert.Equal(ProductLocalState.ReadyToDownload, (await LibraryAsync(services)).State);

        // Applies the dialog's drive, which gives a RenriDex folder with a per-product folder
        // beneath the drive root.
        page.ChangeInstallLocationCommand.Execute(null);
        var installDirectory = Path.Combine(drive.Path, "RenriDex", "Football 2021");
        Assert.Equal(Path.Combine(installDirectory, "_internal"), page.DownloadLocationText);
        // The test makes the download folder itself and copies the served archive into it, so the
        // next page sees a downloaded package and offers to install it.
        Directory.CreateDirectory(page.DownloadLocationText);
        File.Copy(Path.Combine(launcher.Server.PackageFolder, Archive), Path.Combine(page.DownloadLocationText, Archive));
        Assert.Equal("نصب بازی", (await OpenAsync(services, Owned, dialogs)).SmartActionLabel);

        // The archive is removed and an install with update 1.1.0 is laid out. The expected state
        // then comes from the install marker, and the expected version from the update record.
        File.Delete(Path.Combine(page.DownloadLocationText, Archive));
        LayOutInstall(installDirectory, installedUpdate: "1.1.0");
        Assert.Equal("بازی نصب است", (await OpenAsync(services, Owned, dialogs)).RuntimeReadinessLabel);
        var onHome = await HomeAsync(services);
        var inLibrary = await LibraryAsync(services);
        Assert.Equal((ProductLocalState.Installed, "1.1.0"), (onHome.State, onHome.Version));
        Assert.Equal((ProductLocalState.Installed, "1.1.0"), (inLibrary.State, inLibrary.Version));
    }

    [Fact]
    public async Task InstallLocationAndDownloadFolderAreChosenResetAndCheckedAgainstTheDrivesFreeSpace()
    {
        await using var launcher = await Launcher.StartAsync();
        using var drive = new TempFolder();
        var downloads = Path.Combine(drive.Path, "downloads");
        var dialogs = new Dialogs { InstallLocation = new InstallLocationChoice(drive.Path, downloads) };
        var services = launcher.Start();
        await Launcher.SignInAsync(services);
        var page = await OpenAsync(services, Owned, dialogs);

        page.ChangeInstallLocationCommand.Execute(null);
        var installDirectory = Path.Combine(drive.Path, "RenriDex", "Football 2021");
        // The service's GetInstallDirectory agrees with the path the page uses.
        Assert.Equal(installDirectory, services.ProductOperations.GetInstallDirectory(page.Details!));
        // A non-null download folder in the choice counts as a custom download location.
        Assert.Equal((downloads, true), (page.DownloadLocationText, page.HasCustomDownloadLocation));
        Assert.Contains("فضای آزاد درایو", page.ProductSpaceRequirementText);

        page.ResetDownloadLocationCommand.Execute(null);
        Assert.Equal((Path.Combine(installDirectory, "_internal"), false), (page.DownloadLocationText, page.HasCustomDownloadLocation));

        // This is the next dialog answer. Opening the page again after a fresh start and sign-in
        // shows the folder was saved, and not only held by this page.
        dialogs.DownloadFolder = Path.Combine(drive.Path, "elsewhere");
        page.ChangeDownloadLocationCommand.Execute(null);
        Assert.Equal(dialogs.DownloadFolder, (await OpenAsync(launcher.Start(), Owned, dialogs, signIn: true)).DownloadLocationText);

        // A download that needs more than the drive has is refused before anything is written.
        launcher.Server.Data.Products.Single(product => product.Id == Owned).Manifest["installed_size_bytes"] = 1L << 50;
        // Resetting points the download back at the default _internal folder. The final assertion
        // expects that folder not to exist, so the refusal came before any folder was made.
        page.ResetDownloadLocationCommand.Execute(null);
        await Launcher.RunAsync(page.SmartActionCommand, () => page.OperationError != "");
        Assert.Contains("کافی نیست", page.OperationError);
        Assert.False(Directory.Exists(page.DownloadLocationText));
    }

    [Fact]
    public async Task WithoutAnInstallLocationTheFoldersAndTheStorageAskForOneFirst()
    {
        await using var launcher = await Launcher.StartAsync();
        var services = launcher.Start();
        await Launcher.SignInAsync(services);
        // A Dialogs with no answers set, so no install location is ever chosen.
        var page = await OpenAsync(services, Owned, new Dialogs());

        Assert.Equal("", page.DownloadLocationText);
        Assert.StartsWith("پس از فعال‌سازی دسترسی و انتخاب درایو نصب", page.StorageBreakdownText);
        // Each of the two commands stops at an OperationError of its own instead of opening or
        // choosing a folder.
        page.OpenInstallFolderCommand.Execute(null);
        Assert.Equal("ابتدا محل نصب این محصول را انتخاب کنید.", page.OperationError);
        page.ChangeDownloadLocationCommand.Execute(null);
        Assert.Equal("ابتدا شیوه نصب و درایو نصب این محصول را تعیین کنید.", page.OperationError);
    }

    [Fact]
    public async Task StorageUsageIsMeasuredKeptAndMeasuredAgainOnRequest()
    {
        await using var launcher = await Launcher.StartAsync();
        using var drive = new TempFolder();
        var dialogs = new Dialogs { InstallLocation = new InstallLocationChoice(drive.Path, null!) };
        var services = launcher.Start();
        await Launcher.SignInAsync(services);
        var installDirectory = Path.Combine(drive.Path, "RenriDex", "Football 2021");
        // The install is laid out before any location is chosen, with no update record.
        LayOutInstall(installDirectory, installedUpdate: null);
        Directory.CreateDirectory(Path.Combine(installDirectory, "_internal"));
        // The test expects this 3000-byte file to count only as download cache. It is kept apart
        // from the installed bytes even though _internal sits inside the install directory.
        File.WriteAllBytes(Path.Combine(installDirectory, "_internal", Archive), new byte[3000]);
        (await OpenAsync(services, Owned, dialogs)).ChangeInstallLocationCommand.Execute(null);

        // The location was saved by the throwaway page above; this fresh page measures the
        // storage.
        var page = await OpenAsync(services, Owned, dialogs);
        // Waits for the breakdown text to take its measured form before the cache is read.
        await Launcher.UntilAsync(() => page.StorageBreakdownText.StartsWith("بازی نصب‌شده", StringComparison.Ordinal));
        var measured = services.ProductOperations.GetCachedStorageUsage(page.Product)!;
        // Installed bytes are the game file and the marker only: "the game" is 8 bytes in UTF-8,
        // plus the length of the marker JSON. The archive's 3000 bytes show up only as download
        // cache.
        Assert.Equal((new FileInfo(Path.Combine(installDirectory, "Football2021.exe")).Length + new FileInfo(Path.Combine(installDirectory, ".mw-install.json")).Length, 3000L),
            (measured.InstalledBytes, measured.DownloadCacheBytes));
        var shown = page.ProductStorageText;

        // Grows the install by 50,000 bytes without telling the service.
        File.WriteAllBytes(Path.Combine(installDirectory, "data.bin"), new byte[50_000]);
        var again = await OpenAsync(services, Owned, dialogs);
        await Launcher.UntilAsync(() => again.StorageBreakdownText.StartsWith("بازی نصب‌شده", StringComparison.Ordinal));
        // A new page shows the kept figure rather than measuring again, so the added file is not
        // yet counted.
        Assert.Equal(shown, again.ProductStorageText);
        Assert.Equal(measured, services.ProductOperations.GetCachedStorageUsage(again.Product));

        // Only the refresh command measures again, and the installed total rises by exactly the
        // 50,000 added bytes.
        await Launcher.RunAsync(again.RefreshStorageUsageCommand, () => !again.IsStorageRefreshing);
        Assert.NotEqual(shown, again.ProductStorageText);
        Assert.Equal(measured.InstalledBytes + 50_000, services.ProductOperations.GetCachedStorageUsage(again.Product)!.InstalledBytes);
    }

    [Fact]
    public async Task DirectLinksNameEachFileWithItsSizeAndALinkThatServesIt()
    {
        await using var launcher = await Launcher.StartAsync();
        using var drive = new TempFolder();
        var dialogs = new Dialogs { InstallLocation = new InstallLocationChoice(drive.Path, null!) };
        var services = launcher.Start();
        await Launcher.SignInAsync(services);
        var page = await OpenAsync(services, Owned, dialogs);

        // Stops waiting as soon as either the links dialog has been shown or an error has been
        // set.
        await Launcher.RunAsync(page.ShowDirectLinksCommand, () => dialogs.Links is not null || page.OperationError != "");
        var package = await File.ReadAllBytesAsync(Path.Combine(launcher.Server.PackageFolder, Archive));
        var link = Assert.Single(dialogs.Links!);
        // One link for the single package file, sized as the served bytes and not yet on disk.
        Assert.Equal((Archive, package.LongLength, false), (link.FileName, link.SizeBytes, link.AlreadyPresent));
        using var http = new HttpClient();
        // Fetching the link's URL must return the package byte for byte.
        Assert.Equal(package, await http.GetByteArrayAsync(link.Url));

        await File.WriteAllBytesAsync(Path.Combine(page.DownloadLocationText, Archive), package);
        // Cleared so that the wait below sees the second dialog call and not the first.
        dialogs.Links = null;
        await Launcher.RunAsync(page.ShowDirectLinksCommand, () => dialogs.Links is not null);
        // With the archive now in the download folder, the same link is marked as already present.
        Assert.True(Assert.Single(dialogs.Links!).AlreadyPresent);
    }

    [Fact]
    public async Task TheInstallAndDownloadFoldersOpenInTheFileBrowser()
    {
        await using var launcher = await Launcher.StartAsync();
        using var drive = new TempFolder();
        using var explorer = new Opener("explorer.exe");
        var dialogs = new Dialogs { InstallLocation = new InstallLocationChoice(drive.Path, null!) };
        var services = launcher.Start();
        await Launcher.SignInAsync(services);
        var page = await OpenAsync(services, Owned, dialogs);
        // The location is chosen first; an earlier test shows both folder commands refuse without
        // one.
        page.ChangeInstallLocationCommand.Execute(null);

        page.OpenInstallFolderCommand.Execute(null);
        page.OpenDownloadFolderCommand.Execute(null);
        var installDirectory = Path.Combine(drive.Path, "RenriDex", "Football 2021");
        // Two browsers started one after the other: either may write first.
        Assert.Equal(new[] { installDirectory, Path.Combine(installDirectory, "_internal") }, (await explorer.OpenedAsync(2)).Order());
        // The test never makes _internal, so its existence shows that opening the folders created
        // it.
        Assert.True(Directory.Exists(Path.Combine(installDirectory, "_internal")));
        Assert.Equal("", page.OperationError);
    }

    [Fact]
    public async Task TheCpuFixChoiceAndTheChosenCoresAreKeptForTheNextStart()
    {
        await using var launcher = await Launcher.StartAsync();
        // The core picker will answer with logical core 0 alone.
        var dialogs = new Dialogs { Cores = [0] };
        var services = launcher.Start();
        await Launcher.SignInAsync(services);
        var page = await OpenAsync(services, Owned, dialogs);
        // A first start has the CPU fix off and no manual core choice.
        Assert.False(page.IsCpuFixEnabled);
        Assert.Equal("همه هسته‌های منطقی", page.ManualCpuSummary);

        page.IsCpuFixEnabled = true;
        page.ConfigureManualCpuCommand.Execute(null);
        // The picker is offered every logical core, numbered 0 to ProcessorCount − 1.
        Assert.Equal(Enumerable.Range(0, Environment.ProcessorCount), dialogs.OfferedCores!.Select(core => core.LogicalIndex));
        Assert.Equal("1 هسته انتخاب شده", page.ManualCpuSummary);

        // A new start and sign-in reads both settings back.
        var next = await OpenAsync(launcher.Start(), Owned, dialogs, signIn: true);
        Assert.True(next.IsCpuFixEnabled);
        Assert.Equal("1 هسته انتخاب شده", next.ManualCpuSummary);

        next.IsCpuFixEnabled = false;
        dialogs.Cores = [];
        next.ConfigureManualCpuCommand.Execute(null);
        // The picker is handed the saved choice, core 0, as the current selection.
        Assert.Equal(new[] { 0 }, dialogs.OfferedSelection);
        var last = await OpenAsync(launcher.Start(), Owned, dialogs, signIn: true);
        // After the fix is turned off and an empty core list is chosen, the next start shows the
        // fix off and the same all-cores summary as at first.
        Assert.Equal((false, "همه هسته‌های منطقی"), (last.IsCpuFixEnabled, last.ManualCpuSummary));
    }

    internal static async Task<ProductDetailsViewModel> OpenAsync(LauncherServices services, long productId, Dialogs dialogs, bool signIn = false)
    {
        // With signIn, the fresh services are signed in first; otherwise they must already be
        // signed in. Either way the shell uses these dialogs, and the page opens from the current
        // product list.
        var shell = signIn ? await Launcher.SignInAsync(services, dialogs) : Launcher.Shell(services, dialogs);
        return await ProductDetailsTests.OpenAsync(shell, await services.Catalog.GetLauncherProductsAsync(), productId);
    }

    private static async Task<ProductSummary> HomeAsync(LauncherServices services)
    {
        var shell = Launcher.Shell(services);
        // Waits both for loading to end and for the list to fill, so that Single below has
        // products to search.
        await Launcher.RunAsync(shell.HomeCommand, () => shell.CurrentPage is HomeViewModel { IsLoading: false, Products.Count: > 0 });
        return ((HomeViewModel)shell.CurrentPage!).Products.Single(product => product.Id == Owned);
    }

    private static async Task<ProductSummary> LibraryAsync(LauncherServices services)
    {
        var shell = Launcher.Shell(services);
        await Launcher.RunAsync(shell.LibraryCommand, () => shell.CurrentPage is LibraryViewModel { IsLoading: false, Products.Count: > 0 });
        return ((LibraryViewModel)shell.CurrentPage!).Products.Single(product => product.Id == Owned);
    }

    /// <summary>What an install leaves: the game, its install marker and, optionally, one installed update.</summary>
    private static void LayOutInstall(string installDirectory, string? installedUpdate)
    {
        Directory.CreateDirectory(installDirectory);
        // The install marker is written as fixed JSON; the tests treat its presence as a finished
        // install.
        File.WriteAllText(Path.Combine(installDirectory, ".mw-install.json"), """{"manifest_id":"football-2021-r3","source":"test","installed_at":"2025-02-01T00:00:00Z"}""");
        File.WriteAllText(Path.Combine(installDirectory, "Football2021.exe"), "the game");
        if (installedUpdate is not null)
        {
            // The $$ raw string makes {{...}} the interpolation, so the JSON's single braces stay
            // literal; the record holds the one update version passed in.
            File.WriteAllText(Path.Combine(installDirectory, ".renridex-updates.json"), $$"""[{"id":1,"version":"{{installedUpdate}}","sha256":"","installed_at":"2025-03-01T00:00:00Z"}]""");
        }
    }

    internal sealed class TempFolder : IDisposable
    {
        /// <summary>
        /// System.IO.Path is spelled out because this class's own Path property hides the type
        /// name. The folder gets a new GUID name and is created once, when the instance is built.
        /// </summary>
        public string Path { get; } = Directory.CreateDirectory(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "renridex-" + Guid.NewGuid().ToString("N"))).FullName;

        public void Dispose() => Directory.Delete(Path, recursive: true);
    }

    /// <summary>The user's answers in the product page's dialogs, and what the page showed in them.</summary>
    internal sealed class Dialogs : IProductDialogService
    {
        public InstallLocationChoice? InstallLocation { get; set; }
        public string? DownloadFolder { get; set; }
        public IReadOnlyList<int>? Cores { get; set; }
        public IReadOnlyList<CpuCoreInfo>? OfferedCores { get; private set; }
        public IReadOnlyList<int>? OfferedSelection { get; private set; }
        public IReadOnlyList<DirectDownloadLink>? Links { get; set; }
        public bool CancelDownload { get; set; }
        public bool DeleteArchives { get; set; }
        public bool Uninstall { get; set; }
        public bool ReinstallUpdate { get; set; }
        public bool ForgetUpdate { get; set; }
        public bool IsElevated => true;
        public string? ModWarning { get; private set; }
        public bool EnableModWithWarning { get; set; }

        /// <summary>
        /// These methods return the preset answers and ignore what they are given, unless they
        /// record it as noted below.
        /// </summary>
        public InstallLocationChoice? SelectInstallLocation(ProductDetails product, ProductSpaceRequirement requirement, string currentDownloadDirectory) => InstallLocation;
        public string? SelectDownloadFolder(ProductDetails product, string currentFolder) => DownloadFolder;
        public void ShowDirectDownloadLinks(ProductDetails product, IReadOnlyList<DirectDownloadLink> links, string downloadFolder) => Links = links;

        /// <summary>
        /// Records the offered cores and the current choice, so a test can check what the page
        /// offered, then returns the preset answer.
        /// </summary>
        public IReadOnlyList<int>? SelectCpuCores(IReadOnlyList<CpuCoreInfo> cores, IReadOnlyList<int> current)
        {
            (OfferedCores, OfferedSelection) = (cores, current);
            return Cores;
        }

        /// <summary>
        /// Answers a drive-only prompt with the drive of the install location choice, or null when
        /// none is set.
        /// </summary>
        public string? SelectInstallDrive(ProductDetails product, ProductSpaceRequirement requirement) => InstallLocation?.DriveRoot;
        public bool ConfirmDeleteArchives(ProductDetails product) => DeleteArchives;
        /// <summary>
        /// Launching without the CPU fix is always declined.
        /// </summary>
        public bool ConfirmLaunchWithoutCpuFix(ProductDetails product, string reason) => false;
        public bool ConfirmReinstallUpdate(ProductDetails product, ProductUpdate update) => ReinstallUpdate;
        public bool ConfirmForgetUpdate(ProductDetails product, ProductUpdate update) => ForgetUpdate;
        public bool ConfirmUninstall(ProductDetails product) => Uninstall;
        public bool ConfirmCancelDownload(string title) => CancelDownload;
        /// <summary>
        /// Keeps the warning text the page showed and answers with the preset choice.
        /// </summary>
        public bool ConfirmEnableModWithWarning(string modTitle, string warningText, string warningLevel)
        {
            ModWarning = warningText;
            return EnableModWithWarning;
        }

        /// <summary>
        /// IsElevated always reports true, and a relaunch is never requested.
        /// </summary>
        public bool RequestElevatedRelaunch() => false;
    }
}
