using RenriDex.Modules.Notifications;

namespace RenriDex.Tests;

public class NotificationsTests
{
    [Fact]
    public async Task NotificationsAreListedTheUnreadOnesMarkedReadAndTheirLinkOpened()
    {
        await using var launcher = await Launcher.StartAsync();
        var shell = await Launcher.SignInAsync(launcher.Start());
        await Launcher.UntilAsync(() => shell.UnreadNotificationCount == 2);

        await Launcher.RunAsync(shell.NotificationsCommand, () => shell.CurrentPage is NotificationsViewModel { IsLoading: false });
        var page = (NotificationsViewModel)shell.CurrentPage!;
        Assert.Equal([10L, 11L, 12L], page.Notifications.Select(notification => notification.Id));
        Assert.Equal(0, shell.UnreadNotificationCount);
        Assert.All(launcher.Server.Data.Notifications, notification => Assert.Contains(1L, notification["read_by"]!.AsArray().Select(reader => (long)reader!)));

        page.OpenLinkCommand.Execute(page.Notifications.Single(notification => notification.Id == 11));
        Assert.Equal("", page.ErrorMessage);

        // No browser on this machine: the https link is handed to the shell, which fails to open it.
        page.OpenLinkCommand.Execute(page.Notifications.Single(notification => notification.Id == 12));
        Assert.Equal("باز کردن لینک این اعلان ممکن نشد.", page.ErrorMessage);
    }
}
