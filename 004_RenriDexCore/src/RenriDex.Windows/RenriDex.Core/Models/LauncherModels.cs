namespace RenriDex.Core.Models;

public enum ProductAccessKind
{
    Paid,
    Free,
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
}
