/*
 * Tests the launcher's self-update through the shell. Each test installs launcher 1.0.0 with its
 * updater into a scratch folder, has the server offer its release signed with the class's RSA key,
 * with another key or not at all, and drives the shell's install command. The service gets the
 * pinned public key, the install folder, the executable name and a process id to wait for. A
 * release that passes the checks goes to the updater, which logs under UpdateRoot, replaces the
 * install and relaunches it.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using RenriDex.Infrastructure.Runtime;

namespace RenriDex.Tests;

// The launcher's self-update through the shell, against the stand-in's release (the stand-in launcher at 1.1.0),
// signed with the test's own key: the launcher is installed in a scratch folder and is a short-lived process.
public sealed class LauncherUpdateTests : ScratchInstall
{
    /// <summary>
    /// A file in the service's update folder; its absence after a refused release shows the updater
    /// never ran.
    /// </summary>
    private static string UpdaterLog => Path.Combine(LauncherUpdateService.UpdateRoot, "updater.log");

    [Fact]
    public Task TheOfferedUpdateDownloadsAndTheUpdaterInstallsItAndRelaunchesTheLauncher() => UiThread.RunAsync(async () =>
    {
        await using var launcher = await Launcher.StartAsync();
        // Signs the release with the key whose public half OfferedUpdateAsync pins, so the
        // signature check passes.
        launcher.Server.SignLauncherRelease(_key);
        var shell = await OfferedUpdateAsync(launcher);
        var statuses = new List<string>();
        // Collects every status text the shell reports, since the download's progress texts are
        // replaced before the test could read them.
        shell.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(shell.LauncherUpdateStatus)) statuses.Add(shell.LauncherUpdateStatus); };
        var installerStarted = false;
        shell.LauncherUpdateInstallerStarted += () => installerStarted = true;

        await Launcher.RunAsync(shell.InstallLauncherUpdateCommand, () => installerStarted);

        // At least one status during the download must be a progress text; the final status is the
        // one kept while the updater runs.
        Assert.Contains(statuses, status => status.Contains(" از ") && status.EndsWith("/ثانیه"));
        Assert.Equal("در حال اجرای بروزرسانی...", shell.LauncherUpdateStatus);
        // The updater runs as a process of its own, so the test polls its log, with a 30-second
        // limit, until the relaunched launcher has started.
        await Launcher.UntilAsync(() => File.Exists(UpdaterLog) && File.ReadAllText(UpdaterLog).Contains("Launcher started."), 30_000);
        Assert.Contains("Launcher update 1.1.0 installed.", File.ReadAllText(UpdaterLog));
        Assert.Equal(new Version(1, 1, 0, 0), InstalledVersion());
        // The relaunched launcher noted its version and the --updated argument in launched.txt in
        // the install folder.
        Assert.Contains("1.1.0.0 --updated", File.ReadAllText(Path.Combine(Install, "launched.txt")));
    });

    [Theory]
    [InlineData("sha256", "فایل دانلودشده بروزرسانی با نسخه منتشرشده یکی نیست (SHA-256 مطابقت ندارد).")]
    [InlineData("unsigned", "این نسخه لانچر امضا ندارد و نصب نمی‌شود.")]
    [InlineData("other key", "امضای فایل بروزرسانی تأیید نشد.")]
    public Task AReleaseThatDoesNotMatchIsRefusedAndTheUpdaterIsNotStarted(string fault, string message) => UiThread.RunAsync(async () =>
    {
        await using var launcher = await Launcher.StartAsync();
        using var otherKey = RSA.Create(2048);
        // "unsigned" leaves the release unsigned, "other key" signs with a key the service does
        // not pin, and "sha256" signs with the pinned key but then replaces the published hash
        // with one the file is expected not to match.
        if (fault != "unsigned") launcher.Server.SignLauncherRelease(fault == "other key" ? otherKey : _key);
        if (fault == "sha256") launcher.Server.Data.Release["sha256"] = new string('0', 64);
        var shell = await OfferedUpdateAsync(launcher);
        var installerStarted = false;
        shell.LauncherUpdateInstallerStarted += () => installerStarted = true;

        await Launcher.RunAsync(shell.InstallLauncherUpdateCommand, () => !shell.IsLauncherUpdateDownloading);

        Assert.Equal(message + " می‌توانی از نصب کامل برای این نسخه استفاده کنی.", shell.LauncherUpdateStatus);
        Assert.True(shell.IsLauncherUpdateDialogOpen);
        Assert.False(installerStarted);
        // Neither an updater log nor a leftover download may remain, so a refused file has been
        // deleted.
        Assert.False(File.Exists(UpdaterLog));
        Assert.Empty(Directory.GetFiles(Path.Combine(LauncherUpdateService.UpdateRoot, "downloads")));
    });

    [Fact]
    public async Task AMandatoryUpdateBlocksTheLauncherWhileAnOptionalOneCanBeDismissed()
    {
        await using var launcher = await Launcher.StartAsync();
        // 0.9.0 gets a mandatory offer and 1.0.0 an optional one from the same release; each pass
        // starts its own services.
        foreach (var (version, mandatory) in new[] { ("0.9.0", true), ("1.0.0", false) })
        {
            var shell = Launcher.Shell(launcher.Start(version));
            await shell.InitializeAsync();
            shell.Login = "player";
            shell.Password = "renri-pass-1";

            // Dismissing must close only the optional offer; a mandatory one stays open and keeps
            // LoginCommand disabled, while installing stays possible in both cases.
            shell.DismissLauncherUpdateCommand.Execute(null);

            Assert.Equal(mandatory, shell.IsLauncherUpdateMandatory);
            Assert.Equal(mandatory, shell.IsLauncherUpdateDialogOpen);
            Assert.Equal(!mandatory, shell.LoginCommand.CanExecute(null));
            Assert.True(shell.InstallLauncherUpdateCommand.CanExecute(null));
        }
    }

    /// <summary>
    /// The shell of launcher 1.0.0, installed in the scratch folder with the updater beside it, offered the release;
    /// the launcher's process, which the updater waits for, is one that exits at once.
    /// </summary>
    private async Task<Modules.Shell.MainWindowViewModel> OfferedUpdateAsync(Launcher launcher)
    {
        // dotnet --version exits at once, giving a real process id the updater can wait for
        // without delay; the id passed on stays valid after this Process object is disposed.
        using var launcherProcess = Process.Start("dotnet", "--version");
        InstallLauncher("1.0.0", Directory.GetFiles(AppContext.BaseDirectory, "RenriDex.Updater*"));
        var shell = Launcher.Shell(launcher.Start("1.0.0", new LauncherUpdateService(PublicKey(), Install, Executable, launcherProcess.Id)));
        await shell.InitializeAsync();
        Assert.True(shell.IsLauncherUpdateDialogOpen);
        return shell;
    }
}
