using RenriDex.Core.Models;

namespace RenriDex.Core.Contracts;

public interface IProductDialogService
{
    /// <summary>Asks for the drive to install the product on; null when cancelled.</summary>
    string? SelectInstallDrive(ProductDetails product, ProductSpaceRequirement requirement);

    /// <summary>Asks for the download folder and the install target; null when cancelled.</summary>
    InstallLocationChoice? SelectInstallLocation(
        ProductDetails product,
        ProductSpaceRequirement requirement,
        string currentDownloadDirectory);

    /// <summary>
    /// True means the downloaded archives are deleted once the install finishes.
    /// </summary>
    bool ConfirmDeleteArchives(ProductDetails product);

    /// <summary>
    /// reason is shown to the user. True means launch anyway, without the CPU fix.
    /// </summary>
    bool ConfirmLaunchWithoutCpuFix(ProductDetails product, string reason);

    bool ConfirmReinstallUpdate(ProductDetails product, ProductUpdate update);
    bool ConfirmForgetUpdate(ProductDetails product, ProductUpdate update);
    bool ConfirmUninstall(ProductDetails product);
    bool ConfirmCancelDownload(string title);

    /// <summary>
    /// warningLevel is passed as plain text. True means enable the mod despite the warning.
    /// </summary>
    bool ConfirmEnableModWithWarning(string modTitle, string warningText, string warningLevel);

    /// <summary>Shows the CPU core choice. Returns the chosen LogicalIndex values sorted; an empty list means automatic, null cancelled.</summary>
    IReadOnlyList<int>? SelectCpuCores(IReadOnlyList<CpuCoreInfo> cores, IReadOnlyList<int> current);
    string? SelectDownloadFolder(ProductDetails product, string currentFolder);
    void ShowDirectDownloadLinks(ProductDetails product, IReadOnlyList<DirectDownloadLink> links, string downloadFolder);
    bool IsElevated { get; }
    /// <summary>
    /// Asks to restart the launcher with elevated rights. IsElevated tells whether it already runs
    /// that way.
    /// </summary>
    bool RequestElevatedRelaunch();
}
