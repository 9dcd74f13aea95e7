/*
 * Drives the notifications page from end to end. A signed-in shell starts with two unread
 * notifications. Opening the page lists all three, clears the unread count and writes the read
 * state back to the server. Opening links records only the one link that exists.
 */
using RenriDex.Modules.Notifications;

namespace RenriDex.Tests;

public class NotificationsTests
{
    [Fact]
    public async Task NotificationsAreListedTheUnreadOnesMarkedReadAndTheirLinkOpened()
    {
        await using var launcher = await Launcher.StartAsync();
        using var browser = new Opener("xdg-open");
        var shell = await Launcher.SignInAsync(launcher.Start());
        await Launcher.UntilAsync(() => shell.UnreadNotificationCount == 2);

        await Launcher.RunAsync(shell.NotificationsCommand, () => shell.CurrentPage is NotificationsViewModel { IsLoading: false });
        var page = (NotificationsViewModel)shell.CurrentPage!;
        Assert.Equal([10L, 11L, 12L], page.Notifications.Select(notification => notification.Id));
        Assert.Equal(0, shell.UnreadNotificationCount);
        // Every notification held by the test server must list reader id 1 in its read_by array,
        // so marking as read reaches the server and not only the shown list.
        Assert.All(launcher.Server.Data.Notifications, notification => Assert.Contains(1L, notification["read_by"]!.AsArray().Select(reader => (long)reader!)));

        // 11 has no link; 12 has one.
        page.OpenLinkCommand.Execute(page.Notifications.Single(notification => notification.Id == 11));
        page.OpenLinkCommand.Execute(page.Notifications.Single(notification => notification.Id == 12));
        Assert.Equal(["https://renridex.example/tournaments/weekend"], await browser.OpenedAsync());
    }
}
