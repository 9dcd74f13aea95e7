/*
 * Loads the launcher guides from the catalog into a bindable list, selects the first one, marks
 * them as seen for the user and reports zero unread through the callback. Loading starts from the
 * constructor without being awaited and can be rerun through the refresh command. The loading
 * flag, error text and guide count together decide IsEmpty and HasGuides. If the fetch fails, the
 * list from the previous load stays in place and the exception message is shown instead.
 */
using RenriDex.Core.Contracts;
using RenriDex.Core.Models;
using RenriDex.Core.Primitives;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace RenriDex.Modules.Guides;

public sealed class GuidesViewModel : ObservableObject
{
    private readonly ICatalogService _catalog;
    private readonly IGuideSeenService _guideSeen;
    private readonly long _userId;
    private readonly Action<int> _unreadChanged;
    private bool _isLoading;
    private string _errorMessage = "";
    private LauncherGuide? _selectedGuide;

    public GuidesViewModel(ICatalogService catalog, IGuideSeenService guideSeen, long userId, Action<int> unreadChanged)
    {
        _catalog = catalog;
        _guideSeen = guideSeen;
        _userId = userId;
        _unreadChanged = unreadChanged;
        RefreshCommand = new AsyncRelayCommand(LoadAsync);
        // The task is discarded, so LoadAsync reports its own failures through ErrorMessage.
        _ = LoadAsync();
    }

    public ObservableCollection<LauncherGuide> Guides { get; } = new();

    public AsyncRelayCommand RefreshCommand { get; }

    public LauncherGuide? SelectedGuide
    {
        get => _selectedGuide;
        set => SetProperty(ref _selectedGuide, value);
    }

    public bool IsLoading
    {
        get => _isLoading;
        private set
        {
            // IsEmpty depends on IsLoading, so it is raised only when the flag really changes.
            if (SetProperty(ref _isLoading, value))
            {
                OnPropertyChanged(nameof(IsEmpty));
            }
        }
    }

    public string ErrorMessage
    {
        get => _errorMessage;
        private set => SetProperty(ref _errorMessage, value);
    }

    /// <summary>
    /// A successful load that returns no guides gives true; while loading, or after a failure with
    /// a message, it is false.
    /// </summary>
    public bool IsEmpty => !IsLoading && Guides.Count == 0 && string.IsNullOrWhiteSpace(ErrorMessage);

    public bool HasGuides => Guides.Count > 0;

    private async Task LoadAsync()
    {
        IsLoading = true;
        ErrorMessage = "";
        try
        {
            var guides = await _catalog.GetLauncherGuidesAsync();
            Guides.Clear();
            foreach (var guide in guides)
            {
                Guides.Add(guide);
            }
            SelectedGuide = Guides.FirstOrDefault();
            OnPropertyChanged(nameof(HasGuides));
            // A load that returns nothing does not call the seen service.
            if (guides.Count > 0)
            {
                _guideSeen.MarkGuidesSeen(_userId, guides.Select(item => item.Id));
            }
            // Reached only after a successful fetch, so a failure leaves the unread count where it
            // was.
            _unreadChanged(0);
        }
        catch (Exception exception)
        {
            ErrorMessage = exception.Message;
        }
        finally
        {
            IsLoading = false;
            // Filling Guides does not notify these derived properties, so both are raised here, on
            // success and on failure.
            OnPropertyChanged(nameof(IsEmpty));
            OnPropertyChanged(nameof(HasGuides));
        }
    }
}
