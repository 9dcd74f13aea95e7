/*
 * Checks the product page view model as the shell opens it. It covers what an owned, an unowned
 * and a VIP-unlocked product show, and how details and other pages fall back to their saved copies
 * once the test server is gone. It also covers how a lapsed VIP relocks a product on refresh, and
 * when the CPU fix toggle becomes available. Each test opens pages through the OpenAsync helper,
 * which ProductOperationsTests also calls. Each case is set up by reading or editing the server's
 * data directly.
 */
using System.Text.Json.Nodes;
using RenriDex.Core.Models;
using RenriDex.Modules.Guides;
using RenriDex.Modules.Home;
using RenriDex.Modules.Library;
using RenriDex.Modules.Notifications;
using RenriDex.Modules.ProductDetails;
using RenriDex.Modules.Shell;

namespace RenriDex.Tests;

public class ProductDetailsTests
{
    [Fact]
    public async Task ProductPageShowsTheOwnedProductsDetailsUpdatesAndModsAndLocksTheRest()
    {
        await using var launcher = await Launcher.StartAsync();
        var (shell, home) = await launcher.OpenStoreAsync();

        var page = await OpenAsync(shell, home.Products, 102);
        Assert.True(page.IsProductContentVisible);
        var manifest = page.Details!.Manifest!;
        Assert.Equal(5002, manifest.AccessId);
        // The expected hash and size are read from the server's own manifest JSON for product 102,
        // so the assertion compares against what was served rather than against fixed values.
        var served = launcher.Server.Data.Products.Single(product => product.Id == 102).Manifest["download"]!["files"]![0]!;
        Assert.Equal(("football-2021.7z", (string)served["sha256"]!, (long)served["size_bytes"]!),
            (manifest.Files[0].FileName, manifest.Files[0].Sha256, manifest.Files[0].SizeBytes));
        // Updates are expected newest first.
        Assert.Equal(["1.2.0", "1.1.0"], page.Updates.Select(update => update.Version));
        Assert.Equal("football-2021-update-1.2.0.7z", page.Updates[0].Files.Single().FileName);
        // Each mod is paired by id with its lock flag: 402 and 403 are expected locked, 401 and
        // 404 open.
        Assert.Equal([(401L, false), (402L, true), (403L, true), (404L, false)], page.Mods.Select(mod => (mod.Model.Id, mod.IsLocked)));
        Assert.True(page.IsOnlineSupportVisible && page.IsTutorialsVisible && page.IsUsageGuideVisible);

        // Product 103 is not owned, so the page shows the lock and loads no details at all.
        var notOwned = await OpenAsync(shell, home.Products, 103);
        Assert.True(notOwned.IsProductLocked);
        Assert.Null(notOwned.Details);
        Assert.Equal("این محصول رایگان نیست", notOwned.LockedProductTitle);

        // Product 104 is expected to be unlocked through the VIP membership while still offering a
        // permanent purchase.
        var byVip = await OpenAsync(shell, home.Products, 104);
        Assert.True(byVip.IsUnlockedByVip);
        Assert.True(byVip.CanBuyPermanently);
    }

    [Fact]
    public async Task UnreachableServerShowsTheLastDetailsOfAProductAndOtherwiseSaysSo()
    {
        await using var launcher = await Launcher.StartAsync();
        var services = launcher.Start();
        // Signed in without opening the store, which reads every product's details.
        Assert.True((await services.Authentication.LoginAsync("player", "renri-pass-1")).Succeeded);
        var shell = Launcher.Shell(services);
        var products = await services.Catalog.GetLauncherProductsAsync();
        // Opening 102 while the server is up is what saves its details for the offline reopen
        // below.
        Assert.True((await OpenAsync(shell, products, 102)).IsProductContentVisible);

        // From here every request to the server fails; the same shell and product list are reused.
        await launcher.Server.DisposeAsync();

        var cached = await OpenAsync(shell, products, 102);
        Assert.True(cached.IsProductContentVisible);
        Assert.Equal(5002, cached.Details!.Manifest!.AccessId);
        Assert.Equal(["1.2.0", "1.1.0"], cached.Updates.Select(update => update.Version));

        // Product 104 was never opened, so nothing is saved for it. The page reports it as owned
        // but without a manifest and sets the connection error.
        using var neverOpened = await OpenAsync(shell, products, 104);
        Assert.True(neverOpened.IsOwnedButManifestUnavailable);
        Assert.Equal("سرور لانچر در دسترس نیست. اتصال اینترنت را بررسی کنید.", neverOpened.OperationError);
    }

    [Fact]
    public async Task UnreachableServerShowsTheLibrarySlidesNotificationsAndGuidesLastSaved()
    {
        await using var launcher = await Launcher.StartAsync();
        var shell = await Launcher.SignInAsync(launcher.Start());
        await Launcher.UntilAsync(() => shell.CurrentPage is HomeViewModel { IsLoading: false });
        // Each page is visited once while the server is up, so that each has a saved copy to fall
        // back to afterwards.
        await Launcher.RunAsync(shell.LibraryCommand, () => shell.CurrentPage is LibraryViewModel { IsLoading: false });
        await Launcher.RunAsync(shell.NotificationsCommand, () => shell.CurrentPage is NotificationsViewModel { IsLoading: false });
        await Launcher.RunAsync(shell.GuidesCommand, () => shell.CurrentPage is GuidesViewModel { IsLoading: false });

        await launcher.Server.DisposeAsync();

        await Launcher.RunAsync(shell.LibraryCommand, () => shell.CurrentPage is LibraryViewModel { IsLoading: false });
        // Only the owned products 102 and 104 appear in the library.
        Assert.Equal([102L, 104L], ((LibraryViewModel)shell.CurrentPage!).Products.Select(product => product.Id));
        await Launcher.RunAsync(shell.HomeCommand, () => shell.CurrentPage is HomeViewModel { IsLoading: false });
        Assert.Equal([1L, 2L], ((HomeViewModel)shell.CurrentPage!).Slides.Select(slide => slide.Model.Id));
        await Launcher.RunAsync(shell.NotificationsCommand, () => shell.CurrentPage is NotificationsViewModel { IsLoading: false });
        // Marked read when they were shown, in the saved copy too.
        Assert.Equal([(10L, true), (11L, true), (12L, true)], ((NotificationsViewModel)shell.CurrentPage!).Notifications.Select(item => (item.Id, item.IsRead)));
        await Launcher.RunAsync(shell.GuidesCommand, () => shell.CurrentPage is GuidesViewModel { IsLoading: false });
        Assert.Equal([1L, 2L], ((GuidesViewModel)shell.CurrentPage!).Guides.Select(guide => guide.Id));
    }

    [Fact]
    public async Task AProductLockedWhenItsPackageIsReadAgainOffersItsVipPage()
    {
        await using var launcher = await Launcher.StartAsync();
        var (shell, home) = await launcher.OpenStoreAsync();
        // Waits until the shell has its club summary before the server's data is changed.
        await Launcher.UntilAsync(() => shell.HasClubSummary);
        // Emptying the file list of product 104 leaves it owned but without a usable manifest.
        launcher.Server.Data.Products.Single(product => product.Id == 104).Manifest["download"]!["files"] = new JsonArray();
        var page = await OpenAsync(shell, home.Products, 104);
        Assert.True(page.IsOwnedButManifestUnavailable);

        // The VIP that unlocked it has lapsed by the time the page reads it again.
        launcher.Server.Data.Clubs.Single()["vip"]!["active"] = false;
        // Ownership is read again from the server, which now reports the VIP as inactive. The page
        // switches to the locked title and offers VIP activation.
        await page.RefreshOwnershipAsync();
        Assert.Equal("این محصول رایگان نیست", page.LockedProductTitle);
        Assert.True(page.CanActivateWithVip);
    }

    [Fact]
    public async Task TheCpuFixCanBeToggledOnceSiderIsTurnedOn()
    {
        await using var launcher = await Launcher.StartAsync();
        // Set before the store opens, so the catalogue is read with sider support turned on.
        launcher.Server.Data.Products.Single(product => product.Id == 102).Item["capabilities"]!["supports_sider"] = true;
        var (shell, home) = await launcher.OpenStoreAsync();
        var page = await OpenAsync(shell, home.Products, 102);
        Assert.False(page.CanToggleCpuFix);

        // Assert.PropertyChanged fails unless setting IsSiderEnabled raises a change notification
        // for CanToggleCpuFix; a bound view needs that to enable the toggle.
        Assert.PropertyChanged(page, nameof(page.CanToggleCpuFix), () => page.IsSiderEnabled = true);
        Assert.True(page.CanToggleCpuFix);
    }

    /// <summary>Opens a product's page as the shell does, and waits until it has loaded.</summary>
    internal static async Task<ProductDetailsViewModel> OpenAsync(MainWindowViewModel shell, IEnumerable<ProductSummary> products, long productId)
    {
        // Single throws if the id is missing from the list or appears twice. The page is expected
        // to be current as soon as ShowProduct returns; only its loading finishes later.
        shell.ShowProduct(products.Single(product => product.Id == productId));
        var page = Assert.IsType<ProductDetailsViewModel>(shell.CurrentPage);
        await Launcher.UntilAsync(() => !page.IsLoading);
        return page;
    }
}
