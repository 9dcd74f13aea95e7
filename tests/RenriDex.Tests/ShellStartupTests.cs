using RenriDex.Infrastructure.Runtime;

namespace RenriDex.Tests;

public class ShellStartupTests
{
    [Fact]
    public async Task StartUpReadsTheBootstrapAndShowsTheUpdateAndNetworkNotices()
    {
        await using var launcher = await Launcher.StartAsync();
        launcher.Server.Data.Network.Warning = "به نظر می‌رسد از خارج از ایران وصل شده‌اید.";
        var shell = Launcher.Shell(launcher.Start(appVersion: "1.0.0"));

        await shell.InitializeAsync();

        Assert.False(shell.IsInitializing);
        Assert.True(shell.IsLauncherUpdateAvailable);
        Assert.True(shell.IsLauncherUpdateDialogOpen);
        Assert.False(shell.IsLauncherUpdateMandatory);
        Assert.Equal(launcher.Server.Data.Network.Warning, shell.VpnWarningText);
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
        Assert.StartsWith("offline-license-refused:", firstStart.Authentication.LastOfflineLicenseError);

        var nextStart = launcher.Start();
        await launcher.Server.DisposeAsync();
        var shell = Launcher.Shell(nextStart);
        await shell.InitializeAsync();

        Assert.False(shell.IsAuthenticated);
        Assert.Equal("سرور در دسترس نیست", shell.ServerStatusText);
        Assert.StartsWith("سرور در دسترس نیست", shell.LoginError);
        var offline = await nextStart.Authentication.SwitchToOfflineAsync();
        Assert.Equal("offline-license-unavailable", offline!.ErrorCode);
        Assert.Equal("مجوز آفلاین معتبر برای ورود وجود ندارد.", offline.Message);
    }
}
