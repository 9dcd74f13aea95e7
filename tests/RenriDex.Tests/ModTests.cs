/*
 * Tests installing, enabling, disabling, pausing and cancelling football 2021's mods from its
 * product page. Each test installs the game into a temp drive through InstalledFootballAsync, then
 * drives ToggleModCommand with a mod card as its parameter. It compares the game's files with the
 * mod content copied beside the tests, or with a GameFiles snapshot taken before. GameFiles keys
 * files by their path relative to the game folder and leaves out the _internal and ModPackages
 * trees and RenriDex.Mods.json, so a disabled mod must leave every other file with the same text.
 */
using RenriDex.Core.Models;
using RenriDex.Infrastructure;
using RenriDex.Modules.Downloads;
using RenriDex.Modules.ProductDetails;
using static RenriDex.Tests.ProductOperationsTests;

namespace RenriDex.Tests;

/// <summary>
/// The free mods of football 2021, installed through its page: classic kits and new season kits (one exclusive
/// group, the second with a warning). Each mod's payload replaces data/teams.txt and adds a file.
/// </summary>
public class ModTests
{
    private const long Football = 102;
    /// <summary>
    /// Mod ids in the server's data; the exclusive-group test shows the two belong to one group.
    /// </summary>
    private const long ClassicKits = 401;
    private const long ModernKits = 404;

    [Fact]
    public Task AnEnabledModIsInTheGameAndDisablingItPutsTheGameBackAsItWas() => UiThread.RunAsync(async () =>
    {
        await using var launcher = await Launcher.StartAsync();
        using var drive = new TempFolder();
        var (_, page, game) = await InstalledFootballAsync(launcher, drive, new Dialogs());
        // Snapshot of the game's files before any mod, compared after disabling and after a failed
        // download.
        var before = GameFiles(game);
        var kits = Mod(page, ClassicKits);

        await Launcher.RunAsync(page.ToggleModCommand, () => kits.IsEnabled, kits);
        Assert.Equal(("فعال", "لباس‌های کلاسیک فعال و آماده است."), (kits.Status, page.ModOperationDetail));
        // Both the replaced teams.txt and the added kits file must carry the mod's own text.
        Assert.Equal(ModContent("classic-kits", "data/teams.txt"), File.ReadAllText(Path.Combine(game, "data", "teams.txt")));
        Assert.Equal(ModContent("classic-kits", "data/kits-classic.txt"), File.ReadAllText(Path.Combine(game, "data", "kits-classic.txt")));

        await Launcher.RunAsync(page.ToggleModCommand, () => !kits.IsEnabled, kits);
        // Disabling must restore the replaced teams.txt and remove the added file, leaving the
        // snapshot unchanged.
        Assert.Equal(before, GameFiles(game));

        // Enabled again from its extracted package, without a new download.
        await Launcher.RunAsync(page.ToggleModCommand, () => kits.IsEnabled, kits);
        // The second enable reuses the extracted package, so the server saw exactly one request
        // for this archive across both enables.
        Assert.Single(launcher.Server.DownloadRequests, request => request.FileName == "football-2021-classic-kits.7z");
    });

    [Fact]
    public Task EnablingAModOfAnExclusiveGroupAfterItsWarningDisablesTheOneOfTheGroupThatIsOn() => UiThread.RunAsync(async () =>
    {
        await using var launcher = await Launcher.StartAsync();
        using var drive = new TempFolder();
        var dialogs = new Dialogs();
        var (services, page, game) = await InstalledFootballAsync(launcher, drive, dialogs);
        var (classic, modern) = (Mod(page, ClassicKits), Mod(page, ModernKits));
        await Launcher.RunAsync(page.ToggleModCommand, () => classic.IsEnabled, classic);

        // With EnableModWithWarning not yet set, the warning is expected to be declined: the
        // toggle is cancelled and the classic kits stay on, while ModWarning holds the warning
        // shown.
        page.ToggleModCommand.Execute(modern);
        Assert.Equal(("این ماد لباس همهٔ تیم‌ها را عوض می‌کند.", "نصب لباس‌های فصل نو لغو شد"), (dialogs.ModWarning, page.ModOperationTitle));
        Assert.True(classic.IsEnabled);

        dialogs.EnableModWithWarning = true;
        await Launcher.RunAsync(page.ToggleModCommand, () => modern.IsEnabled, modern);
        // Checks both the card and the service's own record, so the classic kits are off in the
        // view and on disk.
        Assert.False(classic.IsEnabled || services.ProductOperations.IsModEnabled(page.Details!, classic.Model));
        Assert.Equal(ModContent("modern-kits", "data/teams.txt"), File.ReadAllText(Path.Combine(game, "data", "teams.txt")));
        // Only the modern kits' added file remains; the classic one went when that mod was
        // switched off.
        Assert.Equal([Path.Combine(game, "data", "kits-modern.txt")], Directory.GetFiles(Path.Combine(game, "data"), "kits-*"));
    });

    [Fact]
    public Task AModDownloadIsPausedOnItsCardAndCancelledFromTheDownloadsPage() => UiThread.RunAsync(async () =>
    {
        await using var launcher = await Launcher.StartAsync();
        using var drive = new TempFolder();
        var dialogs = new Dialogs { CancelDownload = true };
        var (services, page, game) = await InstalledFootballAsync(launcher, drive, dialogs);
        var kits = Mod(page, ClassicKits);
        // The server holds each download after its first 40 bytes, leaving the mod part-way
        // through.
        launcher.Server.HoldDownloadsAfter = 40;
        page.ToggleModCommand.Execute(kits);
        await Launcher.UntilAsync(() => launcher.Server.HeldDownloads == 1 && kits is { Status: "در حال دانلود", OperationProgress: > 0 });

        // Toggling the card while it downloads pauses it; the detail reports that no mod files
        // were changed.
        await Launcher.RunAsync(page.ToggleModCommand, () => page.ModOperationDetail == "این بار تغییری در فایل‌های ماد ایجاد نشده است.", kits);
        await Launcher.UntilAsync(() => kits.Status == "متوقف شده");
        var partial = Path.Combine(game, "_internal", "mods", "401", "1.0", "football-2021-classic-kits.7z");
        // The partial archive keeps exactly the 40 bytes served before the hold, under
        // _internal/mods/<id>/<version> in the game folder.
        Assert.Equal(40, new FileInfo(partial).Length);
        // Releases the held request so it does not stay open when the server is disposed.
        launcher.Server.ReleaseDownloads();

        // A downloads page built on the same ProductOperations lists the paused mod; the callback
        // passed last does nothing here.
        using var queue = new DownloadsViewModel(services.ProductOperations, dialogs, _ => Task.CompletedTask);
        await Launcher.UntilAsync(() => queue.Items.Count == 1);
        Assert.Equal(("لباس‌های کلاسیک — فوتبال ۲۰۲۱", true), (queue.Items[0].Title, queue.Items[0].IsPaused));
        // CancelDownload = true in the dialogs confirms the cancel; the mod goes back to not
        // installed and its partial folder is deleted.
        await Launcher.RunAsync(queue.CancelCommand, () => queue.Items.Count == 0 && kits.Status == "نصب نشده", queue.Items[0]);
        Assert.False(Directory.Exists(Path.GetDirectoryName(partial)));
        Assert.False(File.Exists(Path.Combine(game, "data", "kits-classic.txt")));
    });

    [Fact]
    public Task AModWhoseDownloadFailsIsLeftPausedOnItsCardAndTheGameAsItWas() => UiThread.RunAsync(async () =>
    {
        await using var launcher = await Launcher.StartAsync();
        using var drive = new TempFolder();
        var (_, page, game) = await InstalledFootballAsync(launcher, drive, new Dialogs());
        var before = GameFiles(game);
        // The next two downloads of this archive arrive corrupted.
        launcher.Server.CorruptNextDownloads("football-2021-classic-kits.7z", copies: 2);
        var kits = Mod(page, ClassicKits);

        await Launcher.RunAsync(page.ToggleModCommand, () => page.OperationError != "", kits);
        // The failed mod is left paused with a resume action and not enabled, and the game files
        // keep their snapshot.
        Assert.Equal(("متوقف شده", "ادامه", false), (kits.Status, kits.ActionLabel, kits.IsEnabled));
        Assert.Equal(before, GameFiles(game));
    });

    /// <summary>Football 2021 downloaded and installed through its page, the page, and the game's folder.</summary>
    private static async Task<(LauncherServices Services, ProductDetailsViewModel Page, string Game)> InstalledFootballAsync(Launcher launcher, TempFolder drive, Dialogs dialogs)
    {
        // Sets the install location on the caller's Dialogs, which the tests keep using for later
        // answers.
        dialogs.InstallLocation = new InstallLocationChoice(drive.Path, null!);
        var services = launcher.Start();
        await Launcher.SignInAsync(services);
        var page = await InstallTests.DownloadAsync(services, Football, dialogs);
        await InstallTests.InstallAsync(page);
        return (services, page, Path.Combine(drive.Path, "RenriDex", "Football 2021"));
    }

    /// <summary>
    /// Single fails the test when the page lists no mod with the id, or more than one.
    /// </summary>
    private static ModItemViewModel Mod(ProductDetailsViewModel page, long id) => page.Mods.Single(mod => mod.Model.Id == id);

    /// <summary>
    /// Reads the expected text from the mod's Install folder copied beside the test binaries: the
    /// files the mod adds or replaces in the game.
    /// </summary>
    private static string ModContent(string mod, string file) => File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "content", "football-2021", "mods", mod, "Install", file));

    /// <summary>The game's files and their text, less what the launcher keeps in the folder (archives, mod packages, the mods' record).</summary>
    private static Dictionary<string, string> GameFiles(string game) => Directory.GetFiles(game, "*", SearchOption.AllDirectories)
        .Select(file => Path.GetRelativePath(game, file))
        .Where(file => !file.StartsWith("_internal") && !file.StartsWith("ModPackages") && file != "RenriDex.Mods.json")
        .ToDictionary(file => file, file => File.ReadAllText(Path.Combine(game, file)));
}
