/*
 * Covers the shell's start-up against the test server. The cases are reading the bootstrap with
 * its update and network notices, maintenance and blocked-network states, falling back when the
 * server is gone or slow, and returning to sign-in when the server drops a session. Each test
 * first sets the server's data or delay, then calls InitializeAsync or a shell command.
 */
using RenriDex.Infrastructure.Runtime;

namespace RenriDex.Tests;

public class ShellStartupTests
{
    [Fact]
    public async Task StartUpReadsTheBootstrapAndShowsTheUpdateAndNetworkNotices()
    {
        await using var launcher = await Launcher.StartAsync();
        launcher.Server.Data.Network.Warning = "به نظر می‌رسد از خارج از ایران وصل شده‌اید.";
        // The test expects an optional update dialog for the app version given here.
        var shell = Launcher.Shell(launcher.Start(appVersion: "1.0.0"));

        await shell.InitializeAsync();

        Assert.False(shell.IsInitializing);
        Assert.True(shell.IsLauncherUpdateAvailable);
        Assert.True(shell.IsLauncherUpdateDialogOpen);
        Assert.False(shell.IsLauncherUpdateMandatory);
        Assert.Equal(launcher.Server.Data.Network.Warning, shell.VpnWarningText);
        // DownloadMaxConnections is static, so the checked value is shared across the whole
        // process rather than held by this shell.
        Assert.Equal(4, LaravelProductOperationService.DownloadMaxConnections);
        Assert.False(shell.IsAuthenticated);
    }

    [Fact]
    public async Task MaintenanceClosesSignInAndABlockedNetworkShowsTheServerMessage()
    {
        await using var launcher = await Launcher.StartAsync();
        launcher.Server.Data.Maintenance.Enabled = true;
        launcher.Server.Data.Network.Blocked = true;
        var shell = Launcher.Shell(launcher.Start());
        // Credentials are filled in so that the disabled login command cannot be put down to empty
        // fields.
        shell.Login = "player";
        shell.Password = "renri-pass-1";

        await shell.InitializeAsync();

        Assert.Equal("شبکه غیرمجاز", shell.ServerStatusText);
        Assert.Equal(launcher.Server.Data.Maintenance.Message, shell.LoginError);
        Assert.False(shell.IsLauncherAccessAllowed);
        Assert.False(shell.LoginCommand.CanExecute(null));
    }

    [Fact]
    public async Task UnreachableServerTriesTheOfflineLicenceWhichTheLicenceCheckRefuses()
    {
        await using var launcher = await Launcher.StartAsync();
        var firstStart = launcher.Start();
        var signIn = await firstStart.Authentication.LoginAsync("player", "renri-pass-1");
        Assert.True(signIn.Succeeded);
        Assert.Equal("ورود با موفقیت انجام شد.", signIn.Message);
        // Sign-in succeeds even though the offline licence request was refused; the refusal is
        // kept on the authentication service.
        Assert.StartsWith("offline-license-refused:", firstStart.Authentication.LastOfflineLicenseError);

        // These services are created before the server goes down, and the shell starts on them
        // afterwards.
        var nextStart = launcher.Start();
        await launcher.Server.DisposeAsync();
        var shell = Launcher.Shell(nextStart);
        await shell.InitializeAsync();

        Assert.False(shell.IsAuthenticated);
        Assert.Equal("سرور در دسترس نیست", shell.ServerStatusText);
        Assert.StartsWith("سرور در دسترس نیست", shell.LoginError);
        // Asking for offline mode afterwards finds no usable licence.
        var offline = await nextStart.Authentication.SwitchToOfflineAsync();
        Assert.Equal("offline-license-unavailable", offline!.ErrorCode);
        Assert.Equal("مجوز آفلاین معتبر برای ورود وجود ندارد.", offline.Message);
    }

    [Fact]
    public async Task WhileTheServerIsSlowRetryStartsAgainAndOfflineTriesTheLocalAccount()
    {
        await using var launcher = await Launcher.StartAsync();
        launcher.Server.BootstrapDelay = TimeSpan.FromSeconds(5);
        var shell = Launcher.Shell(launcher.Start());

        // The start-up waits on the bootstrap when InitializeAsync returns.
        var startup = shell.InitializeAsync();
        // The delay is cleared before the retry, so the retried bootstrap answers at once.
        launcher.Server.BootstrapDelay = TimeSpan.Zero;
        shell.RetryStartupCommand.Execute(null);
        // WaitAsync throws if start-up has not finished within 4 seconds, which is less than the
        // first 5-second delay. Finishing in time shows that the retry ended the first wait.
        await startup.WaitAsync(TimeSpan.FromSeconds(4));
        Assert.False(shell.IsInitializing);
        Assert.Equal("آفلاین", shell.ServerStatusText);
        Assert.True(shell.IsLauncherAccessAllowed);

        var offlineShell = Launcher.Shell(launcher.Start());
        launcher.Server.BootstrapDelay = TimeSpan.FromSeconds(5);
        startup = offlineShell.InitializeAsync();
        // Offline start-up is chosen while the bootstrap is still held back, and it too must end
        // the wait within 4 seconds.
        offlineShell.UseOfflineStartupCommand.Execute(null);
        await startup.WaitAsync(TimeSpan.FromSeconds(4));
        Assert.False(offlineShell.IsAuthenticated);
        Assert.StartsWith("زمان اتصال به سرور تمام شد", offlineShell.LoginError);
    }

    [Fact]
    public async Task ASessionTheServerNoLongerAcceptsSendsTheShellBackToSignIn()
    {
        await using var launcher = await Launcher.StartAsync();
        var services = launcher.Start();
        Assert.True((await services.Authentication.LoginAsync("player", "renri-pass-1")).Succeeded);
        var shell = Launcher.Shell(services);
        await shell.InitializeAsync();
        Assert.True(shell.IsAuthenticated);

        // The server stops accepting existing sessions; the refresh that follows runs into this,
        // and the shell signs out.
        launcher.Server.ExpireSessions();
        await Launcher.RunAsync(shell.RefreshLauncherCommand, () => !shell.IsRefreshingConnection);

        Assert.False(shell.IsAuthenticated);
    }
}
