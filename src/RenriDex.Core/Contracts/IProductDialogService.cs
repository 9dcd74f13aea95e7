using RenriDex.Core.Models;

namespace RenriDex.Core.Contracts;

public interface IProductDialogService
{
    /// <summary>Выдает выбор диска для свободного товара; null отменяет получение.</summary>
    string? SelectInstallDrive(ProductDetails product, ProductSpaceRequirement requirement);

    /// <summary>Выдает загрузку и цель установки; возвращает null после отмены.</summary>
    InstallLocationChoice? SelectInstallLocation(
        ProductDetails product,
        ProductSpaceRequirement requirement,
        string currentDownloadDirectory);

    bool ConfirmDeleteArchives(ProductDetails product);

    bool ConfirmLaunchWithoutCpuFix(ProductDetails product, string reason);

    bool ConfirmReinstallUpdate(ProductDetails product, ProductUpdate update);
    bool ConfirmForgetUpdate(ProductDetails product, ProductUpdate update);
    bool ConfirmUninstall(ProductDetails product);
    bool ConfirmCancelDownload(string title);

    bool ConfirmEnableModWithWarning(string modTitle, string warningText, string warningLevel);

    /// <summary>Показывает диалог выбора ядер CPU. Выдает отсортированный список LogicalIndex; пустой список = «Авто», null = отмена.</summary>
    IReadOnlyList<int>? SelectCpuCores(IReadOnlyList<CpuCoreInfo> cores, IReadOnlyList<int> current);
    string? SelectDownloadFolder(ProductDetails product, string currentFolder);
    void ShowDirectDownloadLinks(ProductDetails product, IReadOnlyList<DirectDownloadLink> links, string downloadFolder);
    bool IsElevated { get; }
    bool RequestElevatedRelaunch();
}
