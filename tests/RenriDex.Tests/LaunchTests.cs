/*
 * Tests launching an installed game from its product page: each test starts a fresh server and
 * services, signs in, downloads and installs a product into a temp drive, then presses the page's
 * smart action and reads what the launched program wrote beside its executable. StandInGame links
 * the two sides. LaunchAsync clears the old .run.txt and .exit files, runs the command and waits
 * for a four-line record (arguments, working folder, cores, process id). ExitAsync writes the
 * .exit file and waits for the shell to drop HasRunningGame. A launch is followed by an exit or a
 * stop before the next launch of the same game, since a second press while it runs is refused.
 */
using System.Diagnostics;
using RenriDex.Core.Models;
using RenriDex.Modules.ProductDetails;
using static RenriDex.Tests.InstallTests;
using static RenriDex.Tests.ProductOperationsTests;

namespace RenriDex.Tests;

/// <summary>
/// Launching an installed game from its page (the stand-in game the stand-in server packs under the game's names):
/// the champions edition, football 2021 (with its settings program) and street league (a protected game).
/// </summary>
public class LaunchTests
{
    /// <summary>
    /// Product ids in the server's data; Football and Champions are also the ids the library lists
    /// for the signed-in player.
    /// </summary>
    private const long StreetLeague = 101;
    private const long Football = 102;
    private const long Champions = 104;
    /// <summary>
    /// The smart action's label once a game is installed and not running; tests compare it after
    /// each exit to show the page has returned to that state.
    /// </summary>
    private const string ReadyToRun = "آماده اجرا";

    [Fact]
    public Task AnInstalledGameRunsOnTheChosenCoresOrOnAllAndThePageIsReadyToRunItAgainWhenItExits() => UiThread.RunAsync(async () =>
    {
        await using var launcher = await Launcher.StartAsync();
        using var drive = new TempFolder();
        // Cores = [0] is the manual choice the test expects ConfigureManualCpuCommand to take
        // below; InstallLocation puts the install under the temp drive, so the game lands in
        // drive/RenriDex/Champions Edition.
        var dialogs = new Dialogs { InstallLocation = new InstallLocationChoice(drive.Path, null!), Cores = [0] };
        var services = launcher.Start();
        var shell = await Launcher.SignInAsync(services);
        var page = await DownloadAsync(services, Champions, dialogs);
        await InstallAsync(page);
        var folder = Path.Combine(drive.Path, "RenriDex", "Champions Edition");
        var game = new StandInGame(folder, "Champions.exe");
        // Lists the cores set in this process's affinity mask, comma-separated as the game records
        // them: a mask of 0b1011 has bits 0, 1 and 3 set and gives "0,1,3"; only the 64 bits of
        // the long mask are checked.
        var allCores = string.Join(',', Enumerable.Range(0, 64).Where(core => (Process.GetCurrentProcess().ProcessorAffinity & (1L << core)) != 0));

        // With the CPU fix on the core the user chose: the game runs from its folder with its arguments, on that core.
        page.IsCpuFixEnabled = true;
        page.ConfigureManualCpuCommand.Execute(null);
        // The record's first three lines are arguments, working folder and cores; the fourth, the
        // process id, differs on each run, so it is sliced off.
        Assert.Equal(new[] { "-lang fa -windowed", folder, "0" }, (await game.LaunchAsync(page, cores: "0"))[..3]);
        Assert.True(shell.HasRunningGame);
        // A second press while the game runs must not start another copy; the wait ends once the
        // page reports the refusal.
        await Launcher.RunAsync(page.SmartActionCommand, () => page.OperationError != "");
        Assert.Equal("این بازی هم‌اکنون در حال اجراست.", page.OperationError);
        await game.ExitAsync(shell);
        Assert.Equal(ReadyToRun, page.SmartActionLabel);

        // Without the CPU fix it runs on every core the launcher may use; with it and no chosen cores, on the
        // automatic choice: one thread of each performance core, here every core (each is a core of its own).
        page.IsCpuFixEnabled = false;
        // Passing allCores makes LaunchAsync wait for a record whose core line equals the whole
        // affinity list, so a run still pinned to core 0 alone would fail the wait.
        await game.LaunchAsync(page, allCores);
        await game.ExitAsync(shell);
        // Emptying the cores and running the manual choice again leaves no chosen cores, so the
        // next launch with IsCpuFixEnabled is expected to take the automatic choice.
        dialogs.Cores = [];
        page.ConfigureManualCpuCommand.Execute(null);
        page.IsCpuFixEnabled = true;
        await game.LaunchAsync(page, allCores);
        await game.ExitAsync(shell);
        Assert.Equal(("", ReadyToRun), (page.OperationError, page.SmartActionLabel));
    });

    [Fact]
    public Task SigningOutOrClosingTheLauncherWhileAGameRunsStopsTheGame() => UiThread.RunAsync(async () =>
    {
        await using var launcher = await Launcher.StartAsync();
        using var drive = new TempFolder();
        var dialogs = new Dialogs { InstallLocation = new InstallLocationChoice(drive.Path, null!) };
        var services = launcher.Start();
        var shell = await Launcher.SignInAsync(services);
        var page = await DownloadAsync(services, Champions, dialogs);
        await InstallAsync(page);
        var game = new StandInGame(Path.Combine(drive.Path, "RenriDex", "Champions Edition"), "Champions.exe");

        // The record's fourth line is the game's process id; keeping it lets the test check the
        // process itself, not only the shell's flag.
        var running = int.Parse((await game.LaunchAsync(page))[3]);
        // Waits for both the signed-out state and the end of the busy state, so the logout has
        // completed before the process is checked.
        await Launcher.RunAsync(shell.LogoutCommand, () => !shell.IsAuthenticated && !shell.IsBusy);
        Assert.False(IsRunning(running));
        Assert.False(shell.HasRunningGame);

        // Closing: the window warns while HasRunningGame, and the app stops the launch sessions as it exits.
        shell = await Launcher.SignInAsync(services);
        // The new sign-in builds a new shell, so the game is launched from a freshly opened page
        // of that start.
        running = int.Parse((await game.LaunchAsync(await OpenAsync(services, Champions, dialogs)))[3]);
        Assert.True(shell.HasRunningGame);
        await services.ProductOperations.StopAllLaunchSessionsAsync();
        Assert.False(IsRunning(running));
        Assert.False(shell.HasRunningGame);
    });

    [Fact]
    public Task ALaunchIsRefusedWhileANewReleaseOrAMandatoryUpdatePublishedSinceThePageWasShownIsNotInstalled() => UiThread.RunAsync(async () =>
    {
        await using var launcher = await Launcher.StartAsync();
        using var drive = new TempFolder();
        var services = launcher.Start();
        var shell = await Launcher.SignInAsync(services);
        // Edits the server's own product data in place; the changes show in what the server
        // answers from then on.
        var football = launcher.Server.Data.Products.Single(product => product.Id == Football);
        var updates = football.Updates.ToList();
        // With the updates cleared before the download, the install has no update pending and the
        // first check ends at ReadyToRun.
        football.Updates.Clear();
        var page = await DownloadAsync(services, Football, new Dialogs { InstallLocation = new InstallLocationChoice(drive.Path, null!) });
        await InstallAsync(page);
        Assert.Equal(ReadyToRun, page.SmartActionLabel);

        // Changing the manifest id after the page was shown makes the server publish a release the
        // install lacks, and the smart action must refuse.
        football.Manifest["manifest_id"] = "football-2021-r4";
        await Launcher.RunAsync(page.SmartActionCommand, () => page.OperationError != "");
        Assert.Equal("نسخهٔ تازه‌ای از این محصول منتشر شده است؛ ابتدا آن را به‌روزرسانی کنید.", page.OperationError);

        // Restoring the manifest id and the updates leaves the release current but puts back an
        // update that is not installed, and the refusal now names it.
        football.Manifest["manifest_id"] = "football-2021-r3";
        football.Updates.AddRange(updates);
        // The earlier error is still on the page, so the wait looks for the start of the update
        // message rather than any non-empty error.
        await Launcher.RunAsync(page.SmartActionCommand, () => page.OperationError.StartsWith("برای"));
        Assert.Equal("برای اجرای بازی «لباس‌های فصل جدید» با شمارهٔ «1.2.0» را نصب کنید.", page.OperationError);
        // An empty record shows the executable never started.
        Assert.Empty(new StandInGame(Path.Combine(drive.Path, "RenriDex", "Football 2021"), "Football2021.exe").Record);
        Assert.False(shell.HasRunningGame);
    });

    [Fact]
    public Task TheGameSettingsProgramOpensFromTheInstallFolder() => UiThread.RunAsync(async () =>
    {
        await using var launcher = await Launcher.StartAsync();
        using var drive = new TempFolder();
        var dialogs = new Dialogs { InstallLocation = new InstallLocationChoice(drive.Path, null!) };
        var services = launcher.Start();
        await Launcher.SignInAsync(services);
        await InstallAsync(await DownloadAsync(services, Football, dialogs));
        // Installs through one page, then opens a fresh page for the same product, which must see
        // the installed state.
        var page = await OpenAsync(services, Football, dialogs);
        var folder = Path.Combine(drive.Path, "RenriDex", "Football 2021");
        var settings = new StandInGame(folder, "Settings.exe");

        Assert.True(page.CanOpenGameSettings);
        page.OpenGameSettingsCommand.Execute(null);
        // The settings program writes the same four-line record; its first line, the arguments, is
        // empty.
        await Launcher.UntilAsync(() => settings.Record.Length == 4);
        Assert.Equal(new[] { "", folder }, settings.Record[..2]);
        Assert.Equal("", page.OperationError);
        // Writing the .exit file lets the settings program end, so it does not outlive the test.
        File.WriteAllText(settings.Path + ".exit", "0");
    });

    [Fact]
    public Task AProtectedGameIsRefusedBeforeItStartsWhileItsGateLibraryIsNoTrustedBuild() => UiThread.RunAsync(async () =>
    {
        await using var launcher = await Launcher.StartAsync();
        using var drive = new TempFolder();
        var dialogs = new Dialogs { InstallLocation = new InstallLocationChoice(drive.Path, null!) };
        var services = launcher.Start();
        var shell = await Launcher.SignInAsync(services);
        // The first page is opened before the product is owned; its smart action runs until the
        // product content shows, and only then is the game downloaded through a second page.
        var free = await OpenAsync(services, StreetLeague, dialogs);
        await Launcher.RunAsync(free.SmartActionCommand, () => free.IsProductContentVisible);
        var page = await DownloadAsync(services, StreetLeague, dialogs);
        await InstallAsync(page);

        await Launcher.RunAsync(page.SmartActionCommand, () => page.OperationError != "");
        Assert.Equal("فایل راه‌انداز محافظت‌شده بازی تغییر کرده است؛ بازی را از طریق لانچر تعمیر کنید.", page.OperationError);
        Assert.Empty(new StandInGame(Path.Combine(drive.Path, "RenriDex", "Street League"), "StreetLeague.exe").Record);
        Assert.False(shell.HasRunningGame);
    });

    /// <summary>
    /// Process.GetProcessById throws ArgumentException when no process has the id, which counts as
    /// not running; a process that is found but has exited also answers false.
    /// </summary>
    private static bool IsRunning(int processId)
    {
        try
        {
            using var process = Process.GetProcessById(processId);
            return !process.HasExited;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    /// <summary>The stand-in game installed under a name: what it noted of its run (arguments, folder, cores, process id).</summary>
    private sealed record StandInGame(string Folder, string Name)
    {
        public string Path => System.IO.Path.Combine(Folder, Name);

        /// <summary>
        /// Lines the program wrote when it started, or an empty array before any run; tests use the
        /// empty case to show a launch never began.
        /// </summary>
        public string[] Record => File.Exists(Path + ".run.txt") ? File.ReadAllLines(Path + ".run.txt") : [];

        /// <summary>Starts the game from its page and waits until it runs (on the given cores).</summary>
        public async Task<string[]> LaunchAsync(ProductDetailsViewModel page, string? cores = null)
        {
            // Clears the last run's record and exit signal first, so an old four-line record
            // cannot end the wait and an old .exit file cannot stop the new run; File.Delete does
            // nothing for a missing file.
            File.Delete(Path + ".run.txt");
            File.Delete(Path + ".exit");
            // && binds tighter than ||: the wait ends on a complete four-line record whose core
            // line matches cores (any cores when null), or on any page error, which the next
            // assertion turns into a failure.
            await Launcher.RunAsync(page.SmartActionCommand, () => Record is [_, _, var running, _] && (cores is null || running == cores) || page.OperationError != "");
            Assert.Equal("", page.OperationError);
            return Record;
        }

        /// <summary>Tells the game to exit and waits until the launcher has seen it go.</summary>
        public async Task ExitAsync(RenriDex.Modules.Shell.MainWindowViewModel shell)
        {
            // The program reads this file to exit; the test then waits for the launcher's
            // HasRunningGame to fall, not just for the process to end.
            File.WriteAllText(Path + ".exit", "3");
            await Launcher.UntilAsync(() => !shell.HasRunningGame);
        }
    }
}
