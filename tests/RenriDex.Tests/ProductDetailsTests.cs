using RenriDex.Core.Models;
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
        var served = launcher.Server.Data.Products.Single(product => product.Id == 102).Manifest["download"]!["files"]![0]!;
        Assert.Equal(("football-2021.7z", (string)served["sha256"]!, (long)served["size_bytes"]!),
            (manifest.Files[0].FileName, manifest.Files[0].Sha256, manifest.Files[0].SizeBytes));
        Assert.Equal(["1.2.0", "1.1.0"], page.Updates.Select(update => update.Version));
        Assert.Equal("football-2021-update-1.2.0.7z", page.Updates[0].Files.Single().FileName);
        Assert.Equal([(401L, false), (402L, true), (403L, true), (404L, false)], page.Mods.Select(mod => (mod.Model.Id, mod.IsLocked)));
        Assert.True(page.IsOnlineSupportVisible && page.IsTutorialsVisible && page.IsUsageGuideVisible);

        var notOwned = await OpenAsync(shell, home.Products, 103);
        Assert.True(notOwned.IsProductLocked);
        Assert.Null(notOwned.Details);
        Assert.Equal("این محصول رایگان نیست", notOwned.LockedProductTitle);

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
        Assert.True((await OpenAsync(shell, products, 102)).IsProductContentVisible);

        await launcher.Server.DisposeAsync();

        var cached = await OpenAsync(shell, products, 102);
        Assert.True(cached.IsProductContentVisible);
        Assert.Equal(5002, cached.Details!.Manifest!.AccessId);
        Assert.Equal(["1.2.0", "1.1.0"], cached.Updates.Select(update => update.Version));

        using var neverOpened = await OpenAsync(shell, products, 104);
        Assert.True(neverOpened.IsOwnedButManifestUnavailable);
        Assert.Equal("سرور لانچر در دسترس نیست. اتصال اینترنت را بررسی کنید.", neverOpened.OperationError);
    }

    /// <summary>Opens a product's page as the shell does, and waits until it has loaded.</summary>
    internal static async Task<ProductDetailsViewModel> OpenAsync(MainWindowViewModel shell, IEnumerable<ProductSummary> products, long productId)
    {
        shell.ShowProduct(products.Single(product => product.Id == productId));
        var page = Assert.IsType<ProductDetailsViewModel>(shell.CurrentPage);
        await Launcher.UntilAsync(() => !page.IsLoading);
        return page;
    }
}
