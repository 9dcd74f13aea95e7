/*
 * Loads the user's owned products from the library service into an observable list. Each item's
 * State is replaced with the local state from the operations service, and its Version with the
 * installed version when there is one. The constructor starts a load without awaiting it, and the
 * refresh command runs the same load again. IsLoading, ErrorMessage and IsEmpty let a view show
 * progress, a failure or an empty library.
 */
using System.Collections.ObjectModel;
using RenriDex.Core.Contracts;
using RenriDex.Core.Models;
using RenriDex.Core.Primitives;

namespace RenriDex.Modules.Library;

public sealed class LibraryViewModel : ObservableObject
{
    private readonly ILibraryService _library;
    private readonly IProductOperationService _operations;

    public LibraryViewModel(ILibraryService library, IProductOperationService operations, Action<ProductSummary> openProduct)
    {
        _library = library; _operations = operations;
        OpenProductCommand = new(openProduct);
        RefreshCommand = new(() => LoadAsync());
        // Not awaited. LoadAsync catches its own exceptions into ErrorMessage, so a failure
        // surfaces there rather than escaping.
        _ = LoadAsync();
    }

    public ObservableCollection<ProductSummary> Products { get; } = [];
    public RelayCommand<ProductSummary> OpenProductCommand { get; }
    public AsyncRelayCommand RefreshCommand { get; }
    private bool _isLoading;
    private string _errorMessage = string.Empty;
    /// <summary>
    /// IsEmpty is computed from IsLoading, so its change notification is raised whenever the
    /// loading flag actually changes.
    /// </summary>
    public bool IsLoading { get => _isLoading; private set { if (SetProperty(ref _isLoading, value)) OnPropertyChanged(nameof(IsEmpty)); } }
    public string ErrorMessage { get => _errorMessage; private set => SetProperty(ref _errorMessage, value); }
    /// <summary>
    /// True only when idle, with no products and no error, so a running load or a failure is never
    /// shown as an empty library.
    /// </summary>
    public bool IsEmpty => !IsLoading && Products.Count == 0 && string.IsNullOrWhiteSpace(ErrorMessage);

    private async Task LoadAsync()
    {
        IsLoading = true; ErrorMessage = string.Empty;
        try
        {
            var products = await _library.GetOwnedProductsAsync();
            // Cleared only after the fetch succeeds, so a failed refresh keeps the previous list.
            Products.Clear();
            // If GetInstalledVersion returns null, the version from the library is kept.
            foreach (var product in products) Products.Add(product with { State = _operations.GetLocalState(product), Version = _operations.GetInstalledVersion(product) ?? product.Version });
        }
        catch (Exception exception) { ErrorMessage = exception.Message; }
        finally { IsLoading = false; OnPropertyChanged(nameof(IsEmpty)); }
    }
}
