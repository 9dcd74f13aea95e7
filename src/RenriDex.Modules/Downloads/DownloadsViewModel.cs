using RenriDex.Core.Contracts;
using RenriDex.Core.Models;
using RenriDex.Core.Primitives;
using System.Collections.ObjectModel;

namespace RenriDex.Modules.Downloads;

/// <summary>
/// Shows the download queue and polls it every 500 ms on the captured UI context. Rows the user
/// dismisses stay hidden for the life of this instance. Dispose stops the polling.
/// </summary>
public sealed class DownloadsViewModel : ObservableObject, IDisposable
{
    private const int RefreshInterval = 500;

    private readonly IDownloadService _downloads;
    private readonly IProductDialogService _dialogs;
    private readonly Func<long, Task> _openProduct;
    /// <summary>
    /// This set only grows. A dismissed id stays filtered out even if the service keeps listing it.
    /// </summary>
    private readonly HashSet<long> _dismissedCompletedItems = [];
    private readonly System.Threading.Timer _refreshTimer;
    private readonly SynchronizationContext? _uiContext;
    private bool _refreshing;
    private bool _isLoading;
    private string? _errorMessage;

    public DownloadsViewModel(IDownloadService downloads, IProductDialogService dialogs, Func<long, Task> openProduct)
    {
        _downloads = downloads;
        _dialogs = dialogs;
        _openProduct = openProduct;
        RefreshCommand = new RelayCommand(() => LoadAsync());
        PauseCommand = new RelayCommand<DownloadItem>(item => PauseAsync(item!));
        ResumeCommand = new RelayCommand<DownloadItem>(item => ResumeAsync(item!));
        CancelCommand = new RelayCommand<DownloadItem>(item => CancelAsync(item!));
        OpenProductCommand = new RelayCommand<DownloadItem>(item => OpenProductAsync(item!));
        DismissCommand = new RelayCommand<DownloadItem>(item => DismissAsync(item!));
        // If no SynchronizationContext exists at construction, the timer's Post never runs, and
        // only explicit commands reload the queue.
        _uiContext = SynchronizationContext.Current;

        // The timer fires on a pool thread, and posting keeps LoadAsync and all collection changes
        // on the captured context. Polls leave any shown error in place and never toggle
        // IsLoading.
        _refreshTimer = new System.Threading.Timer(
            _ => _uiContext?.Post(_ => LoadAsync(showLoading: false, clearError: false), null),
            state: null,
            dueTime: RefreshInterval,
            period: RefreshInterval);
        LoadAsync();
    }

    public ObservableCollection<DownloadItem> Items { get; } = [];

    public RelayCommand RefreshCommand { get; }
    public RelayCommand<DownloadItem> PauseCommand { get; }
    public RelayCommand<DownloadItem> ResumeCommand { get; }
    public RelayCommand<DownloadItem> CancelCommand { get; }
    public RelayCommand<DownloadItem> OpenProductCommand { get; }
    public RelayCommand<DownloadItem> DismissCommand { get; }

    public bool IsLoading
    {
        get => _isLoading;
        private set => SetProperty(ref _isLoading, value);
    }

    public string? ErrorMessage
    {
        get => _errorMessage;
        private set { if (SetProperty(ref _errorMessage, value)) { OnPropertyChanged(nameof(HasError)); } }
    }

    public bool HasError => !string.IsNullOrWhiteSpace(ErrorMessage);
    public bool IsEmpty => !IsLoading && Items.Count == 0 && !HasError;

    private async Task LoadAsync(bool showLoading = true, bool clearError = true)
    {
        // A load already in flight wins. A tick or command that arrives during it returns at once
        // without waiting, so the next poll, within 500 ms, picks up the change.
        if (_refreshing)
        {
            return;
        }

        _refreshing = true;
        if (showLoading)
        {
            IsLoading = true;
        }

        if (clearError)
        {
            ErrorMessage = null;
        }

        try
        {
            // Pull the download queue, then hide any completed rows the user has dismissed earlier.
            var latest = (await _downloads.GetQueueAsync()).Where(item => !_dismissedCompletedItems.Contains(item.Id)).ToArray();
            SyncItems(latest);
        }
        catch (Exception exception)
        {
            ErrorMessage = exception.Message;
        }
        finally
        {
            if (showLoading)
            {
                IsLoading = false;
            }
            _refreshing = false;
            OnPropertyChanged(nameof(IsEmpty));
        }
    }

    // Apply the freshly fetched queue onto the bound collection in place: remove rows that left the
    // queue, insert new ones, move rows into order by Id and replace rows whose item changed.
    private void SyncItems(IReadOnlyList<DownloadItem> latest)
    {
        // The loop runs backwards so RemoveAt does not shift rows not yet checked.
        for (var i = Items.Count - 1; i >= 0; i--)
        {
            if (!latest.Any(x => x.Id == Items[i].Id))
            {
                Items.RemoveAt(i);
            }
        }

        // After this loop, Items follows latest's order, with row i holding latest[i]. Earlier
        // rows are already aligned, so Count is at least i here and the Math.Min guards never
        // clip.
        for (var i = 0; i < latest.Count; i++)
        {
            var item = latest[i];
            var existing = -1;
            for (var j = 0; j < Items.Count; j++)
            {
                if (Items[j].Id == item.Id)
                {
                    existing = j;
                    break;
                }
            }

            if (existing < 0)
            {
                Items.Insert(Math.Min(i, Items.Count), item);
                continue;
            }

            if (existing != i)
            {
                Items.Move(existing, Math.Min(i, Items.Count - 1));
            }

            var target = Math.Min(i, Items.Count - 1);
            // A row is replaced only when Equals reports a change, so unchanged rows raise no
            // notification on every 500 ms poll.
            if (!Items[target].Equals(item))
            {
                Items[target] = item;
            }
        }
    }

    private async Task PauseAsync(DownloadItem item)
    {
        try
        {
            await _downloads.PauseAsync(item.Id);
            await LoadAsync(showLoading: false);
        }
        catch (Exception exception)
        {
            ErrorMessage = exception.Message;
        }
    }

    private async Task ResumeAsync(DownloadItem item)
    {
        try
        {
            await _downloads.ResumeAsync(item.Id);
            await LoadAsync(showLoading: false);
        }
        catch (Exception exception)
        {
            ErrorMessage = exception.Message;
        }
    }

    private async Task CancelAsync(DownloadItem item)
    {
        if (!_dialogs.ConfirmCancelDownload(item.Title))
        {
            return;
        }

        try
        {
            await _downloads.CancelAsync(item.Id);
            await LoadAsync(showLoading: false);
        }
        catch (Exception exception)
        {
            ErrorMessage = exception.Message;
        }
    }

    private async Task OpenProductAsync(DownloadItem item)
    {
        try
        {
            await _openProduct(item.ProductId);
            // Opening a row whose CanOpen is true also dismisses it.
            if (item.CanOpen)
            {
                await DismissAsync(item);
            }
        }
        catch (Exception exception)
        {
            ErrorMessage = exception.Message;
        }
    }

    private async Task DismissAsync(DownloadItem item)
    {
        // Rows with CanOpen false are never dismissed. Recording the id makes the next poll filter
        // it out before SyncItems runs.
        if (item.CanOpen)
        {
            await _downloads.DismissAsync(item.Id);
            _dismissedCompletedItems.Add(item.Id);
            Items.Remove(item);
            OnPropertyChanged(nameof(IsEmpty));
        }
    }

    public void Dispose() => _refreshTimer.Dispose();
}
