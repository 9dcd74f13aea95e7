/*
 * Exercises sign-in through the shell and through the authentication service: password, SMS code
 * and device-transfer logins, and a saved session restored on the next launcher.Start(). Each
 * launcher.Start() gives a fresh set of services over the same launcher, so what one start saves
 * is what the next start restores. The last test needs no launcher and checks OfflineLicenseStore
 * on its own.
 */
using System.Security.Cryptography;
using RenriDex.Core.Models;
using RenriDex.Infrastructure.Auth;

namespace RenriDex.Tests;

public class SignInTests
{
    [Fact]
    public async Task PasswordSignInShowsAWrongPasswordAndSignsInWithTheRightOne()
    {
        await using var launcher = await Launcher.StartAsync();
        var shell = Launcher.Shell(launcher.Start());
        await shell.InitializeAsync();
        shell.Login = "player";
        shell.Password = "wrong-password";

        await Launcher.RunAsync(shell.LoginCommand, () => !shell.IsBusy);
        // A refused password leaves the shell signed out with the message in LoginError, and the
        // same shell can try again.
        Assert.Equal("نام کاربری یا کلمه عبور نادرست است.", shell.LoginError);

        shell.Password = "renri-pass-1";
        await Launcher.RunAsync(shell.LoginCommand, () => !shell.IsBusy);
        Assert.True(shell.IsAuthenticated);
        Assert.Equal("سارا احمدی", shell.UserDisplayName);
        Assert.False(shell.IsOfflineSession);
    }

    [Fact]
    public async Task AccountAtItsDeviceLimitMovesToThisDeviceWithTheTransferCode()
    {
        await using var launcher = await Launcher.StartAsync();
        // One extra registered device fills the account's device list, so the next login from this
        // machine asks for a transfer code.
        launcher.Server.Data.Users[0].Devices.Add("previous-pc");
        var shell = Launcher.Shell(launcher.Start());
        await shell.InitializeAsync();
        shell.Login = "player";
        shell.Password = "renri-pass-1";

        await Launcher.RunAsync(shell.LoginCommand, () => !shell.IsBusy);
        Assert.True(shell.IsDeviceTransferRequired);
        // With the transfer step pending and no code set yet, the login command is disabled.
        Assert.False(shell.LoginCommand.CanExecute(null));

        shell.DeviceTransferCode = "000000";
        await Launcher.RunAsync(shell.LoginCommand, () => !shell.IsBusy);
        Assert.Equal("کد انتقال دستگاه نامعتبر است.", shell.LoginError);

        shell.DeviceTransferCode = "482913";
        await Launcher.RunAsync(shell.LoginCommand, () => !shell.IsBusy);
        Assert.True(shell.IsAuthenticated);
    }

    [Fact]
    public async Task SmsSignInSendsACodeRefusesAWrongOneAndSignsInWithIt()
    {
        await using var launcher = await Launcher.StartAsync();
        var shell = Launcher.Shell(launcher.Start());
        await shell.InitializeAsync();
        shell.UseSmsLoginCommand.Execute(null);
        shell.Login = "09120000001";

        await Launcher.RunAsync(shell.RequestLoginOtpCommand, () => !shell.IsBusy);
        Assert.True(shell.IsSmsOtpRequested);
        Assert.Equal("کد ورود ارسال شد. تا 2 دقیقه اعتبار دارد.", shell.SmsLoginStatus);
        // The server records the code it sent, and the test reads it back to sign in.
        var code = launcher.Server.LastOtp!;

        // Picks a code certain to differ from the real one: if the server happened to send 000000,
        // 111111 is used instead.
        shell.LoginOtpCode = code == "000000" ? "111111" : "000000";
        await Launcher.RunAsync(shell.VerifyLoginOtpCommand, () => !shell.IsBusy);
        Assert.Equal("کد ورود نادرست است یا منقضی شده است.", shell.LoginError);

        shell.LoginOtpCode = code;
        await Launcher.RunAsync(shell.VerifyLoginOtpCommand, () => !shell.IsBusy);
        Assert.True(shell.IsAuthenticated);
    }

    [Fact]
    public async Task SavedSessionIsRestoredOnTheNextStartRefreshedAndClearedBySignOut()
    {
        await using var launcher = await Launcher.StartAsync();
        // Signs in straight through the service of one start, with no shell, so only the saved
        // session carries over to the next start.
        Assert.True((await launcher.Start().Authentication.LoginAsync("player", "renri-pass-1")).Succeeded);

        var shell = Launcher.Shell(launcher.Start());
        await shell.InitializeAsync();
        Assert.True(shell.IsAuthenticated);
        Assert.Equal("متصل", shell.ServerStatusText);

        await Launcher.RunAsync(shell.RefreshLauncherCommand, () => !shell.IsRefreshingConnection);
        Assert.True(shell.IsAuthenticated);

        await Launcher.RunAsync(shell.LogoutCommand, () => !shell.IsAuthenticated && !shell.IsBusy);
        // A fresh start after sign-out finds no saved session to restore.
        var afterSignOut = Launcher.Shell(launcher.Start());
        await afterSignOut.InitializeAsync();
        Assert.False(afterSignOut.IsAuthenticated);
    }

    // The client gives up on the licence call after its 30 s timeout, so this test takes that long.
    [Fact]
    public async Task LicenceCallTimeoutLeavesTheSignInGood()
    {
        await using var launcher = await Launcher.StartAsync();
        // Holding the licence reply for 40 s outlasts the 30 s client timeout, so the licence call
        // fails while the login itself succeeds and the failure text is kept on the service.
        launcher.Server.OfflineLicenseDelay = TimeSpan.FromSeconds(40);
        var authentication = launcher.Start().Authentication;

        var result = await authentication.LoginAsync("player", "renri-pass-1");

        Assert.True(result.Succeeded);
        Assert.Contains("HttpClient.Timeout", authentication.LastOfflineLicenseError);
    }

    [Fact]
    public async Task OfflineLicenceIsRefusedWithoutThePinnedLicenceKey()
    {
        var session = new AuthSession("token", null, new LauncherUser(1, "سارا", "سارا", "احمدی", "", ""), new LauncherDevice("pc", "pc", null));
        // The envelope is not signed by the pinned licence key, so saving it must be refused.
        var envelope = new OfflineLicenseEnvelope("RS256-PSS", "key", "e30=", "c2lnbmF0dXJl", "", DateTimeOffset.UtcNow.AddDays(7), 7);
        var store = new OfflineLicenseStore();

        // Saving throws and nothing is stored: restoring finds no licence even when expired ones
        // are allowed.
        await Assert.ThrowsAsync<CryptographicException>(() => store.SaveAsync(envelope, session, "fingerprint"));
        Assert.Null(await store.RestoreAsync("fingerprint", requireUnexpired: false));
    }
}
