namespace RenriDex.Tests;

public class ClubTests
{
    [Fact]
    public async Task ClubSummaryShowsLevelPointsRankAndVipAndALapsedVipOffersTheVipPage()
    {
        await using var launcher = await Launcher.StartAsync();
        // The server data is edited before the store opens, so the shell's first fetch already
        // sees the lapsed VIP.
        var vip = launcher.Server.Data.Clubs.Single()["vip"]!;
        vip["active"] = false;
        vip["days_left"] = 0;
        using var browser = new Opener("xdg-open");
        var (shell, home) = await launcher.OpenStoreAsync();
        await Launcher.UntilAsync(() => shell.HasClubSummary);

        Assert.Equal("سطح ۲ · نقره‌ای", shell.ClubLevelText);
        Assert.Equal("۱٬۲۵۰ امتیاز", shell.ClubPointsText);
        Assert.Equal("رتبه ۱۴ از ۳۲۰", shell.ClubRankText);
        Assert.Equal("۷۵۰ امتیاز تا طلایی", shell.ClubNextLevelText);
        Assert.False(shell.IsVip);
        Assert.Equal("اعضای ویژه به‌جای هر ۱۰ امتیاز، ۱۵ امتیاز دریافت می‌کنند", shell.VipBonusText);
        Assert.True(shell.CanOpenVipPage);

        // With the VIP lapsed its product is locked and offers the club's VIP page; the club's own page opens from the shell.
        var page = await ProductDetailsTests.OpenAsync(shell, home.Products, 104);
        Assert.True(page.CanActivateWithVip);
        page.ActivateWithVipCommand.Execute(null);
        shell.OpenClubCommand.Execute(null);
        // Two browsers started one after the other: either may write first.
        Assert.Equal(["https://renridex.example/club", "https://renridex.example/vip"], (await browser.OpenedAsync(2)).Order());
    }

    [Fact]
    public async Task AvatarChoiceIsSavedForTheUser()
    {
        await using var launcher = await Launcher.StartAsync();
        var shell = await Launcher.SignInAsync(launcher.Start());

        shell.SelectAvatarCommand.Execute(shell.AvatarChoices[2]);

        Assert.Equal(shell.AvatarChoices[2], shell.SelectedAvatarId);
        // A new Start reads the saved preferences, showing that the choice persisted for user 1,
        // while user 2 has none.
        var nextStart = launcher.Start();
        Assert.Equal(shell.AvatarChoices[2], nextStart.AvatarPreferences.GetSelectedAvatarId(1));
        Assert.Null(nextStart.AvatarPreferences.GetSelectedAvatarId(2));
    }
}
