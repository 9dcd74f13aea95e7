/*
 * Fetches launcher notifications from the catalog service into an observable list. It then marks
 * any unread ones as read and reports an unread count of zero through the callback passed to the
 * constructor. Loading starts from the constructor without awaiting and again from the refresh
 * command, and failures set ErrorMessage. The open-link command opens a notification's ActionUrl
 * through the system shell, but only for absolute https addresses.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using RenriDex.Core.Contracts;
using RenriDex.Core.Models;
using RenriDex.Core.Primitives;

namespace RenriDex.Modules.Notifications;

public sealed class NotificationsViewModel : ObservableObject
{
    private readonly ICatalogService _catalog;
    private readonly Action<int> _unreadChanged;

    public NotificationsViewModel(ICatalogService catalog, Action<int> unreadChanged)
    {
        _catalog = catalog; _unreadChanged = unreadChanged;
        RefreshCommand = new(() => LoadAsync());
        OpenLinkCommand = new(notification => OpenLink(notification));
        _ = LoadAsync();
    }

    public ObservableCollection<LauncherNotification> Notifications { get; } = [];
    public AsyncRelayCommand RefreshCommand { get; }
    public RelayCommand<LauncherNotification> OpenLinkCommand { get; }
    private bool _isLoading; public bool IsLoading { get => _isLoading; private set { if (SetProperty(ref _isLoading, value)) OnPropertyChanged(nameof(IsEmpty)); } }
    private string _errorMessage = string.Empty; public string ErrorMessage { get => _errorMessage; private set => SetProperty(ref _errorMessage, value); }
    public bool IsEmpty => !IsLoading && Notifications.Count == 0 && string.IsNullOrWhiteSpace(ErrorMessage);

    private async Task LoadAsync()
    {
        IsLoading = true; ErrorMessage = string.Empty;
        try
        {
            // The old list is cleared only once the fetch has succeeded.
            var notifications = await _catalog.GetLauncherNotificationsAsync(); Notifications.Clear(); foreach (var notification in notifications) Notifications.Add(notification);
            // The mark call is skipped when nothing is unread, but zero is still reported. If the
            // fetch or the mark call throws, the callback is not reached. The listed items keep
            // the IsRead values they were fetched with.
            var unread = notifications.Where(item => !item.IsRead).Select(item => item.Id).ToArray(); if (unread.Length > 0) await _catalog.MarkLauncherNotificationsReadAsync(unread); _unreadChanged(0);
        }
        catch (Exception exception) { ErrorMessage = exception.Message; }
        finally { IsLoading = false; OnPropertyChanged(nameof(IsEmpty)); }
    }
    private void OpenLink(LauncherNotification notification)
    {
        // Text that is not an absolute URI, or any scheme other than https, is ignored without
        // setting an error.
        if (!Uri.TryCreate(notification.ActionUrl, UriKind.Absolute, out var url) || url.Scheme != Uri.UriSchemeHttps) return;
        // UseShellExecute hands the address to the operating system's default handler.
        try { Process.Start(new ProcessStartInfo(url.AbsoluteUri) { UseShellExecute = true }); }
        catch { ErrorMessage = "باز کردن لینک این اعلان ممکن نشد."; }
    }
}
