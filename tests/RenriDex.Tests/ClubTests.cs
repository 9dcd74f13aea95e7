namespace RenriDex.Tests;

public class ClubTests
{
    [Fact]
    public async Task ClubSummaryShowsLevelPointsRankAndVipAndALapsedVipOffersTheVipPage()
    {
        await using var launcher = await Launcher.StartAsync();
        var vip = launcher.Server.Data.Clubs.Single()["vip"]!;
        vip["active"] = false;
        vip["days_left"] = 0;
        var (shell, home) = await launcher.OpenStoreAsync();
        await Launcher.UntilAsync(() => shell.HasClubSummary);

        Assert.Equal("سطح ۲ · نقره‌ای", shell.ClubLevelText);
        Assert.Equal("۱٬۲۵۰ امتیاز", shell.ClubPointsText);
        Assert.Equal("رتبه ۱۴ از ۳۲۰", shell.ClubRankText);
        Assert.Equal("۷۵۰ امتیاز تا طلایی", shell.ClubNextLevelText);
        Assert.False(shell.IsVip);
        Assert.True(shell.CanOpenVipPage);

        // With the VIP lapsed its product is locked and offers the club's VIP page, which no browser here opens.
        var page = await ProductDetailsTests.OpenAsync(shell, home.Products, 104);
        Assert.True(page.CanActivateWithVip);
        page.ActivateWithVipCommand.Execute(null);
        Assert.Equal("صفحهٔ فعال‌سازی با VIP در سامانه تنظیم نشده است.", page.OperationError);
    }

    [Fact]
    public async Task AvatarChoiceIsSavedForTheUser()
    {
        await using var launcher = await Launcher.StartAsync();
        var shell = await Launcher.SignInAsync(launcher.Start());

        shell.SelectAvatarCommand.Execute(shell.AvatarChoices[2]);

        Assert.Equal(shell.AvatarChoices[2], shell.SelectedAvatarId);
        var nextStart = launcher.Start();
        Assert.Equal(shell.AvatarChoices[2], nextStart.AvatarPreferences.GetSelectedAvatarId(1));
        Assert.Null(nextStart.AvatarPreferences.GetSelectedAvatarId(2));
    }
}
