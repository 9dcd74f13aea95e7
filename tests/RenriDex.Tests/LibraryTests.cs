/*
 * Checks a signed-in player's library page: it lists the owned products with their access ids and
 * sizes, and once the server expires sessions a refresh shows the sign-in-again error.
 */
using RenriDex.Modules.Library;

namespace RenriDex.Tests;

public class LibraryTests
{
    [Fact]
    public async Task LibraryListsTheUsersProductsAndAnExpiredSessionAsksToSignInAgain()
    {
        await using var launcher = await Launcher.StartAsync();
        var shell = await Launcher.SignInAsync(launcher.Start());

        await Launcher.RunAsync(shell.LibraryCommand, () => shell.CurrentPage is LibraryViewModel { IsLoading: false });
        var library = (LibraryViewModel)shell.CurrentPage!;
        Assert.Equal([102L, 104L], library.Products.Select(product => product.Id));
        Assert.Equal([5002L, 5004L], library.Products.Select(product => product.AccessId!.Value));
        Assert.True(library.Products[1].VipAccessEnabled);
        Assert.EndsWith("بایت", library.Products[0].SizeText);

        // Expiring sessions on the server makes the next library request fail for the shell that
        // is still signed in.
        launcher.Server.ExpireSessions();
        await Launcher.RunAsync(library.RefreshCommand, () => !library.IsLoading);
        Assert.Equal("نشست ورود منقضی شده است. دوباره وارد شوید.", library.ErrorMessage);
    }
}
