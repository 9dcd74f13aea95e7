/*
 * Covers game updates through a product page. Every test installs football 2021 at 1.0.0 into a
 * temporary drive through InstalledAsync, then presses the page's smart action through RunAsync.
 * One press downloads the next update and the following press installs it, so the label alternates
 * between download and install, and the version shown moves only after an install. The tests check
 * the files in the install folder, the requests the server received, and what a new start of the
 * services reads back.
 */
using RenriDex.Core.Models;
using RenriDex.Infrastructure;
using RenriDex.Modules.ProductDetails;
using static RenriDex.Tests.ProductOperationsTests;

namespace RenriDex.Tests;

/// <summary>
/// Updating football 2021 through its page once its base 1.0.0 is installed: 1.1.0 (optional) and 1.2.0
/// (mandatory, with an option folder), listed newest first by the server and installed oldest first.
/// </summary>
public class UpdateTests
{
    /// <summary>
    /// Server id of football 2021, used for every page opened here.
    /// </summary>
    private const long Football = 102;

    [Fact]
    public Task TwoUpdatesDownloadAndInstallInTheirOrderAndTheVersionShownFollows() => UiThread.RunAsync(async () =>
    {
        await using var launcher = await Launcher.StartAsync();
        using var drive = new TempFolder();
        var (_, page, dialogs) = await InstalledAsync(launcher, drive);
        var folder = Path.Combine(drive.Path, "RenriDex", "Football 2021");
        Assert.Equal(("1.0.0", "دانلود نسخهٔ 1.1.0"), (page.DisplayVersion, page.SmartActionLabel));

        // This first press downloads 1.1.0, and the second press installs it.
        await RunAsync(page);
        Assert.Equal(("نصب نسخهٔ 1.1.0", "دانلود به‌روزرسانی کامل شد"), (page.SmartActionLabel, page.ProgressText));
        await RunAsync(page);
        Assert.Equal(("1.1.0", "نسخهٔ 1.1.0 نصب شد؛ نسخهٔ 1.2.0 آمادهٔ دریافت است.", "دانلود نسخهٔ 1.2.0"), (page.DisplayVersion, page.ProgressText, page.SmartActionLabel));
        Assert.Equal(Content("update-1.1.0", "data/teams.txt"), File.ReadAllText(Path.Combine(folder, "data", "teams.txt")));

        await RunAsync(page);
        await RunAsync(page);
        Assert.Equal(("1.2.0", "به‌روزرسانی با موفقیت نصب شد", "آماده اجرا", ""), (page.DisplayVersion, page.ProgressText, page.SmartActionLabel, page.OperationError));
        Assert.All(["readme.txt", "data/kits.txt"], file => Assert.Equal(Content("update-1.2.0", file), File.ReadAllText(Path.Combine(folder, file))));
        // The 1.2.0 install must leave the 1.1.0 copy of teams.txt in place.
        Assert.Equal(Content("update-1.1.0", "data/teams.txt"), File.ReadAllText(Path.Combine(folder, "data", "teams.txt")));
        // After the 1.2.0 install, neither its option folder nor the _temp folder is left in the
        // game's folder; the option file goes under the user's Documents instead.
        Assert.False(Directory.Exists(Path.Combine(folder, "option")) || Directory.Exists(Path.Combine(folder, "_temp")));
        var option = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Football 2021", "option.txt");
        Assert.Equal(Content("update-1.2.0", "option/Football 2021/option.txt"), File.ReadAllText(option));
        // A new start, signed in again, reads 1.2.0 back, so the installed version is saved and
        // not only held by this page.
        Assert.Equal("1.2.0", (await OpenAsync(launcher.Start(), Football, dialogs, signIn: true)).DisplayVersion);
    });

    [Fact]
    public Task AnUpdateDownloadPausesAndResumesWhereItStopped() => UiThread.RunAsync(async () =>
    {
        await using var launcher = await Launcher.StartAsync();
        using var drive = new TempFolder();
        var (_, page, _) = await InstalledAsync(launcher, drive);
        // The server stops each download after its first 40 bytes until ReleaseDownloads is
        // called.
        launcher.Server.HoldDownloadsAfter = 40;
        page.SmartActionCommand.Execute(null);
        await Launcher.UntilAsync(() => launcher.Server.HeldDownloads == 1 && page.ProgressText.StartsWith("40 بایت از"));
        Assert.Equal("در حال دانلود", page.SmartActionLabel);

        // Pressing the action during a download pauses it, and the label turns to resuming the
        // 1.1.0 download.
        await Launcher.RunAsync(page.SmartActionCommand, () => page.SmartActionLabel == "ادامهٔ دانلود نسخهٔ 1.1.0");
        Assert.Equal("دانلود به‌روزرسانی متوقف شد", page.ProgressText);
        launcher.Server.ReleaseDownloads();
        await RunAsync(page);
        Assert.Equal("نصب نسخهٔ 1.1.0", page.SmartActionLabel);
        // The last request asks for bytes from offset 40 on, so the download resumed where it
        // stopped instead of starting over.
        Assert.Equal("bytes=40-", launcher.Server.DownloadRequests[^1].Range);
    });

    [Fact]
    public Task AnInstalledUpdateIsReinstalledAndForgottenAfterConfirmation() => UiThread.RunAsync(async () =>
    {
        await using var launcher = await Launcher.StartAsync();
        using var drive = new TempFolder();
        var (services, page, dialogs) = await InstalledAsync(launcher, drive, onlyUpdate: "1.1.0");
        await RunAsync(page);
        await RunAsync(page);
        Assert.Equal(("1.1.0", "آماده اجرا", true), (page.DisplayVersion, page.SmartActionLabel, page.CanReinstallUpdate));

        // Reinstalled over a damaged file, from the archive kept after the first install.
        var readme = Path.Combine(drive.Path, "RenriDex", "Football 2021", "readme.txt");
        File.WriteAllText(readme, "damaged");
        var requests = launcher.Server.DownloadRequests.Count;
        // Without confirmation from the dialogs, the reinstall does nothing and the page stays
        // ready to run.
        page.ReinstallUpdateCommand.Execute(null);
        Assert.Equal("آماده اجرا", page.SmartActionLabel);
        dialogs.ReinstallUpdate = true;
        // Once confirmed, the reinstall only takes the page back to the install step for 1.1.0.
        await Launcher.RunAsync(page.ReinstallUpdateCommand, () => page.SmartActionLabel == "نصب نسخهٔ 1.1.0");
        await RunAsync(page);
        // No new download request was made for this install.
        Assert.Equal((requests, "آماده اجرا"), (launcher.Server.DownloadRequests.Count, page.SmartActionLabel));
        Assert.Equal(Content("update-1.1.0", "readme.txt"), File.ReadAllText(readme));

        page.ForgetUpdateCommand.Execute(null);
        Assert.Equal("1.1.0", page.DisplayVersion);
        dialogs.ForgetUpdate = true;
        page.ForgetUpdateCommand.Execute(null);
        Assert.Equal(("1.0.0", "دانلود نسخهٔ 1.1.0"), (page.DisplayVersion, page.SmartActionLabel));
        // A page opened again through the same services agrees, so the forgotten state is not kept
        // only in this page.
        Assert.Equal("دانلود نسخهٔ 1.1.0", (await OpenAsync(services, Football, dialogs)).SmartActionLabel);
    });

    [Fact]
    public Task AMandatoryUpdateStandsBeforeTheLaunchUntilItIsInstalledAlsoAfterANewStart() => UiThread.RunAsync(async () =>
    {
        await using var launcher = await Launcher.StartAsync();
        using var drive = new TempFolder();
        // Only the mandatory 1.2.0 update is offered here.
        var (services, page, dialogs) = await InstalledAsync(launcher, drive, onlyUpdate: "1.2.0");
        page.ShowUpdateDetailsCommand.Execute(page.LatestUpdate);
        Assert.Equal(("به‌روزرسانی موجود", "دانلود نسخهٔ 1.2.0", "اصلاحی و اجباری"), (page.StatusLabel, page.SmartActionLabel, page.SelectedUpdateReleaseType));

        // The game's action downloads the update; nothing is launched.
        await RunAsync(page);
        Assert.Equal(("نصب نسخهٔ 1.2.0", "", false), (page.SmartActionLabel, page.OperationError, services.ProductOperations.HasActiveLaunchSessions));
        // Disposing the page and the services ends this run of the program before the update is
        // installed.
        page.Dispose();
        services.Dispose();

        // A new start finds the downloaded 1.2.0 still waiting and offers its install at once.
        var next = await OpenAsync(launcher.Start(), Football, dialogs, signIn: true);
        Assert.Equal("نصب نسخهٔ 1.2.0", next.SmartActionLabel);
        await RunAsync(next);
        Assert.Equal(("آماده اجرا", "1.2.0", ""), (next.SmartActionLabel, next.DisplayVersion, next.OperationError));
    });

    [Fact]
    public Task ADamagedUpdateArchiveRollsBackAndLeavesTheProductAsItWas() => UiThread.RunAsync(async () =>
    {
        await using var launcher = await Launcher.StartAsync();
        const string archive = "football-2021-update-1.1.0.7z";
        // Flips every bit of one byte in the stored update archive and hands the changed bytes
        // back to the server.
        var damaged = File.ReadAllBytes(Path.Combine(launcher.Server.PackageFolder, archive));
        damaged[34] ^= 0xFF; // in the packed data: 7-Zip finds the extracted file's CRC wrong
        launcher.Server.ChangePackageFile(archive, damaged);
        using var drive = new TempFolder();
        var (_, page, _) = await InstalledAsync(launcher, drive);
        var folder = Path.Combine(drive.Path, "RenriDex", "Football 2021");
        // The install folder's files and contents before the update, compared again after the
        // failed install.
        var before = Snapshot(folder);

        await RunAsync(page);
        await RunAsync(page);
        Assert.Equal($"7-Zip فایل {archive} را باز نکرد (کد 2)؛ بستهٔ به‌روزرسانی آسیب دیده است و بازی دست نخورد.", page.OperationError);
        Assert.Equal(before, Snapshot(folder));
        // The downloaded update stays, so the next action retries the install rather than the
        // download.
        Assert.Equal(("1.0.0", "نصب نسخهٔ 1.1.0"), (page.DisplayVersion, page.SmartActionLabel));
    });

    /// <summary>A new start of the program, signed in, with football 2021 downloaded and installed on the drive through its page (the server offering only the one update given).</summary>
    private static async Task<(LauncherServices Services, ProductDetailsViewModel Page, Dialogs Dialogs)> InstalledAsync(Launcher launcher, TempFolder drive, string? onlyUpdate = null)
    {
        // Edits the server's catalogue before Start, so the new services see the change. With
        // onlyUpdate null the condition is never true and nothing is removed; with onlyUpdate
        // "1.1.0", the 1.2.0 entry is removed.
        launcher.Server.Data.Products.Single(product => product.Id == Football).Updates.RemoveAll(update => onlyUpdate is not null && (string)update["version"]! != onlyUpdate);
        var dialogs = new Dialogs { InstallLocation = new InstallLocationChoice(drive.Path, null!) };
        var services = launcher.Start();
        await Launcher.SignInAsync(services);
        // Downloads the base game through its page and installs it, leaving that same page open
        // for the test.
        var page = await InstallTests.DownloadAsync(services, Football, dialogs);
        await InstallTests.InstallAsync(page);
        return (services, page, dialogs);
    }

    /// <summary>Presses the page's main action and waits until what it started has ended.</summary>
    private static Task RunAsync(ProductDetailsViewModel page) => Launcher.RunAsync(page.SmartActionCommand, () => !page.IsProgressVisible);

    /// <summary>
    /// Reads the expected content of one file of one update from the content folder copied beside
    /// the test assembly.
    /// </summary>
    private static string Content(string folder, string file) => File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "content", "football-2021", folder, file));

    /// <summary>The install folder's files (the downloaded archives aside) with their contents.</summary>
    private static string[] Snapshot(string folder) => Directory.GetFiles(folder, "*", SearchOption.AllDirectories)
        .Select(file => Path.GetRelativePath(folder, file))
        .Where(file => !file.StartsWith("_internal", StringComparison.Ordinal))
        .Order()
        .Select(file => file + ": " + File.ReadAllText(Path.Combine(folder, file)))
        .ToArray();
}
