/*
 * Declares navigation calls: four fixed views and one taking a product summary.
 */
using RenriDex.Core.Models;

namespace RenriDex.Modules.Shell;

public interface INavigationService
{
    void ShowHome();
    void ShowLibrary();
    void ShowDownloads();
    void ShowSettings();
    void ShowProduct(ProductSummary product);
}
