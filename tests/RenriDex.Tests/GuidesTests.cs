using RenriDex.Modules.Guides;

namespace RenriDex.Tests;

public class GuidesTests
{
    [Fact]
    public async Task GuidesAreListedAndMarkedSeenForTheSignedInUser()
    {
        await using var launcher = await Launcher.StartAsync();
        var shell = await Launcher.SignInAsync(launcher.Start());
        // Two guides start unread; opening the page selects the first, marks both seen and brings
        // the count to 0.
        await Launcher.UntilAsync(() => shell.UnreadGuideCount == 2);

        await Launcher.RunAsync(shell.GuidesCommand, () => shell.CurrentPage is GuidesViewModel { IsLoading: false });
        var page = (GuidesViewModel)shell.CurrentPage!;
        Assert.Equal([1L, 2L], page.Guides.Select(guide => guide.Id));
        Assert.Equal(1, page.SelectedGuide!.Id);
        Assert.Equal(0, shell.UnreadGuideCount);

        // A fresh start reads seen ids per user: both for user 1, none for user 2.
        var nextStart = launcher.Start();
        Assert.Equal([1L, 2L], nextStart.GuideSeen.GetSeenGuideIds(1).Order());
        Assert.Empty(nextStart.GuideSeen.GetSeenGuideIds(2));
    }
}
