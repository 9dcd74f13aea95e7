using RenriDex.Core.Models;
using RenriDex.Modules.ProductDetails;

namespace RenriDex.Tests;

public class CheckoutTests
{
    [Fact]
    public async Task FreeProductIsClaimedWithoutACheckout()
    {
        await using var launcher = await Launcher.StartAsync();
        var (shell, home) = await launcher.OpenStoreAsync();
        var page = await ProductDetailsTests.OpenAsync(shell, home.Products, 101);
        // Product 101 starts locked, and its smart action must unlock it with no checkout, so
        // LastCheckoutState stays null afterwards.
        Assert.True(page.IsProductLocked);

        await Launcher.RunAsync(page.SmartActionCommand, () => page.IsProductContentVisible);

        Assert.Null(launcher.Server.LastCheckoutState);
        // The access id the page shows must match the one the server recorded for sale item 101,
        // which shows the claim reached the server.
        Assert.Equal(page.Details!.Summary.AccessId, launcher.Server.Data.Accesses.Single(access => access.SaleItemId == 101).AccessId);
    }

    // The payment site would send the browser back to renridex://checkout?token=<state>; the shell tries five
    // times, two seconds apart, so the unpaid return takes about eight seconds.
    [Fact]
    public async Task CheckoutReturnStaysUnpaidUntilThePaymentGoesThroughThenOpensTheBoughtProduct()
    {
        await using var launcher = await Launcher.StartAsync();
        // The Opener is created before the command that opens the browser, so it catches the link.
        using var browser = new Opener("xdg-open");
        var (shell, home) = await launcher.OpenStoreAsync();
        var page = await ProductDetailsTests.OpenAsync(shell, home.Products, 103);

        page.SmartActionCommand.Execute(null);
        var opened = await browser.OpenedAsync();
        Assert.Equal([PaymentLink(launcher)], opened);
        // The token is the server's checkout state, put in the form the payment site sends back.
        var returnLink = new Uri("renridex://checkout?token=" + launcher.Server.LastCheckoutState);

        await shell.HandleLauncherUriAsync(returnLink);
        // While the checkout is unpaid, the shell reports the failure in ServerStatusText and
        // keeps the same page.
        Assert.Equal("دریافت سفارش ناموفق بود: پرداخت این سفارش هنوز انجام نشده است.", shell.ServerStatusText);
        Assert.Same(page, shell.CurrentPage);

        launcher.Server.MarkCheckoutPaid(launcher.Server.LastCheckoutState!);
        await shell.HandleLauncherUriAsync(returnLink);
        var bought = Assert.IsType<ProductDetailsViewModel>(shell.CurrentPage);
        Assert.Equal(103, bought.Product.Id);
        await Launcher.UntilAsync(() => bought.IsProductContentVisible);
    }

    [Fact]
    public async Task LockedModIsGrantedWithoutPaymentOrBoughtThroughModCheckoutAndNotInstalledWhileLocked()
    {
        await using var launcher = await Launcher.StartAsync();
        using var browser = new Opener("xdg-open");
        var services = launcher.Start();
        var shell = await Launcher.SignInAsync(services);
        var page = await ProductDetailsTests.OpenAsync(shell, await services.Catalog.GetLauncherProductsAsync(), 102);

        page.ToggleModCommand.Execute(page.Mods.Single(mod => mod.Model.Id == 403));
        Assert.Equal(403, page.PendingPurchaseMod!.Model.Id);
        // Mod 403 is granted without payment: the confirmation ends with the access-checked
        // detail, and no checkout is created.
        await Launcher.RunAsync(page.ConfirmModPurchaseCommand, () => page.ModOperationDetail == "وضعیت دسترسی شما بررسی شد.");
        Assert.False(page.Mods.Single(mod => mod.Model.Id == 403).IsLocked);
        Assert.Null(launcher.Server.LastCheckoutState);

        page.ToggleModCommand.Execute(page.Mods.Single(mod => mod.Model.Id == 402));
        // Mod 402 goes to a checkout instead, which opens the payment link, and it stays locked
        // until paid.
        page.ConfirmModPurchaseCommand.Execute(null);
        var opened = await browser.OpenedAsync();
        Assert.Equal([PaymentLink(launcher)], opened);
        var stadium = page.Mods.Single(mod => mod.Model.Id == 402).Model;
        Assert.True(stadium.IsLocked);

        // What a page that took the mod for unlocked would ask: the catalog still says locked.
        var unlocked = stadium with { Access = stadium.Access! with { IsLocked = false } };
        // The install is refused from the catalog's view of access, not from the Access carried in
        // the model passed in.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => services.ProductOperations.InstallAndEnableModAsync(page.Details!, unlocked, new Progress<ProductOperationProgress>()));
        Assert.Equal("این ماد قفل است؛ ابتدا آن را تهیه کنید.", refused.Message);

        launcher.Server.MarkCheckoutPaid(launcher.Server.LastCheckoutState!);
        await shell.HandleLauncherUriAsync(new Uri("renridex://checkout?token=" + launcher.Server.LastCheckoutState));
        // A mod checkout return keeps the user on the same product page and unlocks mod 402 there.
        Assert.Same(page, shell.CurrentPage);
        Assert.False(page.Mods.Single(mod => mod.Model.Id == 402).IsLocked);
    }

    /// <summary>The secure payment page of the last checkout, which the launcher hands to the browser.</summary>
    private static string PaymentLink(Launcher launcher) => $"https://{launcher.Server.BaseAddress.Authority}/checkout/{launcher.Server.LastCheckoutState}";
}
