/*
 * Checks the store's home page. Ten copies of product 103 are added to the server data before the
 * store opens, so with the seeded products the list has 14 entries: 12 on the first page and 2 on
 * the second. A search then narrows it to a single product. The second test checks that a product
 * slide navigates the shell to that product, while a link slide goes to the browser through the
 * Opener.
 */
using System.Text.Json.Nodes;
using RenriDex.ApiStandIn;
using RenriDex.Core.Models;
using RenriDex.Modules.ProductDetails;

namespace RenriDex.Tests;

public class HomeTests
{
    [Fact]
    public Task HomeShowsTheStoreAsTheUserOwnsItAndPagesAndSearchesIt() => UiThread.RunAsync(async () =>
    {
        await using var launcher = await Launcher.StartAsync();
        var template = launcher.Server.Data.Products.Single(product => product.Id == 103);
        for (var id = 201L; id <= 210; id++)
        {
            // DeepClone gives each copy its own id and title without touching the template's item.
            var item = (JsonObject)template.Item.DeepClone();
            item["id"] = id;
            item["title"] = "بازی تمرینی " + id;
            launcher.Server.Data.Products.Add(new ProductData { Item = item, Manifest = template.Manifest });
        }

        var (shell, home) = await launcher.OpenStoreAsync();

        Assert.Equal(14, home.Products.Count);
        Assert.Equal(5002, home.Products.Single(product => product.Id == 102).AccessId);
        Assert.True(home.Products.Single(product => product.Id == 104).UnlockedByVipSubscription);
        Assert.Equal(ProductAccessKind.Free, home.Products.Single(product => product.Id == 101).AccessKind);
        Assert.Equal(ProductLocalState.RightExpired, home.Products.Single(product => product.Id == 103).State);

        Assert.Equal(2, home.TotalPages);
        Assert.Equal(12, home.PagedProducts.Count);
        home.NextPageCommand.Execute(null);
        Assert.Equal(2, home.PagedProducts.Count);

        home.SearchText = "۲۰۲۲";
        // Changing the search text goes back to page 1.
        Assert.Equal(1, home.CurrentPage);
        Assert.Equal(103, Assert.Single(home.PagedProducts).Id);
    });

    [Fact]
    public async Task ProductSlideOpensItsProductAndLinkSlideGoesToTheBrowser()
    {
        await using var launcher = await Launcher.StartAsync();
        using var browser = new Opener("xdg-open");
        var (shell, home) = await launcher.OpenStoreAsync();
        Assert.Equal([1L, 2L], home.Slides.Select(slide => slide.Model.Id));

        home.OpenSlideCommand.Execute(home.Slides[1]);
        Assert.Equal(["https://renridex.example/tournaments/weekend"], await browser.OpenedAsync());

        home.OpenSlideCommand.Execute(home.Slides[0]);
        Assert.Equal(102, Assert.IsType<ProductDetailsViewModel>(shell.CurrentPage).Product.Id);
    }
}
