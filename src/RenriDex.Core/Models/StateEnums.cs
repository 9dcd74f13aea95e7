/*
 * Shared enums for access kind, local product state, operation stages, mod state, launch status
 * and update state. Every enum ends with aliases that reuse an earlier member's value;
 * ProductLocalState, ModOperationLocalState and ProductUpdateLocalState also slip a few new values
 * in among them.
 */
namespace RenriDex.Core.Models;

public enum ProductAccessKind
{
    Paid,
    Free,
    ProductCredit = Free,
    PurchaseRequired = Paid,
}

public enum ProductLocalState
{
    NotOwned,
    ReadyToDownload,
    Downloading,
    Paused,
    ReadyToInstall,
    Installing,
    Installed,
    UpdateAvailable,
    RightExpired,
    /// <summary>
    /// Aliases share values, so a switch cannot list both NotOwned and NotInstalled, and ToString
    /// may print either name for a shared value.
    /// </summary>
    NotInstalled = NotOwned,
    Available = ReadyToDownload,
    Downloaded = ReadyToInstall,
    /// <summary>
    /// RightExpired is 8, so Preparing is 9 and Failed continues at 10.
    /// </summary>
    Preparing = RightExpired + 1,
    Failed,
    Blocked = NotOwned,
    Processing = Installing,
    Preloading = Downloading,
    MockPlayable = Installed,
}

public enum ProductOperationStage
{
    Preparing,
    Downloading,
    Verifying,
    DownloadCompleted,
    Extracting,
    Installing,
    InstallCompleted,
    BackingUp,
    RollingBack,
    Completed,
    ConfirmingWithServer,
    RepairingInstall,
    WritingInstallReceipt,
    Disabling,
    Download = Downloading,
    Finalizing = InstallCompleted,
    Ready = Completed,
}

public enum ModOperationLocalState
{
    Available,
    Downloading,
    Paused,
    Verifying,
    Installing,
    Completed,
    Failed,
    Queued,
    Downloaded,
    NotInstalled = Available,
    Installed = Completed,
    Patching = Installing,
    /// <summary>
    /// Downloaded is 8, so WaitingForFiles is 9.
    /// </summary>
    WaitingForFiles = Downloaded + 1,
    Running = Downloading,
    Working = Installing,
    Idle = Available,
    Absent = Available,
}

public enum ProductLaunchStatus
{
    Started,
    AlreadyRunning,
    ProductBusy,
    SiderExitedEarly,
    CpuFixFailed,
    ContentKeyUnavailable,
    ContentKeyHandshakeFailed,
    NeedsSider = CpuFixFailed,
}

public enum ProductUpdateLocalState
{
    Available = 0,
    Downloading = 1,
    Paused = 2,
    ReadyToInstall = 3,
    Installing = 4,
    Installed = 5,
    Failed = 6,
    Idle = Available,
    Downloaded = ReadyToInstall,
    /// <summary>
    /// Queued 7 and Preparing 8 follow Failed 6, while Completed and Extracted equal ReadyToInstall
    /// (3).
    /// </summary>
    Queued = 7,
    Preparing = 8,
    Completed = ReadyToInstall,
    Extracted = ReadyToInstall,
    Extracting = Installing,
    NotDownloaded = Available,
}
