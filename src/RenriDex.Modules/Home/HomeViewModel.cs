/*
 * Drives the home screen of a product launcher. It loads the catalog, works out each product's
 * local state, version and size, and shows the products in pages of 12 filtered by a search box,
 * beside a rotating slider of featured items. LoadAsync runs on construction and on refresh. It
 * fills Products, resets paging through GoToPage, starts a background fetch of product
 * descriptions that widen the search, then builds the slides and starts a 7-second timer. GoToPage
 * is where PagedProducts and PageNumbers are rebuilt from the filtered list. Timer and fetch
 * callbacks are posted to the captured synchronization context, so collection and property changes
 * happen there.
 */
using RenriDex.Core.Contracts;
using RenriDex.Core.Models;
using RenriDex.Core.Primitives;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;

namespace RenriDex.Modules.Home;
using ProductDetails = RenriDex.Core.Models.ProductDetails;

public sealed class HomeViewModel : ObservableObject, IDisposable
{
    private const int PageSize = 12;
    private readonly ICatalogService _catalog;
    private readonly IProductOperationService _operations;
    private readonly Action<ProductSummary> _openProduct;
    private readonly SynchronizationContext _uiContext;
    /// <summary>
    /// Maps product id to description text. The background fetch fills it, and GetFilteredProducts
    /// reads it so searches also match descriptions. It is cleared at the start of every load.
    /// </summary>
    private readonly Dictionary<long, string> _productDescriptions = new();
    /// <summary>
    /// Limits description requests to four in flight at once.
    /// </summary>
    private readonly SemaphoreSlim _descriptionFetchThrottle = new(4);
    private Timer? _slideTimer;
    private bool _sliderPaused;
    private bool _disposed;
    private bool _isLoading;
    private HomeSlideViewModel? _currentSlide;
    /// <summary>
    /// Incremented for each description fetch. A result whose captured generation no longer matches
    /// is dropped, so a refresh never mixes stale descriptions into the new map.
    /// </summary>
    private int _descriptionFetchGeneration;
    private string _errorMessage = "";
    private int _currentPage = 1;
    private string _searchText = "";
    private readonly ObservableCollection<ProductSummary> _products = [];
    private readonly ObservableCollection<ProductSummary> _pagedProducts = [];
    private readonly ObservableCollection<HomePageNumberViewModel> _pageNumbers = [];
    private readonly ObservableCollection<HomeSlideViewModel> _slides = [];

    public HomeViewModel(ICatalogService catalog, IProductOperationService operations, Action<ProductSummary> openProduct)
    {
        _catalog = catalog;
        _operations = operations;
        _openProduct = openProduct;
        // Captures the constructing thread's context. Without one, the default context's Post
        // queues callbacks to the thread pool.
        _uiContext = SynchronizationContext.Current ?? new SynchronizationContext();
        OpenProductCommand = new RelayCommand<ProductSummary>(_openProduct);
        ClearSearchCommand = new RelayCommand(() => SearchText = "");
        OpenSlideCommand = new RelayCommand<HomeSlideViewModel>(OpenSlide);
        SelectSlideCommand = new RelayCommand<HomeSlideViewModel>(SelectSlide);
        NextSlideCommand = new RelayCommand(() => AdvanceSlide(1), () => HasMultipleSlides);
        PreviousSlideCommand = new RelayCommand(() => AdvanceSlide(-1), () => HasMultipleSlides);
        PreviousPageCommand = new RelayCommand(() => GoToPage(CurrentPage - 1), () => CurrentPage > 1);
        NextPageCommand = new RelayCommand(() => GoToPage(CurrentPage + 1), () => CurrentPage < TotalPages);
        SelectPageCommand = new RelayCommand<HomePageNumberViewModel>(page =>
        {
            if (page is not null) GoToPage(page.Number);
        });
        RefreshCommand = new AsyncRelayCommand(LoadAsync);
        // The first load is fire-and-forget. Load failures are caught inside LoadAsync and shown
        // through ErrorMessage.
        _ = LoadAsync();
    }

    public ObservableCollection<ProductSummary> Products => _products;
    public ObservableCollection<ProductSummary> PagedProducts => _pagedProducts;
    public ObservableCollection<HomePageNumberViewModel> PageNumbers => _pageNumbers;
    public ObservableCollection<HomeSlideViewModel> Slides => _slides;
    public RelayCommand<ProductSummary> OpenProductCommand { get; }
    public RelayCommand ClearSearchCommand { get; }
    public RelayCommand<HomeSlideViewModel> OpenSlideCommand { get; }
    public RelayCommand<HomeSlideViewModel> SelectSlideCommand { get; }
    public RelayCommand NextSlideCommand { get; }
    public RelayCommand PreviousSlideCommand { get; }
    public RelayCommand PreviousPageCommand { get; }
    public RelayCommand NextPageCommand { get; }
    public RelayCommand<HomePageNumberViewModel> SelectPageCommand { get; }
    public AsyncRelayCommand RefreshCommand { get; }

    public bool IsLoading
    {
        get => _isLoading;
        private set
        {
            // These derived flags read IsLoading, so they are re-announced whenever it actually
            // changes.
            if (SetProperty(ref _isLoading, value))
            {
                OnPropertyChanged(nameof(IsContentReady));
                OnPropertyChanged(nameof(IsEmpty));
                OnPropertyChanged(nameof(HasNoSearchResults));
            }
        }
    }

    public string ErrorMessage
    {
        get => _errorMessage;
        private set => SetProperty(ref _errorMessage, value);
    }

    public bool IsEmpty => !IsLoading && Products.Count == 0 && string.IsNullOrWhiteSpace(ErrorMessage);
    public bool IsContentReady => !IsLoading && Products.Count > 0;
    public bool HasSlides => CurrentSlide is not null;
    public bool HasMultipleSlides => Slides.Count > 1;
    public int CurrentPage => _currentPage;
    /// <summary>
    /// Example: 25 matching products give ceil(25 / 12) = 3 pages, and zero matches still report 1
    /// page.
    /// </summary>
    public int TotalPages => Math.Max(1, (int)Math.Ceiling(GetFilteredProducts().Count / (double)PageSize));
    public bool HasMultiplePages => GetFilteredProducts().Count > PageSize;

    public string SearchText
    {
        get => _searchText;
        set
        {
            // Unchanged text returns early. Otherwise paging restarts at page 1, because the old
            // page may not exist under the new filter.
            if (!SetProperty(ref _searchText, value)) return;
            OnPropertyChanged(nameof(HasSearchText));
            GoToPage(1);
        }
    }

    public bool HasSearchText => !string.IsNullOrWhiteSpace(SearchText);
    public bool HasNoSearchResults => HasSearchText && !IsLoading && PagedProducts.Count == 0;

    public HomeSlideViewModel? CurrentSlide
    {
        get => _currentSlide;
        private set
        {
            if (!SetProperty(ref _currentSlide, value)) return;
            // Marks only the chosen slide as active, or none when value is null.
            foreach (HomeSlideViewModel slide in Slides) slide.IsActive = ReferenceEquals(slide, value);
            OnPropertyChanged(nameof(HasSlides));
        }
    }

    public void SetSliderPaused(bool paused)
    {
        _sliderPaused = paused;
    }

    private async Task LoadAsync()
    {
        IsLoading = true;
        ErrorMessage = "";
        // The old timer is stopped before reloading, so the timer created later by StartSlider
        // never runs alongside it.
        StopSlider();
        // Descriptions are cleared first, so a search during reload matches only titles and
        // subtitles until the new fetch posts its results.
        _productDescriptions.Clear();

        try
        {
            IReadOnlyList<ProductSummary> products = await _catalog.GetLauncherProductsAsync();
            Products.Clear();
            foreach (ProductSummary product in products)
            {
                long? acId = product.AccessId;
                // A product counts as locally held only with a positive access id and a state
                // other than RightExpired. Otherwise the local lookups are skipped and it is shown
                // as RightExpired with the catalog version.
                bool hasLocalRight = acId is > 0 && product.State != ProductLocalState.RightExpired;
                ProductLocalState localState = hasLocalRight ? _operations.GetLocalState(product) : ProductLocalState.RightExpired;
                ProductStorageUsage? storageUsage = localState == ProductLocalState.Installed
                    ? _operations.GetCachedStorageUsage(product)
                    : null;
                // Installed products show measured size, for example 1,610,612,736 bytes becomes
                // "1.5 GB". An installed product with no usage or zero bytes shows SizeUnknown,
                // and other products keep the catalog's text.
                Products.Add(product with
                {
                    State = localState,
                    Version = !hasLocalRight ? product.Version : _operations.GetInstalledVersion(product) ?? product.Version,
                    SizeText = localState == ProductLocalState.Installed
                        ? storageUsage is { InstalledBytes: > 0 } ? FormatBytesLatin(storageUsage.InstalledBytes) : HomeStrings.SizeUnknown
                        : product.SizeText
                });
            }
            GoToPage(1);
            // Not awaited, so the page is usable before descriptions arrive. Each result reapplies
            // the search when it is posted.
            LoadProductDescriptionsForSearchAsync(Products.ToArray());

            IReadOnlyList<LauncherSlide> slides;
            // A slide failure falls back to an empty list instead of failing the whole load.
            try { slides = await _catalog.GetLauncherSlidesAsync(); }
            catch { slides = []; }

            if (slides.Count == 0)
            {
                ProductSummary? fallback = Products.FirstOrDefault();
                if (fallback is not null)
                {
                    // With no slides, the first product becomes a single slide. It uses the
                    // negated product id as its id and the "product" target type, which OpenSlide
                    // resolves back to that product.
                    slides = [new LauncherSlide(
                        -fallback.Id,
                        fallback.Title,
                        fallback.Subtitle,
                        HomeStrings.SlideButtonText,
                        fallback.HeroUrl,
                        "product",
                        fallback.Id,
                        null,
                        0)];
                }
            }

            Slides.Clear();
            // Slides are ordered by SortOrder, with ties broken by Id.
            foreach (LauncherSlide slide in slides.OrderBy(item => item.SortOrder).ThenBy(item => item.Id))
            {
                Slides.Add(new HomeSlideViewModel(slide));
            }

            CurrentSlide = Slides.FirstOrDefault();
            OnPropertyChanged(nameof(HasMultipleSlides));
            NextSlideCommand.RaiseCanExecuteChanged();
            PreviousSlideCommand.RaiseCanExecuteChanged();
            // StartSlider creates a timer only when there is more than one slide.
            StartSlider();
            OnPropertyChanged(nameof(IsEmpty));
        }
        catch (Exception ex)
        {
            // On failure every displayed collection is cleared, so old content never sits next to
            // the error message.
            CurrentSlide = null;
            Slides.Clear();
            Products.Clear();
            PagedProducts.Clear();
            PageNumbers.Clear();
            ErrorMessage = ex.Message;
            OnPropertyChanged(nameof(IsEmpty));
        }
        finally
        {
            IsLoading = false;
            OnPropertyChanged(nameof(IsContentReady));
        }
    }

    private void GoToPage(int page)
    {
        IReadOnlyList<ProductSummary> filteredProducts = GetFilteredProducts();
        int totalPages = Math.Max(1, (int)Math.Ceiling(filteredProducts.Count / (double)PageSize));
        // Out-of-range requests are clamped: page 5 with 3 pages becomes 3, and page 0 becomes 1.
        _currentPage = Math.Clamp(page, 1, totalPages);

        PagedProducts.Clear();
        // Page 2, for example, takes items 12 through 23 of the filtered list.
        foreach (ProductSummary product in filteredProducts.Skip((_currentPage - 1) * PageSize).Take(PageSize))
            PagedProducts.Add(product);

        PageNumbers.Clear();
        for (int i = 1; i <= totalPages; i++)
            PageNumbers.Add(new HomePageNumberViewModel(i, i == _currentPage));

        OnPropertyChanged(nameof(CurrentPage));
        OnPropertyChanged(nameof(HasMultiplePages));
        OnPropertyChanged(nameof(TotalPages));
        OnPropertyChanged(nameof(HasNoSearchResults));
        PreviousPageCommand.RaiseCanExecuteChanged();
        NextPageCommand.RaiseCanExecuteChanged();
    }

    private IReadOnlyList<ProductSummary> GetFilteredProducts()
    {
        // With no search text this returns Products itself, not a copy.
        if (!HasSearchText) return Products;
        string query = _searchText.Trim();
        return Products
            .Where(product =>
                product.Title.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                product.Subtitle.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                (_productDescriptions.TryGetValue(product.Id, out string? description) &&
                 description.Contains(query, StringComparison.OrdinalIgnoreCase)))
            .ToArray();
    }

    private async Task LoadProductDescriptionsForSearchAsync(IReadOnlyList<ProductSummary> products)
    {
        // The local copy identifies this fetch. Each posted result compares it with the field to
        // detect a newer load.
        int generation = ++_descriptionFetchGeneration;
        async Task LoadProductAsync(ProductSummary product)
        {
            await _descriptionFetchThrottle.WaitAsync();
            try
            {
                ProductDetails details = await _catalog.GetProductAsync(product.Id);
                // Results are applied on the captured context, so the dictionary and collections
                // are touched only there. The disposed and generation checks discard late results.
                _uiContext.Post(_ =>
                {
                    if (_disposed || generation != _descriptionFetchGeneration) return;
                    _productDescriptions[product.Id] = details.Description;
                    // The view is re-filtered on the current page only during a search, since
                    // descriptions do not affect the unfiltered list.
                    if (HasSearchText) GoToPage(_currentPage);
                }, null);
            }
            catch
            {
                // The card still remains usable if one description cannot be loaded.
            }
            finally
            {
                // The slot is released in finally, so a failed request still frees it for the
                // others.
                _descriptionFetchThrottle.Release();
            }
        }
        await Task.WhenAll(products.Select(LoadProductAsync));
    }

    private static string FormatBytesLatin(long bytes)
    {
        // Uses binary units with one decimal in invariant culture. For example, 1536 gives "1.5
        // KB" and 512 gives "512 B".
        if (bytes >= 1_024L * 1_024 * 1_024)
            return (bytes / (1_024d * 1_024 * 1_024)).ToString("0.0", CultureInfo.InvariantCulture) + " GB";
        if (bytes >= 1_024L * 1_024)
            return (bytes / (1_024d * 1_024)).ToString("0.0", CultureInfo.InvariantCulture) + " MB";
        if (bytes >= 1_024L)
            return (bytes / 1_024d).ToString("0.0", CultureInfo.InvariantCulture) + " KB";
        return bytes.ToString(CultureInfo.InvariantCulture) + " B";
    }

    private void OpenSlide(HomeSlideViewModel slide)
    {
        LauncherSlide item = slide.Model;
        // A product slide opens only when its target id matches a product that is currently
        // loaded.
        if (item.TargetType.Equals("product", StringComparison.OrdinalIgnoreCase) &&
            item.TargetSaleItemId is long saleItemId &&
            Products.FirstOrDefault(product => product.Id == saleItemId) is { } product)
        {
            _openProduct(product);
            return;
        }

        // A URL slide opens through the shell only for an absolute https URI. Any other scheme or
        // target type does nothing.
        if (item.TargetType.Equals("url", StringComparison.OrdinalIgnoreCase) &&
            Uri.TryCreate(item.TargetUrl, UriKind.Absolute, out Uri? uri) &&
            uri.Scheme == Uri.UriSchemeHttps)
        {
            try { Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true }); }
            catch { ErrorMessage = HomeStrings.SlideOpenFailed; }
        }
    }

    private void SelectSlide(HomeSlideViewModel? slide)
    {
        CurrentSlide = slide;
        // Restarting the countdown gives a manually chosen slide a full 7 seconds.
        RestartSliderCountdown();
    }

    private void AdvanceSlide(int direction)
    {
        if (Slides.Count < 2 || CurrentSlide is null) return;
        int currentIndex = Slides.IndexOf(CurrentSlide);
        // Adding Slides.Count keeps the modulo non-negative. From index 0 with direction -1 among
        // 4 slides, (0 - 1 + 4) % 4 = 3 wraps to the last slide.
        int nextIndex = (currentIndex + direction + Slides.Count) % Slides.Count;
        CurrentSlide = Slides[nextIndex];
        RestartSliderCountdown();
    }

    private void StartSlider()
    {
        if (!HasMultipleSlides || _disposed) return;
        _slideTimer = new Timer(_ =>
        {
            // Pausing only skips ticks. The timer keeps running, so auto-advance resumes on the
            // next tick after unpausing.
            if (_sliderPaused || _disposed) return;
            _uiContext.Post(_ => AdvanceSlide(1), null);
        }, null, TimeSpan.FromSeconds(7), TimeSpan.FromSeconds(7));
    }

    private void RestartSliderCountdown()
    {
        if (!HasMultipleSlides) return;
        // Change resets both the due time and the period, restarting the 7-second cycle.
        _slideTimer?.Change(TimeSpan.FromSeconds(7), TimeSpan.FromSeconds(7));
    }

    private void StopSlider()
    {
        _slideTimer?.Dispose();
        _slideTimer = null;
    }

    public void Dispose()
    {
        // The flag is set before the timer is disposed. Timer ticks and posted description results
        // that run afterwards see it and do nothing.
        _disposed = true;
        StopSlider();
    }
}
