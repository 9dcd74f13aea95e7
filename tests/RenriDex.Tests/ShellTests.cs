/*
 * Drives the shell view model against a launcher started per test. Each test builds a shell from
 * launcher.Start(), then signs in through Launcher.SignInAsync or fills the login fields and runs
 * the login commands itself. Background commands go through Launcher.RunAsync with a condition,
 * such as IsBusy turning false, that marks their end. Server data is changed during a test through
 * launcher.Server.Data, so a later recheck or refresh sees the new state.
 */
using RenriDex.ApiStandIn;
using RenriDex.Modules.Downloads;
using RenriDex.Modules.Guides;
using RenriDex.Modules.Home;
using RenriDex.Modules.Library;
using RenriDex.Modules.Notifications;
using RenriDex.Modules.ProductDetails;
using RenriDex.Modules.Settings;

namespace RenriDex.Tests;

public class ShellTests
{
    [Fact]
    public async Task EachNavigationCommandOpensItsPage()
    {
        await using var launcher = await Launcher.StartAsync();
        var shell = await Launcher.SignInAsync(launcher.Start());
        // Kept so the last check can show that returning Home builds a new page object rather than
        // reusing this one.
        var home = shell.CurrentPage;

        (System.Windows.Input.ICommand Command, Type Page, string Section)[] pages =
        [
            (shell.LibraryCommand, typeof(LibraryViewModel), "Library"),
            (shell.DownloadsCommand, typeof(DownloadsViewModel), "Downloads"),
            (shell.NotificationsCommand, typeof(NotificationsViewModel), "Notifications"),
            (shell.GuidesCommand, typeof(GuidesViewModel), "Guides"),
            (shell.SettingsCommand, typeof(SettingsViewModel), "Settings"),
            (shell.HomeCommand, typeof(HomeViewModel), "Home"),
        ];
        // Home comes last, so the loop ends back on the Home section and the final check compares
        // two HomeViewModel instances.
        foreach (var (command, page, section) in pages)
        {
            command.Execute(null);
            Assert.IsType(page, shell.CurrentPage);
            Assert.Equal(section, shell.ActiveSection);
        }

        Assert.NotSame(home, shell.CurrentPage);
    }

    // The app hands over a renridex: link from its command line before it starts, and later ones from a second start.
    [Fact]
    public async Task ProductLinkWaitsForTheSignInThenOpensTheProduct()
    {
        await using var launcher = await Launcher.StartAsync();
        // Launcher.Shell only builds the shell, unlike SignInAsync, so the link arrives while no
        // one is signed in and the page stays empty until the login below.
        var shell = Launcher.Shell(launcher.Start());
        await shell.HandleLauncherUriAsync(new Uri("renridex://product/102"));
        await shell.InitializeAsync();
        Assert.Null(shell.CurrentPage);

        shell.Login = "player";
        shell.Password = "renri-pass-1";
        await Launcher.RunAsync(shell.LoginCommand, () => shell.IsAuthenticated && !shell.IsBusy);
        Assert.Equal(102, Assert.IsType<ProductDetailsViewModel>(shell.CurrentPage).Product.Id);

        // Once signed in, a later link switches the page straight away, with no sign-in step.
        await shell.HandleLauncherUriAsync(new Uri("renridex://product/104"));
        Assert.Equal(104, Assert.IsType<ProductDetailsViewModel>(shell.CurrentPage).Product.Id);
    }

    [Fact]
    public async Task UnknownMobileShowsRegistrationHelpAndTheRecheckSendsTheCodeOnceRegistered()
    {
        await using var launcher = await Launcher.StartAsync();
        using var browser = new Opener("xdg-open");
        var shell = Launcher.Shell(launcher.Start());
        await shell.InitializeAsync();
        shell.UseSmsLoginCommand.Execute(null);
        shell.Login = "09125550000";

        // No server user has this mobile number, so the request fails and the registration help
        // appears instead of the code entry.
        await Launcher.RunAsync(shell.RequestLoginOtpCommand, () => !shell.IsBusy);
        Assert.True(shell.IsRegistrationHelpVisible);
        Assert.Equal("کاربری با این شماره موبایل یافت نشد.", shell.LoginError);

        shell.OpenRegistrationCommand.Execute(null);
        Assert.Equal(["https://launcher-portal.example/auth/"], await browser.OpenedAsync());

        // The server now knows the number, so the recheck below finds the account and goes on to
        // request the code.
        launcher.Server.Data.Users.Add(new UserData { Id = 2, Username = "newcomer", Mobile = "09125550000" });
        await Launcher.RunAsync(shell.RecheckRegistrationCommand, () => !shell.IsBusy);
        Assert.False(shell.IsRegistrationHelpVisible);
        Assert.True(shell.IsSmsOtpRequested);
    }

    // Bought on the website: when the user comes back to the window, the locked product page looks again.
    [Fact]
    public async Task ComingBackToTheWindowChecksALockedProductAgain()
    {
        await using var launcher = await Launcher.StartAsync();
        var (shell, home) = await launcher.OpenStoreAsync();
        // Product 103 starts locked because the signed-in user has no access entry for it yet.
        var page = await ProductDetailsTests.OpenAsync(shell, home.Products, 103);
        Assert.True(page.IsProductLocked);

        launcher.Server.Data.Accesses.Add(new AccessData { UserId = 1, SaleItemId = 103, AccessId = 5003 });
        // Only the page that is already open is rechecked, and the same page reference then shows
        // the content.
        await shell.RefreshLockedProductOnActivationAsync();

        Assert.True(page.IsProductContentVisible);
    }
}
