/*
 * Backs a product detail screen: it loads the product's entitlement and details from the catalog,
 * then exposes many derived properties and commands for binding. Download, install, update, launch
 * and mod work is handed to the injected services, and this class turns their progress reports and
 * stored states back into labels and progress values. A 500 ms timer posts to the UI context
 * captured in the constructor to poll mod runtime states and the shared download queue.
 * Entitlement failures on a product the summary already showed as owned are retried on a growing
 * delay, and mod purchases are watched by per-mod polling loops. Dispose must be called to stop
 * the timer, the pending entitlement retry and the payment watchers.
 */
using RenriDex.Core.Contracts;
using RenriDex.Core.Models;
using RenriDex.Core.Primitives;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading.Tasks;

namespace RenriDex.Modules.ProductDetails;
using ProductDetails = RenriDex.Core.Models.ProductDetails;

/// <summary>
/// Implements IDisposable because it owns a timer that keeps firing every 500 ms, plus cancellation
/// sources for entitlement retries and mod payment watchers.
/// </summary>
public sealed class ProductDetailsViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Waits in seconds before each entitlement retry, indexed by _entitlementRetryAttempt. For
    /// example, the first failure waits 8 s and the third waits 30 s. After six scheduled retries
    /// (473 s in total) ScheduleEntitlementRetry stops scheduling until ClearEntitlementRetry
    /// resets the index.
    /// </summary>
    private static readonly int[] EntitlementRetryDelaysSeconds =
    {
        8, 15, 30, 60, 120, 240
    };

    /// <summary>
    /// Shared by FormatPersianDate to split a local date into Persian year, month and day parts.
    /// </summary>
    private static readonly System.Globalization.PersianCalendar PersianDateCalendar = new();

    private readonly ICatalogService _catalog;
    private readonly ILauncherCommerceService _commerce;
    private readonly IProductOperationService _operations;
    /// <summary>
    /// The operation service cast to IDownloadService, or null when it does not implement that
    /// interface. When null, queue polling is skipped entirely, and pausing a running download only
    /// cancels the local token.
    /// </summary>
    private readonly IDownloadService? _downloads;
    private readonly IProductUpdateService _updates;
    private readonly IProductDialogService _dialogs;
    private readonly Action _back;
    /// <summary>
    /// Holds every mod of the loaded product. _visibleMods is rebuilt from it by ApplyModFilter, so
    /// any change here must be followed by a filter pass for the list on screen to match.
    /// </summary>
    private readonly ObservableCollection<ModItemViewModel> _mods = new();
    private readonly ObservableCollection<ModItemViewModel> _visibleMods = new();
    /// <summary>
    /// Mirrors Details.Updates in list order. LatestUpdate does not read it directly and relies on
    /// _nextPendingUpdate, which RefreshPendingUpdate recomputes.
    /// </summary>
    private readonly ObservableCollection<ProductUpdate> _updateList = new();
    /// <summary>
    /// Holds one cancellation source per mod id while its payment is being watched.
    /// WatchModPaymentAsync replaces an existing entry for the same mod, and Dispose cancels every
    /// entry.
    /// </summary>
    private readonly Dictionary<long, CancellationTokenSource> _modPaymentWatchers = new();
    /// <summary>
    /// With a 10 s poll and a 45 min cap, a payment watcher makes at most about 270 checks. Each
    /// check also waits for the checkout call, so in practice there are fewer.
    /// </summary>
    private static readonly TimeSpan ModPaymentPollInterval = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan ModPaymentWatchLimit = TimeSpan.FromMinutes(45);
    private ProductDetails? _details;
    private ProductSummary _product;
    private string _progressText = "";
    private bool _isVerifyingPhase;
    private string _manualCpuSummary = "";
    private double _progress;
    /// <summary>
    /// The starting filter value. MatchesCategory treats it as matching every mod, and
    /// ApplyModFilter falls back to it for a blank category.
    /// </summary>
    private string _selectedModCategory = "همه";
    private ModItemViewModel? _selectedMod;
    private ModItemViewModel? _pendingPurchaseMod;
    private ProductUpdate? _selectedUpdate;
    private bool _isCpuFixEnabled;
    /// <summary>
    /// Starts enabled only until LoadAsync sets it from whether the manifest requires Sider.
    /// </summary>
    private bool _isSiderEnabled = true;
    private double _modProgress;
    private string _modOperationTitle = "مدیریت ماد‌ها";
    private string _modOperationDetail = "";
    private bool _isCpuFixVisible;
    private bool _isSiderVisible;
    private bool _isOnlineSupportVisible;
    private bool _canOpenGameSettings;
    private bool _isTutorialsVisible;
    private bool _isUsageGuideVisible;
    private bool _isUsageGuideDialogOpen;
    private string _operationError = "";
    /// <summary>
    /// Starts true so IsProductLocked and IsProductContentVisible are both false until the first
    /// load ends. This keeps either panel from showing before the entitlement is known.
    /// </summary>
    private bool _isLoading = true;
    /// <summary>
    /// A plain field rather than a property, so code that changes it must call RaiseStateProperties
    /// for IsProgressVisible and related bindings to update.
    /// </summary>
    private bool _isOperationBusy;
    /// <summary>
    /// Exists only while a base download or install runs. The finally block of
    /// ExecuteSmartActionAsync disposes it and sets it back to null.
    /// </summary>
    private CancellationTokenSource? _operationCancellation;
    private CancellationTokenSource? _updateCancellation;
    private ProductLocalState _state = ProductLocalState.NotInstalled;
    private ProductUpdateLocalState _updateState = ProductUpdateLocalState.Idle;
    private bool _isUpdateBusy;
    private bool _isModOperationBusy;
    /// <summary>
    /// Id of the mod whose background operation the mod panel is showing. RefreshModRuntimeStates
    /// uses a non-null value with no active operation to detect that the operation finished, then
    /// resets the panel once.
    /// </summary>
    private long? _runtimePanelModId;
    /// <summary>
    /// Incremented when a base operation starts and again when it ends. The progress callback drops
    /// any report whose captured value no longer matches, so a late report cannot overwrite the
    /// final state.
    /// </summary>
    private int _productOperationGeneration;
    private int _updateOperationGeneration;
    private bool _isModInstallProgress;
    /// <summary>
    /// Bumped when a mod operation starts, when a download is paused, and in ToggleModAsync's
    /// finally block. This stops the running operation's progress callback from moving the mod
    /// panel.
    /// </summary>
    private long _modProgressGeneration;
    private string _displayVersion;
    private bool _isSettingsMenuOpen;
    private string _productStorageText = "در حال محاسبه...";
    private string _storageBreakdownText = "";
    private bool _isStorageRefreshing;
    private readonly System.Threading.Timer _modRefreshTimer;
    /// <summary>
    /// Captured once in the constructor. When the view model is built without a
    /// SynchronizationContext, this is null and the timer callback posts nothing, so no polling
    /// happens.
    /// </summary>
    private readonly SynchronizationContext? _uiContext;
    private bool _disposed;
    private bool _entitlementUnavailable;
    private string? _entitlementFailureDetail;
    private int _entitlementRetryAttempt;
    private CancellationTokenSource? _entitlementRetryCts;
    /// <summary>
    /// Optional reconnect hook used before an entitlement retry. When it is null,
    /// RetryEntitlementAfterAsync goes straight to LoadAsync.
    /// </summary>
    private readonly Func<Task<bool>>? _reconnect;
    private readonly Func<string?>? _vipPageUrl;
    /// <summary>
    /// Keeps timer ticks from starting a second GetQueueAsync while the previous one is still
    /// awaited.
    /// </summary>
    private bool _queueRefreshBusy;
    private bool _isUninstalling;
    /// <summary>
    /// Fields and commands are set up before the UI context is captured and before the timer and
    /// LoadAsync start, so every callback sees a fully built object. The async handlers are started
    /// and not awaited.
    /// </summary>
    public ProductDetailsViewModel(ICatalogService catalog, ILauncherCommerceService commerce, IProductOperationService operations, IProductUpdateService updates, IProductDialogService dialogs, ProductSummary product, Action back, Func<Task<bool>>? reconnect = null, Func<string?>? vipPageUrl = null)
    {
        _catalog = catalog;
        _commerce = commerce;
        _operations = operations;
        // The same object is used both as the operation service and, when it supports it, as the
        // shared download queue.
        _downloads = operations as IDownloadService;
        _updates = updates;
        _dialogs = dialogs;
        _back = back;
        Product = product;
        _displayVersion = product.Version;
        _state = product.State;
        _reconnect = reconnect;
        _vipPageUrl = vipPageUrl;
        BackCommand = new RelayCommand(_back);
        SmartActionCommand = new RelayCommand(() => _ = ExecuteSmartActionAsync());
        RefreshOwnershipCommand = new RelayCommand(() => _ = RefreshOwnershipAsync());
        BuyPermanentlyCommand = new RelayCommand(() => _ = BuyProductPermanentlyAsync());
        ToggleModCommand = new RelayCommand<ModItemViewModel>(mod => _ = ToggleModAsync(mod!));
        FilterModsCommand = new RelayCommand<string>(ApplyModFilter);
        CloseModDetailsCommand = new RelayCommand(() => SelectedMod = null);
        ConfirmModPurchaseCommand = new RelayCommand(() => _ = ConfirmModPurchaseAsync());
        CancelModPurchaseCommand = new RelayCommand(() => PendingPurchaseMod = null);
        ActivateWithVipCommand = new RelayCommand(OpenVipPage);
        ShowUpdateDetailsCommand = new RelayCommand<ProductUpdate>(update => SelectedUpdate = update);
        CloseUpdateDetailsCommand = new RelayCommand(() => SelectedUpdate = null);
        PrepareUpdateCommand = new RelayCommand(() => _ = ExecuteUpdateActionAsync());
        ReinstallUpdateCommand = new RelayCommand(ReinstallUpdate);
        ForgetUpdateCommand = new RelayCommand(ForgetUpdate);
        SettingsCommand = new RelayCommand(() => IsSettingsMenuOpen = !IsSettingsMenuOpen);
        OpenGameSettingsCommand = new RelayCommand(OpenGameSettings);
        OpenInstallFolderCommand = new RelayCommand(OpenInstallFolder);
        ChangeInstallLocationCommand = new RelayCommand(ChangeInstallLocation);
        ChangeDownloadLocationCommand = new RelayCommand(ChangeDownloadLocation);
        ResetDownloadLocationCommand = new RelayCommand(ResetDownloadLocation);
        OpenDownloadFolderCommand = new RelayCommand(OpenDownloadFolder);
        ShowDirectLinksCommand = new RelayCommand(() => _ = ShowDirectLinksAsync());
        UninstallCommand = new RelayCommand(() => _ = UninstallAsync());
        OnlineSupportCommand = new RelayCommand(OpenOnlineSupport);
        TutorialsCommand = new RelayCommand(OpenTutorials);
        OpenUsageGuideCommand = new RelayCommand(() => IsUsageGuideDialogOpen = true);
        CloseUsageGuideCommand = new RelayCommand(() => IsUsageGuideDialogOpen = false);
        // The manual storage refresh is disabled while a scan runs. IsStorageRefreshing's setter
        // calls RaiseCanExecuteChanged so the button re-enables afterwards.
        RefreshStorageUsageCommand = new RelayCommand(() => _ = RefreshStorageUsageManuallyAsync(), () => !IsStorageRefreshing);
        ConfigureManualCpuCommand = new RelayCommand(ConfigureManualCpu);
        _uiContext = SynchronizationContext.Current;
        // The timer callback runs on a thread-pool thread. It posts to the captured context so the
        // mod collections and bound properties are touched on the thread that created the view
        // model. It starts after 500 ms and repeats every 500 ms until Dispose.
        _modRefreshTimer = new System.Threading.Timer(state =>
        {
            _uiContext?.Post(_ =>
            {
                RefreshModRuntimeStates();
                _ = RefreshSharedOperationStateAsync();
            }, null);
        }, null, 500, 500);
        // LoadAsync runs synchronously up to its first await, and IsLoading is already true.
        _ = LoadAsync();
    }

    public ProductSummary Product { get; private set; }
    /// <summary>
    /// The setter raises the lock, content and VIP properties because each of them combines
    /// IsLoading with the entitlement check.
    /// </summary>
    public bool IsLoading
    {
        get => _isLoading;
        private set
        {
            if (SetProperty(ref _isLoading, value))
            {
                OnPropertyChanged(nameof(IsProductLocked));
                OnPropertyChanged(nameof(IsProductContentVisible));
                OnPropertyChanged(nameof(IsUnlockedByVip));
                OnPropertyChanged(nameof(CanBuyPermanently));
                OnPropertyChanged(nameof(CanActivateWithVip));
            }
        }
    }
    public bool IsUninstalling
    {
        get => _isUninstalling;
        private set => SetProperty(ref _isUninstalling, value);
    }
    public bool IsSettingsMenuOpen { get => _isSettingsMenuOpen; set => SetProperty(ref _isSettingsMenuOpen, value); }
    public string DisplayVersion { get => _displayVersion; private set => SetProperty(ref _displayVersion, value); }
    public string ProductStorageText { get => _productStorageText; private set => SetProperty(ref _productStorageText, value); }
    public string StorageBreakdownText { get => _storageBreakdownText; private set => SetProperty(ref _storageBreakdownText, value); }
    public bool IsStorageRefreshing
    {
        get => _isStorageRefreshing;
        private set
        {
            if (SetProperty(ref _isStorageRefreshing, value))
            {
                OnPropertyChanged(nameof(StorageRefreshLabel));
                RefreshStorageUsageCommand.RaiseCanExecuteChanged();
            }
        }
    }
    public string StorageRefreshLabel => IsStorageRefreshing ? "در حال محاسبه..." : "محاسبه دوباره";
    /// <summary>
    /// Needs a positive AccessId, a manifest, a local state other than NotInstalled, and a manifest
    /// AccessId equal to the summary's. For example, a summary AccessId of 42 with a manifest
    /// AccessId of 41 yields false, and the screen shows as locked.
    /// </summary>
    public bool HasValidEntitlement =>
        Details?.Summary.AccessId is > 0 &&
        Details.Manifest is not null &&
        Details.Summary.State != ProductLocalState.NotInstalled &&
        Details.Manifest.AccessId == Details.Summary.AccessId;
    /// <summary>
    /// Both are false while loading. After loading exactly one of them is true.
    /// </summary>
    public bool IsProductLocked => !IsLoading && !HasValidEntitlement;
    public bool IsProductContentVisible => !IsLoading && HasValidEntitlement;
    /// <summary>
    /// Set by MarkEntitlementUnavailable and cleared by ClearEntitlementRetry. Each of them raises
    /// this property and the two locked-panel texts.
    /// </summary>
    public bool IsOwnedButManifestUnavailable => _entitlementUnavailable;
    public string LockedProductTitle => IsOwnedButManifestUnavailable
        ? "اتصال برقرار می‌شود"
        : Product.AccessKind == ProductAccessKind.ProductCredit
            ? "قفل محصول"
            : "این محصول رایگان نیست";
    /// <summary>
    /// When the manifest is temporarily unavailable, the text shows the delay at the current retry
    /// index. Once the index passes the last entry, it shows the open-ended wording. It also
    /// appends any failure detail that LoadAsync recorded.
    /// </summary>
    public string LockedProductDescription => IsOwnedButManifestUnavailable
            ? "اتصال اکانت برقرار است؛ اما آخرین نسخهٔ بستهٔ این محصول هنوز پاسخ نداده. " +
              (_entitlementRetryAttempt < EntitlementRetryDelaysSeconds.Length
                  ? $"سامانه تا {EntitlementRetryDelaysSeconds[_entitlementRetryAttempt]} ثانیهٔ دیگر با همان نشست دوباره بررسی می‌کند."
                  : "سامانه به‌صورت خودکار با همان نشست بررسی را ادامه می‌دهد.") +
              (string.IsNullOrWhiteSpace(_entitlementFailureDetail)
                  ? ""
                  : Environment.NewLine + Environment.NewLine + "پاسخ سامانه: " + _entitlementFailureDetail)
        : Product.AccessKind != ProductAccessKind.ProductCredit
            ? !Product.VipAccessEnabled
                ? "این محصول برای این اکانت قفل است."
                : "این محصول قبلاً با VIP باز شده است. برای استفاده، وضعیت اشتراک را به‌روزرسانی کنید."
            : "این بسته با رمز UNRAR محافظت شده است. استخراج آن در نسخهٔ فعلی پشتیبانی نمی‌شود.";
    /// <summary>
    /// Empty until a manifest is loaded. Otherwise it combines the product's space estimate with
    /// the free space on the install drive, which GetInstallDriveFreeSpaceText returns as empty
    /// when no install location is set.
    /// </summary>
    public string ProductSpaceRequirementText => Details?.Manifest is null
        ? ""
        : FormatSpaceRequirement(ProductSpaceCalculator.ForProduct(Details.Manifest), "حجم تقریبی نصب این محصول") + GetInstallDriveFreeSpaceText();
    public ProductDetails? Details { get => _details; private set => SetProperty(ref _details, value); }
    public ObservableCollection<ModItemViewModel> Mods => _mods;
    public ObservableCollection<ModItemViewModel> VisibleMods => _visibleMods;
    public ObservableCollection<ProductUpdate> Updates => _updateList;
    /// <summary>
    /// These flags scan Mods on every read, so NotifyModCategoryAvailability must be raised
    /// whenever Mods is refilled or cleared.
    /// </summary>
    public bool HasGameplayMods => Mods.Any(x => MatchesCategory(x.Model, "گیم پلی"));
    public bool HasFaceMods => Mods.Any(x => MatchesCategory(x.Model, "صورت"));
    public bool HasScoreboardMods => Mods.Any(x => MatchesCategory(x.Model, "تابلو"));
    public bool HasOptionFileMods => Mods.Any(x => MatchesCategory(x.Model, "فایل آپشن"));
    public bool HasGraphicsMods => Mods.Any(x => MatchesCategory(x.Model, "گرافیک"));
    public bool HasSystemMods => Mods.Any(x => MatchesCategory(x.Model, "سیستم"));
    public bool HasOtherMods => Mods.Any(x => MatchesCategory(x.Model, "سایر"));
    public RelayCommand BackCommand { get; }
    public RelayCommand SmartActionCommand { get; }
    public RelayCommand RefreshOwnershipCommand { get; }
    public RelayCommand BuyPermanentlyCommand { get; }
    /// <summary>
    /// Needs a finished load, a valid entitlement and a summary unlocked by subscription.
    /// CanBuyPermanently further requires that the product can be bought.
    /// </summary>
    public bool IsUnlockedByVip => !IsLoading && HasValidEntitlement && Product.UnlockedByVipSubscription;
    public bool CanBuyPermanently => IsUnlockedByVip && Product.CanBuy;
    public RelayCommand<ModItemViewModel> ToggleModCommand { get; }
    public RelayCommand<string> FilterModsCommand { get; }
    public string SelectedModCategory { get => _selectedModCategory; private set => SetProperty(ref _selectedModCategory, value); }
    public RelayCommand CloseModDetailsCommand { get; }
    public RelayCommand ConfirmModPurchaseCommand { get; }
    public RelayCommand CancelModPurchaseCommand { get; }
    public RelayCommand ActivateWithVipCommand { get; }
    public ModItemViewModel? PendingPurchaseMod
    {
        get => _pendingPurchaseMod;
        private set
        {
            if (SetProperty(ref _pendingPurchaseMod, value))
            {
                OnPropertyChanged(nameof(IsModPurchaseDialogOpen));
            }
        }
    }
    public bool IsModPurchaseDialogOpen => PendingPurchaseMod is not null;
    /// <summary>
    /// Invokes the URL provider on every evaluation. The VIP option appears only for a truly locked
    /// product, not one waiting on an entitlement retry.
    /// </summary>
    public bool CanActivateWithVip =>
        IsProductLocked &&
        !IsOwnedButManifestUnavailable &&
        Product.VipAccessEnabled &&
        !string.IsNullOrEmpty(_vipPageUrl?.Invoke());
    public RelayCommand<ProductUpdate> ShowUpdateDetailsCommand { get; }
    public RelayCommand CloseUpdateDetailsCommand { get; }
    public RelayCommand PrepareUpdateCommand { get; }
    public RelayCommand SettingsCommand { get; }
    public RelayCommand OpenGameSettingsCommand { get; }
    public RelayCommand OpenInstallFolderCommand { get; }
    public RelayCommand ChangeInstallLocationCommand { get; }
    public RelayCommand ChangeDownloadLocationCommand { get; }
    public RelayCommand ResetDownloadLocationCommand { get; }
    public RelayCommand OpenDownloadFolderCommand { get; }
    public RelayCommand ShowDirectLinksCommand { get; }
    public RelayCommand UninstallCommand { get; }
    public RelayCommand OnlineSupportCommand { get; }
    public RelayCommand TutorialsCommand { get; }
    public RelayCommand OpenUsageGuideCommand { get; }
    public RelayCommand CloseUsageGuideCommand { get; }
    public RelayCommand RefreshStorageUsageCommand { get; }
    /// <summary>
    /// The override is saved through the service only when details are loaded and the user may
    /// toggle it. LoadAsync writes the backing field directly so loading never saves an override.
    /// </summary>
    public bool IsCpuFixEnabled
    {
        get => _isCpuFixEnabled;
        set
        {
            if (SetProperty(ref _isCpuFixEnabled, value) && Details is not null && CanToggleCpuFix)
            {
                _operations.SetCpuFixOverride(Details, value);
            }
        }
    }
    /// <summary>
    /// Turning Sider off while it is visible also turns the CPU fix off. By then CanToggleCpuFix is
    /// already false, so the IsCpuFixEnabled setter would skip saving. That is why the field is
    /// written and SetCpuFixOverride is called here directly.
    /// </summary>
    public bool IsSiderEnabled
    {
        get => _isSiderEnabled;
        set
        {
            if (!SetProperty(ref _isSiderEnabled, value))
            {
                return;
            }
            OnPropertyChanged(nameof(CanToggleSider));
            OnPropertyChanged(nameof(CanToggleCpuFix));
            if (!value && IsSiderVisible && _isCpuFixEnabled)
            {
                _isCpuFixEnabled = false;
                OnPropertyChanged(nameof(IsCpuFixEnabled));
                if (Details is not null)
                {
                    _operations.SetCpuFixOverride(Details, false);
                }
            }
        }
    }
    public RelayCommand ConfigureManualCpuCommand { get; }
    public string ManualCpuSummary { get => _manualCpuSummary; private set => SetProperty(ref _manualCpuSummary, value); }

    /// <summary>
    /// A null or empty saved affinity is shown as using all logical cores. A non-empty one is shown
    /// as its count.
    /// </summary>
    private void RefreshManualCpuSummary()
    {
        if (Details is null)
        {
            ManualCpuSummary = "";
            return;
        }

        var selected = _operations.GetManualCpuAffinity(Details);
        ManualCpuSummary = selected is { Count: > 0 } ? $"{selected.Count} هسته انتخاب شده" : "همه هسته‌های منطقی";
    }

    /// <summary>
    /// A null dialog result means the user cancelled and nothing is saved. An empty selection is
    /// saved as null, meaning all cores.
    /// </summary>
    private void ConfigureManualCpu()
    {
        if (Details is null)
        {
            return;
        }

        var cores = _operations.GetCpuCores();
        if (cores.Count == 0)
        {
            ManualCpuSummary = "هسته‌های CPU در این سیستم شناسایی نشدند.";
            return;
        }

        var selected = _operations.GetManualCpuAffinity(Details);
        var result = _dialogs.SelectCpuCores(cores, selected);
        if (result is null)
        {
            return;
        }

        _operations.SetManualCpuAffinity(Details, result.Count > 0 ? result : null);
        RefreshManualCpuSummary();
    }
    public bool IsCpuFixVisible { get => _isCpuFixVisible; private set => SetProperty(ref _isCpuFixVisible, value); }
    public bool IsSiderVisible { get => _isSiderVisible; private set => SetProperty(ref _isSiderVisible, value); }
    public bool IsOnlineSupportVisible { get => _isOnlineSupportVisible; private set => SetProperty(ref _isOnlineSupportVisible, value); }
    public bool CanOpenGameSettings { get => _canOpenGameSettings; private set => SetProperty(ref _canOpenGameSettings, value); }
    public bool IsTutorialsVisible { get => _isTutorialsVisible; private set => SetProperty(ref _isTutorialsVisible, value); }
    public bool IsUsageGuideVisible { get => _isUsageGuideVisible; private set => SetProperty(ref _isUsageGuideVisible, value); }
    public bool IsUsageGuideDialogOpen { get => _isUsageGuideDialogOpen; set => SetProperty(ref _isUsageGuideDialogOpen, value); }
    public string UsageGuideContent => Details?.UsageGuideContent ?? "";
    /// <summary>
    /// True when no manifest is loaded, because the comparison is with true rather than false.
    /// </summary>
    public bool CanToggleSider => Details?.Manifest?.Launch.RequiresSider != true;
    /// <summary>
    /// Needs a manifest that allows user override. When Sider is shown, Sider must also be enabled,
    /// matching the rule IsSiderEnabled enforces.
    /// </summary>
    public bool CanToggleCpuFix => Details?.Manifest?.Launch.CpuCompatibility.AllowUserOverride == true && (!IsSiderVisible || IsSiderEnabled);
    public string CpuFixModeText
    {
        get
        {
            // The mode is trimmed and lower-cased, so " Always " counts as always. A missing or
            // unknown mode falls to the third label.
            var mode = Details?.Manifest?.Launch.CpuCompatibility.DefaultMode?.Trim().ToLowerInvariant();
            return mode == "always" ? "فعال" : mode == "auto" ? "خودکار" : "غیرفعال";
        }
    }
    public string OperationError { get => _operationError; private set { if (SetProperty(ref _operationError, value)) OnPropertyChanged(nameof(HasOperationError)); } }
    public bool HasOperationError => !string.IsNullOrWhiteSpace(OperationError);
    public double ModProgress { get => _modProgress; private set => SetProperty(ref _modProgress, value); }
    public string ModOperationTitle { get => _modOperationTitle; private set => SetProperty(ref _modOperationTitle, value); }
    public string ModOperationDetail { get => _modOperationDetail; private set => SetProperty(ref _modOperationDetail, value); }
    public ModItemViewModel? SelectedMod { get => _selectedMod; set { if (SetProperty(ref _selectedMod, value)) OnPropertyChanged(nameof(IsModDialogOpen)); } }
    public bool IsModDialogOpen => SelectedMod is not null;
    public ProductUpdate? SelectedUpdate { get => _selectedUpdate; set { if (SetProperty(ref _selectedUpdate, value)) { OnPropertyChanged(nameof(IsUpdateDialogOpen)); OnPropertyChanged(nameof(SelectedUpdateOptionFileLabel)); OnPropertyChanged(nameof(SelectedUpdateReleaseType)); } } }
    public bool IsUpdateDialogOpen => SelectedUpdate is not null;
    public string SelectedUpdateOptionFileLabel => SelectedUpdate?.HasOptionFile == true ? "دارای فایل آپشن" : "بدون فایل آپشن";
    public string SelectedUpdateReleaseType => SelectedUpdate?.IsMandatory == true ? "اصلاحی و اجباری" : "اختیاری";
    public bool HasUpdates => Updates.Count > 0;
    /// <summary>
    /// Prefers the earliest uninstalled update found by RefreshPendingUpdate. When every update is
    /// installed, it falls back to the first update in list order.
    /// </summary>
    public ProductUpdate? LatestUpdate => _nextPendingUpdate ?? Updates.FirstOrDefault();
    private ProductUpdate? _nextPendingUpdate;
    /// <summary>
    /// Must be rerun after Updates or any install record changes, because LatestUpdate does not
    /// recompute itself. For example, with 1.1 installed and 1.2 and 1.3 not installed, the result
    /// is 1.2.
    /// </summary>
    private void RefreshPendingUpdate()
    {
        _nextPendingUpdate = Details is null
            ? null
            : Updates.Where(update => !_updates.IsUpdateInstalled(Details, update)).OrderBy(update => update, UpdateInstallOrder.Instance).FirstOrDefault();
    }
    public string LatestUpdateSize => LatestUpdate is null ? "—" : FormatBytes(LatestUpdate.TotalSizeBytes);
    public string LatestUpdateSpaceText => LatestUpdate is null
        ? ""
        : FormatSpaceRequirement(ProductSpaceCalculator.ForUpdate(LatestUpdate), "حجم تقریبی نصب این به‌روزرسانی") + GetInstallDriveFreeSpaceText();
    public string LatestUpdateDate => LatestUpdate?.PublishedAt is { } publishedAt ? FormatPersianDate(publishedAt) : "—";
    /// <summary>
    /// Shown while this view model runs an update, or while the stored or queue-mirrored update
    /// state is downloading or installing.
    /// </summary>
    public bool IsUpdateProgressVisible => _isUpdateBusy || _updateState is ProductUpdateLocalState.Downloading or ProductUpdateLocalState.Installing;
    private string UpdateVersionLabel => string.IsNullOrWhiteSpace(LatestUpdate?.Version) ? "—" : $"نسخهٔ {LatestUpdate.Version.Trim()}";
    /// <summary>
    /// Maps the update state to the button text. Labels that carry a version use LatestUpdate's
    /// trimmed version, or a dash when it is blank.
    /// </summary>
    public string UpdateActionLabel => _updateState switch
    {
        ProductUpdateLocalState.Idle => "دانلود " + UpdateVersionLabel,
        ProductUpdateLocalState.Downloading => "در حال دانلود",
        ProductUpdateLocalState.Paused => "ادامهٔ دانلود " + UpdateVersionLabel,
        ProductUpdateLocalState.Downloaded => "نصب " + UpdateVersionLabel,
        ProductUpdateLocalState.Installing => "در حال نصب " + UpdateVersionLabel + "...",
        ProductUpdateLocalState.Installed => UpdateVersionLabel + " نصب شده",
        ProductUpdateLocalState.Failed => "خطا در " + UpdateVersionLabel,
        _ => "به‌روزرسانی"
    };

    public double Progress { get => _progress; private set => SetProperty(ref _progress, value); }
    public string ProgressText { get => _progressText; private set => SetProperty(ref _progressText, value); }
    /// <summary>
    /// Combines the local busy flags with the base and update states. The states can also be set
    /// from the shared queue, so progress shows for work started elsewhere.
    /// </summary>
    public bool IsProgressVisible => _isOperationBusy || _isUpdateBusy ||
                                     _state is ProductLocalState.Downloading or ProductLocalState.Installing ||
                                     _updateState is ProductUpdateLocalState.Downloading or ProductUpdateLocalState.Installing;
    public string ProgressWaitMessage => IsProgressVisible ? "این فرایند ممکن است چند دقیقه طول بکشد. لطفاً تا پایان صبر کنید." : "";
    public bool IsInstallProgress => _state == ProductLocalState.Installing || _updateState == ProductUpdateLocalState.Installing;
    public bool IsModInstallProgress { get => _isModInstallProgress; private set => SetProperty(ref _isModInstallProgress, value); }
    public string RuntimeReadinessLabel => _state switch
    {
        ProductLocalState.Downloaded or ProductLocalState.Installing => "دانلود کامل شد",
        ProductLocalState.Installed or ProductLocalState.UpdateAvailable => "بازی نصب است",
        _ => "بازی نصب نیست"
    };
    /// <summary>
    /// Update activity takes priority over the base product state. Installing is split into
    /// verifying and installing by the phase flag that UpdateProductProgress keeps.
    /// </summary>
    public string ProductOperationTitle => (_isUpdateBusy || _updateState is ProductUpdateLocalState.Downloading or ProductUpdateLocalState.Installing)
        ? (_updateState == ProductUpdateLocalState.Installing ? "در حال نصب به‌روزرسانی" : "در حال دانلود به‌روزرسانی")
        : _state switch
        {
            ProductLocalState.Downloading => "در حال دانلود",
            ProductLocalState.Installing when _isVerifyingPhase => "در حال بررسی فایل‌ها",
            ProductLocalState.Installing => "در حال نصب",
            _ => "دانلود متوقف"
        };
    public string SmartActionLabel
    {
        get
        {
            // An installed product with a pending update shows the update action instead of the
            // launch label. ExecuteSmartActionAsync checks the same condition first.
            if (HasPendingUpdate && _state == ProductLocalState.Installed)
            {
                return UpdateActionLabel;
            }
            return _state switch
            {
                ProductLocalState.NotInstalled => Product.AccessKind == ProductAccessKind.ProductCredit ? "استخراج با رمز" : "دانلود و نصب",
                ProductLocalState.Available => "شروع دانلود",
                ProductLocalState.Paused => "ادامهٔ دانلود",
                ProductLocalState.Downloading => "در حال دانلود",
                ProductLocalState.Downloaded => "نصب بازی",
                ProductLocalState.Installing => "در حال نصب",
                ProductLocalState.Installed => "آماده اجرا",
                ProductLocalState.UpdateAvailable => "نصب " + UpdateVersionLabel,
                _ => "مدیریت بازی"
            };
        }
    }
    /// <summary>
    /// When every update is installed, LatestUpdate falls back to the first update and _updateState
    /// is Installed, so this becomes false.
    /// </summary>
    public bool HasPendingUpdate => LatestUpdate is not null && _updateState != ProductUpdateLocalState.Installed;
    public bool CanReinstallUpdate => LatestUpdate is not null && !_isUpdateBusy && _updateState == ProductUpdateLocalState.Installed;
    public RelayCommand ReinstallUpdateCommand { get; }
    public RelayCommand ForgetUpdateCommand { get; }

    /// <summary>
    /// Clears the install record of the update shown, then recomputes the pending update and its
    /// state. DisplayVersion becomes the first update in list order that is still recorded as
    /// installed, or the base version when none is.
    /// </summary>
    private void ForgetUpdate()
    {
        if (Details is null || LatestUpdate is null || _isUpdateBusy)
        {
            return;
        }

        if (!_dialogs.ConfirmForgetUpdate(Details, LatestUpdate))
        {
            return;
        }

        _updates.ForgetInstalledUpdate(Details, LatestUpdate);
        RefreshPendingUpdate();
        _updateState = _updates.GetUpdateState(Details, LatestUpdate);
        Progress = 0;
        DisplayVersion = Updates.FirstOrDefault(update => _updates.IsUpdateInstalled(Details, update))?.Version ?? Product.Version;
        OnPropertyChanged(nameof(DisplayVersion));
        RaiseUpdateProperties();
        ProgressText = $"{UpdateVersionLabel} از وضعیت نصب/تأیید حذف شد و {UpdateActionLabel}.";
    }

    /// <summary>
    /// Does the same reset as ForgetUpdate, then starts the update action. The state read back from
    /// the service decides whether that action downloads or installs directly.
    /// </summary>
    private void ReinstallUpdate()
    {
        if (Details is null || LatestUpdate is null || _isUpdateBusy)
        {
            return;
        }

        if (!_dialogs.ConfirmReinstallUpdate(Details, LatestUpdate))
        {
            return;
        }

        _updates.ForgetInstalledUpdate(Details, LatestUpdate);
        RefreshPendingUpdate();
        _updateState = _updates.GetUpdateState(Details, LatestUpdate);
        Progress = 0;
        ProgressText = "";
        DisplayVersion = Updates.FirstOrDefault(update => _updates.IsUpdateInstalled(Details, update))?.Version ?? Product.Version;
        OnPropertyChanged(nameof(DisplayVersion));
        RaiseUpdateProperties();
        _ = ExecuteUpdateActionAsync();
    }

    public string StatusLabel
    {
        get
        {
            // Uses the same pending-update precedence as SmartActionLabel, so the status and the
            // button stay consistent.
            if (HasPendingUpdate && _state == ProductLocalState.Installed)
            {
                return "به‌روزرسانی موجود";
            }
            return _state switch
            {
                ProductLocalState.NotInstalled => Product.AccessKind == ProductAccessKind.ProductCredit ? "به رمز نیاز دارد" : "آماده دانلود",
                ProductLocalState.Available => "بازی نصب نیست",
                ProductLocalState.Downloading => "در حال دانلود",
                ProductLocalState.Downloaded => "دانلود کامل شد",
                ProductLocalState.Paused => "دانلود متوقف شده",
                ProductLocalState.Installing => "در حال نصب کامل",
                ProductLocalState.Installed => "نصب کامل شده",
                ProductLocalState.UpdateAvailable => "به‌روزرسانی موجود",
                _ => ""
            };
        }
    }

    /// <summary>
    /// Reloads entitlement and details, and ends in one of three outcomes: locked, temporarily
    /// unavailable with a scheduled retry, or fully loaded. The split depends on whether the
    /// summary held before the call already showed the product as owned.
    /// </summary>
    private async Task LoadAsync()
    {
        IsLoading = true;
        // Taken before the refresh so that a product that vanishes from the list, or a request
        // that throws, is treated as temporary when it was owned before, and as locked otherwise.
        var hadCatalogEntitlement = HasCatalogEntitlement(Product);
        try
        {
            var products = await _catalog.GetLauncherProductsAsync();
            var current = products.FirstOrDefault(item => item.Id == Product.Id);
            if (current is null || !HasCatalogEntitlement(current))
            {
                // An owned product missing from the current list triggers a retry instead of a
                // lock.
                if (current is null && hadCatalogEntitlement)
                {
                    _entitlementFailureDetail = "سرور محصول قبلاً پاسخ داده بود؛ اما محصول در پاسخ فعلی دیده نشد.";
                    MarkEntitlementUnavailable();
                    return;
                }

                // Clearing AccessId and setting NotInstalled makes HasCatalogEntitlement false on
                // the next load, so a later failure locks the product instead of retrying.
                Product = (current ?? Product) with { AccessId = null, State = ProductLocalState.NotInstalled };
                ClearEntitlementRetry();
                ResetLockedProduct();
                return;
            }
            Product = current;
            OnPropertyChanged(nameof(Product));
            Details = await _catalog.GetProductAsync(Product.Id);
            if (!HasValidEntitlement)
            {
                // The list shows ownership but the details carry no manifest, so this is treated
                // as temporary. A manifest whose AccessId does not match locks the product
                // instead.
                if (Details?.Manifest is null)
                {
                    _entitlementFailureDetail = "سرور محصول (تراکنش " +
                        (Details?.Summary.AccessId?.ToString() ?? "نامشخص") +
                        ") بسته دانلود معتبری نداده است.";
                    MarkEntitlementUnavailable();
                    return;
                }
                Product = Product with { AccessId = null, State = ProductLocalState.NotInstalled };
                ClearEntitlementRetry();
                ResetLockedProduct();
                return;
            }

            ClearEntitlementRetry();
            // From here on the details summary replaces the list entry, so the next load's
            // entitlement check uses it.
            Product = Details.Summary;
            OnPropertyChanged(nameof(Product));
            _state = _operations.GetLocalState(Details);
            // Sider is shown when the manifest requires it or the product supports it, and it
            // starts enabled only when required. Setting IsSiderVisible first matters because the
            // IsSiderEnabled setter reads it.
            IsSiderVisible = Details.Manifest?.Launch.RequiresSider == true || Details.Capabilities?.SupportsSider == true;
            IsSiderEnabled = Details.Manifest?.Launch.RequiresSider == true;
            IsCpuFixVisible = Details.Manifest?.Launch.CpuCompatibility.Enabled == true;
            var cpuCompatibility = Details.Manifest?.Launch.CpuCompatibility;
            var cpuDefaultIsOn = IsCpuFixVisible &&
                                  cpuCompatibility?.DefaultMode?.Trim().ToLowerInvariant() == "always";
            // A saved user override wins only when the manifest allows overrides, and a missing
            // override falls back to the default. For example, with DefaultMode "always",
            // overrides allowed and a saved false, the CPU fix starts off.
            var cpuOn = cpuCompatibility?.AllowUserOverride == true
                ? _operations.GetCpuFixOverride(Details) ?? cpuDefaultIsOn
                : cpuDefaultIsOn;
            // With optional Sider, IsSiderEnabled was just set to false, so the CPU fix starts off
            // whatever cpuOn says. The field is written directly so nothing is saved.
            _isCpuFixEnabled = IsCpuFixVisible && (!IsSiderVisible || IsSiderEnabled) && cpuOn;
            OnPropertyChanged(nameof(IsCpuFixEnabled));
            OnPropertyChanged(nameof(CanToggleCpuFix));
            RefreshManualCpuSummary();
            IsOnlineSupportVisible = !string.IsNullOrWhiteSpace(Details.SupportUrl);
            // Game settings need both a configured command and an existing base installation.
            CanOpenGameSettings = !string.IsNullOrWhiteSpace(Details.GameSettingsCommand) && _operations.HasBaseInstallation(Details);
            IsTutorialsVisible = !string.IsNullOrWhiteSpace(Details.TutorialsUrl);
            IsUsageGuideVisible = !string.IsNullOrWhiteSpace(Details.UsageGuideContent);
            OnPropertyChanged(nameof(UsageGuideContent));
            // Mod view models are rebuilt from scratch with installed and enabled flags and
            // runtime progress from the service. The current filter is then reapplied so the
            // visible list matches.
            Mods.Clear();
            foreach (var mod in Details.Mods)
            {
                var item = new ModItemViewModel(mod)
                {
                    IsInstalled = _operations.IsModInstalled(Details, mod),
                    IsEnabled = _operations.IsModEnabled(Details, mod)
                };
                ApplyModRuntimeState(item, _operations.GetModRuntimeState(Details, mod));
                Mods.Add(item);
            }

            NotifyModCategoryAvailability();
            ApplyModFilter(SelectedModCategory);
            Updates.Clear();
            foreach (var update in Details.Updates ?? Array.Empty<ProductUpdate>())
            {
                Updates.Add(update);
            }
            // Uses the first installed update in list order. Otherwise it uses the installed
            // version when it is not blank and not a dash, and otherwise the catalog version.
            DisplayVersion = Updates.FirstOrDefault(update => _updates.IsUpdateInstalled(Details, update))?.Version
                ?? (!string.IsNullOrWhiteSpace(Details.InstalledVersion) && Details.InstalledVersion != "—" ? Details.InstalledVersion : Product.Version);
            RefreshPendingUpdate();
            // The update state is only re-read when an update exists. With no updates, the
            // previous value stays.
            if (LatestUpdate is not null)
            {
                _updateState = _updates.GetUpdateState(Details, LatestUpdate);
            }
            OnPropertyChanged(nameof(HasUpdates));
            OnPropertyChanged(nameof(LatestUpdate));
            OnPropertyChanged(nameof(LatestUpdateSize));
            OnPropertyChanged(nameof(LatestUpdateSpaceText));
            OnPropertyChanged(nameof(LatestUpdateDate));
            OnPropertyChanged(nameof(IsUpdateProgressVisible));
            RaiseUpdateProperties();
            RaiseStateProperties();
            OnPropertyChanged(nameof(ProductSpaceRequirementText));
            OnPropertyChanged(nameof(CanToggleSider));
            if (HasValidEntitlement)
            {
                // The storage scan runs without being awaited, so the load finishes without
                // waiting for the disk walk.
                _ = RefreshStorageUsageAsync();
            }
            else
            {
                ProductStorageText = "—";
                StorageBreakdownText = "";
            }
            OnPropertyChanged(nameof(HasValidEntitlement));
            OnPropertyChanged(nameof(IsProductLocked));
            OnPropertyChanged(nameof(IsProductContentVisible));
            OnPropertyChanged(nameof(LockedProductTitle));
            OnPropertyChanged(nameof(LockedProductDescription));
        }
        catch (Exception ex)
        {
            // Reads optional CommandName and StatusCode properties by reflection, so any exception
            // type carrying them adds to the detail. For example, status 503 with no command and
            // message m gives "HTTP 503 — m".
            if (hadCatalogEntitlement)
            {
                var exceptionType = ex.GetType();
                var commandName = exceptionType.GetProperty("CommandName")?.GetValue(ex) as string;
                var statusCode = exceptionType.GetProperty("StatusCode")?.GetValue(ex);
                _entitlementFailureDetail = string.Join(
                    " — ",
                    new[] { statusCode is null ? "" : $"HTTP {(int)statusCode}", string.IsNullOrWhiteSpace(commandName) ? "" : commandName, ex.Message }
                        .Where(part => part != ""));
                MarkEntitlementUnavailable();
            }
            else
            {
                // A product that was never owned is simply shown locked. The error message is
                // still reported below.
                ResetLockedProduct();
            }
            OperationError = ex.Message;
        }
        finally { IsLoading = false; }
    }

    /// <summary>
    /// Clears the loaded content like a lock but keeps the product summary, then flags the manifest
    /// as unavailable and schedules the next retry.
    /// </summary>
    private void MarkEntitlementUnavailable()
    {
        var current = Product;
        ResetLockedProduct();
        Product = current;
        _entitlementUnavailable = true;
        OnPropertyChanged(nameof(IsOwnedButManifestUnavailable));
        OnPropertyChanged(nameof(LockedProductTitle));
        OnPropertyChanged(nameof(LockedProductDescription));
        ScheduleEntitlementRetry();
    }

    /// <summary>
    /// Cancels any pending retry and resets the attempt index, so a later failure starts again at
    /// the first delay.
    /// </summary>
    private void ClearEntitlementRetry()
    {
        _entitlementRetryCts?.Cancel();
        _entitlementRetryCts?.Dispose();
        _entitlementRetryCts = null;
        _entitlementRetryAttempt = 0;
        if (_entitlementUnavailable)
        {
            _entitlementUnavailable = false;
            OnPropertyChanged(nameof(IsOwnedButManifestUnavailable));
            OnPropertyChanged(nameof(LockedProductTitle));
            OnPropertyChanged(nameof(LockedProductDescription));
        }
    }

    /// <summary>
    /// Replaces any pending retry, reads the delay for the current index and then advances it. For
    /// example, the third call waits 30 s. Nothing is scheduled after disposal or once all six
    /// delays are used.
    /// </summary>
    private void ScheduleEntitlementRetry()
    {
        if (_disposed || _entitlementRetryAttempt >= EntitlementRetryDelaysSeconds.Length)
        {
            return;
        }

        _entitlementRetryCts?.Cancel();
        _entitlementRetryCts?.Dispose();
        var cts = new CancellationTokenSource();
        _entitlementRetryCts = cts;
        var delay = TimeSpan.FromSeconds(EntitlementRetryDelaysSeconds[_entitlementRetryAttempt]);
        _entitlementRetryAttempt++;
        _ = RetryEntitlementAfterAsync(delay, cts.Token);
    }

    /// <summary>
    /// A cancelled delay ends quietly. A retry that wakes during disposal or during another load
    /// does nothing, and that load decides what happens next.
    /// </summary>
    private async Task RetryEntitlementAfterAsync(TimeSpan delay, CancellationToken token)
    {
        try
        {
            await Task.Delay(delay, token);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        if (token.IsCancellationRequested || _disposed || IsLoading)
        {
            return;
        }
        // A failed reconnect reschedules at the next delay without loading. A successful one
        // reloads, and the reload may mark the product unavailable again and schedule the next
        // attempt itself.
        var reconnected = _reconnect is null || await _reconnect();
        if (!reconnected)
        {
            OnPropertyChanged(nameof(LockedProductDescription));
            ScheduleEntitlementRetry();
            return;
        }
        await LoadAsync();
    }

    /// <summary>
    /// Treats a positive AccessId with any state other than NotInstalled as proof of ownership in
    /// the catalog list.
    /// </summary>
    private static bool HasCatalogEntitlement(ProductSummary product) =>
        product.AccessId is > 0 && product.State != ProductLocalState.NotInstalled;

    /// <summary>
    /// Returns the screen to its locked appearance: clears details, collections, dialogs, feature
    /// flags, storage and progress, and raises every affected property. Product itself is left as
    /// it is.
    /// </summary>
    private void ResetLockedProduct()
    {
        Details = null;
        _state = ProductLocalState.NotInstalled;
        _updateState = ProductUpdateLocalState.Idle;
        Mods.Clear();
        VisibleMods.Clear();
        NotifyModCategoryAvailability();
        Updates.Clear();
        SelectedMod = null;
        SelectedUpdate = null;
        IsSettingsMenuOpen = false;
        IsSiderVisible = false;
        IsCpuFixVisible = false;
        _isCpuFixEnabled = false;
        OnPropertyChanged(nameof(IsCpuFixEnabled));
        OnPropertyChanged(nameof(CanToggleCpuFix));
        IsOnlineSupportVisible = false;
        CanOpenGameSettings = false;
        IsTutorialsVisible = false;
        IsUsageGuideVisible = false;
        OnPropertyChanged(nameof(UsageGuideContent));
        ProductStorageText = "—";
        StorageBreakdownText = "";
        DisplayVersion = Product.Version;
        Progress = 0;
        ProgressText = "";
        RaiseUpdateProperties();
        RaiseStateProperties();
        OnPropertyChanged(nameof(Product));
        OnPropertyChanged(nameof(HasUpdates));
        OnPropertyChanged(nameof(LatestUpdate));
        OnPropertyChanged(nameof(HasValidEntitlement));
        OnPropertyChanged(nameof(IsProductLocked));
        OnPropertyChanged(nameof(IsProductContentVisible));
        OnPropertyChanged(nameof(LockedProductTitle));
        OnPropertyChanged(nameof(LockedProductDescription));
        OnPropertyChanged(nameof(CanActivateWithVip));
    }

    /// <summary>
    /// If starting checkout throws, the product's web page is opened instead, and the error is
    /// shown only when that also fails.
    /// </summary>
    private async Task BuyProductPermanentlyAsync()
    {
        OperationError = "";
        try
        {
            var checkout = await _commerce.BeginCheckoutAsync(Product.Id);
            if (!SafeBrowser.TryOpen(checkout.BrowserUrl))
            {
                OperationError = "پرداخت ایمن در مرورگر سیستم باز نشد.";
            }
        }
        catch (Exception ex)
        {
            if (!SafeBrowser.TryOpen(Details?.WebUrl))
            {
                OperationError = ex.Message;
            }
        }
    }

    /// <summary>
    /// Ignored while a load, base, update or mod operation runs, so details are not replaced in the
    /// middle of an operation.
    /// </summary>
    public async Task RefreshOwnershipAsync()
    {
        if (IsLoading || _isOperationBusy || _isUpdateBusy || _isModOperationBusy)
        {
            return;
        }
        OperationError = "";
        await LoadAsync();
    }

    /// <summary>
    /// One button whose action depends on the product state. When idle, it first re-reads the base
    /// and update state from storage so the choice is not based on stale values.
    /// </summary>
    private async Task ExecuteSmartActionAsync()
    {
        OperationError = "";
        if (HasValidEntitlement && Details is not null && !_isOperationBusy && !_isUpdateBusy)
        {
            _state = _operations.GetLocalState(Details);
            RefreshPendingUpdate();
            if (LatestUpdate is not null)
            {
                _updateState = _updates.GetUpdateState(Details, LatestUpdate);
            }
            RaiseStateProperties();
            RaiseUpdateProperties();
        }
        // A pending update on an installed product is handled before launching, matching
        // SmartActionLabel.
        if (_state == ProductLocalState.Installed && HasPendingUpdate)
        {
            await ExecuteUpdateActionAsync();
            return;
        }
        if (_state == ProductLocalState.NotInstalled)
        {
            try
            {
                // Credit products are claimed and reloaded. Other products open checkout in the
                // browser. If that fails, free products fall back to their web page before an
                // error is shown.
                if (Product.AccessKind == ProductAccessKind.ProductCredit)
                {
                    await _commerce.ClaimFreeProductAsync(Product.Id);
                    await LoadAsync();
                }
                else
                {
                    var checkout = await _commerce.BeginCheckoutAsync(Product.Id);
                    if (!SafeBrowser.TryOpen(checkout.BrowserUrl))
                    {
                        OperationError = "پرداخت ایمن در مرورگر سیستم باز نشد.";
                    }
                }
            }
            catch (Exception ex)
            {
                if (Product.AccessKind != ProductAccessKind.Free || !SafeBrowser.TryOpen(Details?.WebUrl))
                {
                    OperationError = ex.Message;
                }
            }
            return;
        }
        if (_state == ProductLocalState.Downloading)
        {
            // Pauses the shared queue entry by manifest AccessId and also cancels any download
            // this view model started, so a download run from either place stops.
            if (_downloads is not null && Details?.Manifest is not null)
            {
                await _downloads.PauseAsync(Details.Manifest.AccessId);
            }
            _operationCancellation?.Cancel();
            return;
        }
        if (_state == ProductLocalState.Installing)
        {
            _operationCancellation?.Cancel();
            return;
        }
        if (_state == ProductLocalState.Installed)
        {
            try
            {
                if (Details is null)
                {
                    return;
                }
                if (_isModOperationBusy)
                {
                    OperationError = "عملیات نصب یا حذف ماد هنوز در حال انجام است. لطفاً تا پایان آن بازی را اجرا نکنید.";
                    return;
                }
                // Picks the earliest mandatory update not yet installed, in install order. For
                // example, with mandatory 1.2 and 1.4 both missing, the message names 1.2.
                var pendingUpdate = Details.Updates?
                    .Where(update => update.IsMandatory &&
                                     _updates.GetUpdateState(Details, update) != ProductUpdateLocalState.Installed)
                    .OrderBy(update => update, UpdateInstallOrder.Instance)
                    .FirstOrDefault();
                if (pendingUpdate is not null)
                {
                    OperationError = $"برای اجرای بازی «{pendingUpdate.Title}» با شمارهٔ «{pendingUpdate.Version}» را نصب کنید.";
                    return;
                }
                // Products with a content gate need an elevated process. It asks for an elevated
                // relaunch and returns whether or not the request succeeds.
                if (Details.Manifest?.Launch.ContentGate == true && !_dialogs.IsElevated)
                {
                    if (!_dialogs.RequestElevatedRelaunch())
                    {
                        OperationError = "برای نصب یا فعال‌سازی ماد، لانچر باید با دسترسی سرپرست اجرا شود.";
                    }
                    return;
                }
                var result = await _operations.LaunchAsync(Details, IsCpuFixEnabled, IsSiderEnabled);
                // When the launch needs Sider and the CPU fix is on, the user may accept launching
                // without it. The fix is turned off, and that choice is saved only when the toggle
                // is allowed, then the game is relaunched with the fix disabled.
                if (result.Status == ProductLaunchStatus.NeedsSider &&
                    IsCpuFixEnabled &&
                    _dialogs.ConfirmLaunchWithoutCpuFix(Details, result.Message))
                {
                    if (CanToggleCpuFix)
                    {
                        IsCpuFixEnabled = false;
                    }
                    var retry = await _operations.LaunchAsync(Details, false, IsSiderEnabled);
                    if (!retry.IsStarted)
                    {
                        OperationError = retry.Message;
                    }
                }
                else if (!result.IsStarted)
                {
                    OperationError = result.Message;
                }
                else if (result.Message.Contains("OptLoader", StringComparison.Ordinal))
                {
                    OperationError = result.Message;
                }
            }
            catch (Exception ex)
            {
                OperationError = ex.Message;
            }
            return;
        }
        if (_state is ProductLocalState.Available or ProductLocalState.Paused or ProductLocalState.Downloaded)
        {
            if (Details?.Manifest is null)
            {
                OperationError = "مشخصات این محصول هنوز دریافت نشده است. برای بارگذاری دوباره دکمه «بررسی مالکیت و نسخه» را بزنید.";
                return;
            }
            var shouldInstallDownload = _state == ProductLocalState.Downloaded;
            // Without an install location, the user picks one first. The state is then re-read
            // because the chosen location may already hold a download or an installation.
            if (!_operations.HasInstallLocation(Details))
            {
                var requirement = ProductSpaceCalculator.ForProduct(Details.Manifest);
                var choice = _dialogs.SelectInstallLocation(Details, requirement, _operations.GetDownloadDirectoryOverride(Details));
                if (choice is null)
                {
                    return;
                }
                ApplyInstallLocationChoice(choice);
                _state = _operations.GetLocalState(Details);
                // If the new location is already busy or installed, nothing starts. If a planned
                // install now finds no finished download, it falls back to downloading.
                if (_state is ProductLocalState.Downloading or ProductLocalState.Installing or ProductLocalState.Installed)
                {
                    ProgressText = _state == ProductLocalState.Installed ? "نسخهٔ قبلی یافت شد؛ برای نصب به‌روزرسانی دکمه را بزنید." : "";
                    RefreshPendingUpdate();
                    RaiseStateProperties();
                    return;
                }
                if (shouldInstallDownload && _state != ProductLocalState.Downloaded)
                {
                    shouldInstallDownload = false;
                }
            }
            // The archive deletion prompt is shown only for installs.
            var deleteArchives = shouldInstallDownload && _dialogs.ConfirmDeleteArchives(Details);
            _operationCancellation = new CancellationTokenSource();
            _isOperationBusy = true;
            // The state is set before the operation starts so the button and progress bar change
            // at once.
            _state = shouldInstallDownload ? ProductLocalState.Installing : ProductLocalState.Downloading;
            if (shouldInstallDownload)
            {
                Progress = 0;
            }
            ProgressText = "";
            RaiseStateProperties();
            // Captures the generation for this run. Its callback ignores reports after any later
            // increment, including the ones made once this operation finishes.
            var operationGeneration = Interlocked.Increment(ref _productOperationGeneration);
            var progress = new Progress<ProductOperationProgress>(value =>
            {
                if (operationGeneration == Volatile.Read(ref _productOperationGeneration))
                {
                    UpdateProductProgress(value);
                }
            });
            try
            {
                if (shouldInstallDownload)
                {
                    await _operations.InstallAsync(Details, deleteArchives, progress, _operationCancellation.Token);
                    Interlocked.Increment(ref _productOperationGeneration);
                    // A fresh base install resets update install records, restores the base
                    // version label and sets the update state to idle. Cached storage usage is
                    // then invalidated and recomputed.
                    _updates.ResetUpdatesAfterBaseInstall(Details);
                    _state = ProductLocalState.Installed;
                    DisplayVersion = Product.Version;
                    if (LatestUpdate is not null)
                    {
                        _updateState = ProductUpdateLocalState.Idle;
                    }
                    ProgressText = "نصب با موفقیت انجام شد";
                    _operations.InvalidateStorageUsageCache(Details);
                    _ = RefreshStorageUsageAsync(forceRefresh: true);
                }
                else
                {
                    await _operations.DownloadAsync(Details, progress, _operationCancellation.Token);
                    Interlocked.Increment(ref _productOperationGeneration);
                    _state = ProductLocalState.Downloaded;
                    ProgressText = "دانلود با موفقیت انجام شد";
                }
                Progress = 100;
            }
            catch (OperationCanceledException)
            {
                Interlocked.Increment(ref _productOperationGeneration);
                _state = shouldInstallDownload ? ProductLocalState.Downloaded : ProductLocalState.Paused;
                if (!shouldInstallDownload)
                {
                    _operations.MarkDownloadPaused(Details);
                }
                ProgressText = shouldInstallDownload ? "نصب لغو شد" : "دانلود متوقف شد";
            }
            catch (Exception ex)
            {
                Interlocked.Increment(ref _productOperationGeneration);
                _state = shouldInstallDownload ? ProductLocalState.Downloaded : ProductLocalState.Paused;
                if (!shouldInstallDownload)
                {
                    _operations.MarkDownloadPaused(Details, ex.Message);
                }
                OperationError = ex.Message;
            }
            finally
            {
                _isOperationBusy = false;
                _operationCancellation.Dispose();
                _operationCancellation = null;
                RaiseStateProperties();
            }
        }
    }

    private async Task ExecuteUpdateActionAsync()
    {
        OperationError = "";
        var update = LatestUpdate;
        if (Details is null || update is null)
        {
            return;
        }
        // Clicking while downloading cancels the download. Installing or already installed does
        // nothing. An update requires the base game to be installed.
        if (_updateState == ProductUpdateLocalState.Downloading)
        {
            _updateCancellation?.Cancel();
            return;
        }
        if (_updateState is ProductUpdateLocalState.Installing or ProductUpdateLocalState.Installed)
        {
            return;
        }
        if (!_operations.HasBaseInstallation(Details))
        {
            OperationError = "برای نصب به‌روزرسانی ابتدا بازی پایه را نصب کنید.";
            return;
        }
        var shouldInstallUpdate = _updateState == ProductUpdateLocalState.Downloaded;
        var deleteArchives = shouldInstallUpdate && _dialogs.ConfirmDeleteArchives(Details);
        _updateCancellation = new CancellationTokenSource();
        _isUpdateBusy = true;
        _updateState = shouldInstallUpdate ? ProductUpdateLocalState.Installing : ProductUpdateLocalState.Downloading;
        if (shouldInstallUpdate)
        {
            Progress = 0;
        }
        ProgressText = "";
        RaiseUpdateProperties();
        var operationGeneration = Interlocked.Increment(ref _updateOperationGeneration);
        var progress = new Progress<ProductOperationProgress>(value =>
        {
            if (operationGeneration == Volatile.Read(ref _updateOperationGeneration))
            {
                UpdateUpdateProgress(value);
            }
        });
        try
        {
            if (shouldInstallUpdate)
            {
                var installToken = _updateCancellation.Token;
                // The install is started on the thread pool. Progress reports still reach the UI
                // because Progress<T> posts to the context captured when it was created.
                await Task.Run(() => _updates.InstallUpdateAsync(Details, update, deleteArchives, progress, installToken), installToken);
                Interlocked.Increment(ref _updateOperationGeneration);
                DisplayVersion = update.Version;
                _operations.InvalidateStorageUsageCache(Details);
                _ = RefreshStorageUsageAsync(forceRefresh: true);
                // After an update installs, any update ordered after it that was recorded as
                // installed is forgotten. For example, reinstalling 1.2 while 1.3 is installed
                // makes 1.3 pending again.
                foreach (var newer in Updates.Where(candidate => UpdateInstallOrder.Instance.Compare(candidate, update) > 0 && _updates.IsUpdateInstalled(Details, candidate)).ToArray())
                {
                    _updates.ForgetInstalledUpdate(Details, newer);
                }
                RefreshPendingUpdate();
                // The next pending update, if any, decides the new state. Otherwise the update
                // state becomes Installed.
                var next = _nextPendingUpdate;
                if (next is null)
                {
                    _updateState = ProductUpdateLocalState.Installed;
                    ProgressText = "به‌روزرسانی با موفقیت نصب شد";
                }
                else
                {
                    _updateState = _updates.GetUpdateState(Details, next);
                    ProgressText = $"نسخهٔ {update.Version} نصب شد؛ نسخهٔ {next.Version} آمادهٔ دریافت است.";
                }
                OnPropertyChanged(nameof(LatestUpdate));
                OnPropertyChanged(nameof(LatestUpdateSize));
                OnPropertyChanged(nameof(LatestUpdateSpaceText));
                OnPropertyChanged(nameof(LatestUpdateDate));
            }
            else
            {
                await _updates.DownloadUpdateAsync(Details, update, progress, _updateCancellation.Token);
                Interlocked.Increment(ref _updateOperationGeneration);
                _updateState = ProductUpdateLocalState.Downloaded;
                ProgressText = "دانلود به‌روزرسانی کامل شد";
            }
            Progress = 100;
        }
        catch (OperationCanceledException)
        {
            Interlocked.Increment(ref _updateOperationGeneration);
            // A cancelled install returns to Downloaded, and a cancelled download is saved as
            // paused. A failed install re-reads the state from the service.
            _updateState = shouldInstallUpdate ? ProductUpdateLocalState.Downloaded : ProductUpdateLocalState.Paused;
            if (!shouldInstallUpdate)
            {
                _updates.MarkUpdatePaused(Details, update, null);
            }
            ProgressText = shouldInstallUpdate ? "نصب به‌روزرسانی لغو شد" : "دانلود به‌روزرسانی متوقف شد";
        }
        catch (Exception ex)
        {
            Interlocked.Increment(ref _updateOperationGeneration);
            _updateState = shouldInstallUpdate ? _updates.GetUpdateState(Details, update) : ProductUpdateLocalState.Paused;
            if (!shouldInstallUpdate)
            {
                _updates.MarkUpdatePaused(Details, update, ex.Message);
            }
            OperationError = ex.Message;
        }
        finally
        {
            _isUpdateBusy = false;
            _updateCancellation.Dispose();
            _updateCancellation = null;
            RaiseUpdateProperties();
        }
    }

    /// <summary>
    /// Clamps the percentage. During install stages the bar never moves backward and ignores zero
    /// reports. For example, at 40, a report of 35 or 0 leaves it at 40. Completion stages force
    /// 100.
    /// </summary>
    private void UpdateUpdateProgress(ProductOperationProgress value)
    {
        var rawPercentage = Math.Clamp(value.Percentage, 0, 100);
        Progress = value.Stage switch
        {
            ProductOperationStage.Completed or ProductOperationStage.InstallCompleted => 100,
            ProductOperationStage.Installing or ProductOperationStage.RepairingInstall or ProductOperationStage.ConfirmingWithServer or ProductOperationStage.WritingInstallReceipt
                => rawPercentage > 0 ? Math.Max(Progress, rawPercentage) : Progress,
            _ => rawPercentage
        };
        ProgressText = value.Stage switch
        {
            ProductOperationStage.Downloading => $"{FormatBytes(value.ProcessedBytes)} از {FormatBytes(value.TotalBytes)} — {FormatBytes((long)value.BytesPerSecond)}/ثانیه",
            ProductOperationStage.Verifying => $"بررسی بسته: {value.CurrentFile}",
            ProductOperationStage.Installing => $"نصب: {value.CurrentFile}",
            ProductOperationStage.ConfirmingWithServer => "تأیید نهایی با سرور مالکیت",
            ProductOperationStage.RepairingInstall => "بررسی و تکمیل فایل‌های بازی پایه...",
            ProductOperationStage.WritingInstallReceipt => "ثبت وضعیت نصب کامل...",
            ProductOperationStage.InstallCompleted => "دانلود به‌روزرسانی کامل شد",
            ProductOperationStage.Completed => "پایان نصب",
            _ => "در حال پردازش"
        };
        RaiseUpdateProperties();
    }

    private void RaiseUpdateProperties()
    {
        OnPropertyChanged(nameof(IsUpdateProgressVisible));
        OnPropertyChanged(nameof(ProductOperationTitle));
        OnPropertyChanged(nameof(IsProgressVisible));
        OnPropertyChanged(nameof(ProgressWaitMessage));
        OnPropertyChanged(nameof(IsInstallProgress));
        OnPropertyChanged(nameof(SmartActionLabel));
        OnPropertyChanged(nameof(UpdateActionLabel));
        OnPropertyChanged(nameof(CanReinstallUpdate));
        OnPropertyChanged(nameof(HasPendingUpdate));
        OnPropertyChanged(nameof(StatusLabel));
    }

    /// <summary>
    /// Tracks whether the last stage was verifying. This lets the first install-stage report reset
    /// the bar instead of holding verification's 100.
    /// </summary>
    private void UpdateProductProgress(ProductOperationProgress value)
    {
        var wasVerifying = _isVerifyingPhase;
        _isVerifyingPhase = value.Stage == ProductOperationStage.Verifying;
        var rawPercentage = Math.Clamp(value.Percentage, 0, 100);
        var isInstallStage = value.Stage is ProductOperationStage.Installing or ProductOperationStage.RepairingInstall or ProductOperationStage.ConfirmingWithServer or ProductOperationStage.WritingInstallReceipt;
        // Without this reset, a verification that ended at 100 followed by installing at 5 would
        // stay at 100, because install stages take the maximum.
        if (isInstallStage && wasVerifying)
        {
            Progress = 0;
        }
        Progress = value.Stage is ProductOperationStage.InstallCompleted or ProductOperationStage.Completed
            ? 100
            : isInstallStage
                ? (rawPercentage > 0 ? Math.Max(Progress, rawPercentage) : Progress)
                : rawPercentage;
        // The base state follows the stage. InstallCompleted maps to Downloaded and Completed to
        // Installed, while verifying keeps the current state.
        _state = value.Stage switch
        {
            ProductOperationStage.Installing or ProductOperationStage.RepairingInstall or ProductOperationStage.ConfirmingWithServer or ProductOperationStage.WritingInstallReceipt
                => ProductLocalState.Installing,
            ProductOperationStage.Verifying => _state,
            ProductOperationStage.InstallCompleted => ProductLocalState.Downloaded,
            ProductOperationStage.Completed => ProductLocalState.Installed,
            _ => ProductLocalState.Downloading
        };
        ProgressText = value.Stage switch
        {
            ProductOperationStage.Downloading => $"{FormatBytes(value.ProcessedBytes)} از {FormatBytes(value.TotalBytes)} — {FormatBytes((long)value.BytesPerSecond)}/ثانیه",
            ProductOperationStage.Verifying => $"بررسی بسته: {value.CurrentFile}",
            ProductOperationStage.Installing => $"نصب: {value.CurrentFile}",
            ProductOperationStage.RepairingInstall => "بررسی و تکمیل فایل‌های بازی پایه...",
            ProductOperationStage.InstallCompleted => "دانلود کامل شد",
            ProductOperationStage.Completed => "پایان نصب",
            _ => "در حال پردازش"
        };
        RaiseStateProperties();
        OnPropertyChanged(nameof(ProgressWaitMessage));
    }

    /// <summary>
    /// Runs on each timer tick. It first matches the update, then the base entry by manifest
    /// AccessId and product id. Exceptions are swallowed, so a failed poll is simply tried again on
    /// the next tick.
    /// </summary>
    private async Task RefreshSharedOperationStateAsync()
    {
        if (_disposed || _downloads is null || Details?.Manifest is null || _queueRefreshBusy)
        {
            return;
        }
        _queueRefreshBusy = true;
        try
        {
            var queue = await _downloads.GetQueueAsync();
            ReconcileUpdateFromQueue(queue);
            var item = queue.FirstOrDefault(x => x.Id == Details.Manifest.AccessId && x.ProductId == Product.Id);
            if (item is null)
            {
                // No queue entry while the state still shows download or install activity, and
                // nothing local running: the state is re-read from storage so it does not stay
                // stuck.
                if (!_isOperationBusy && _state is ProductLocalState.Downloading or ProductLocalState.Paused or ProductLocalState.Installing)
                {
                    _state = _operations.GetLocalState(Details);
                    RaiseStateProperties();
                }
                return;
            }
            if (!_isOperationBusy)
            {
                Progress = Math.Clamp(item.Progress, 0, 100);
                ProgressText = string.IsNullOrWhiteSpace(item.Speed) ? item.Detail : item.Detail + " — " + item.Speed;
                // The status text is matched exactly for the install case. Otherwise a finished
                // entry counts as Downloaded, a paused one as Paused, and anything else as
                // Downloading.
                _state = item.Status.Equals("نصب", StringComparison.Ordinal) ? ProductLocalState.Installing :
                         item.CanOpen ? ProductLocalState.Downloaded :
                         item.IsPaused ? ProductLocalState.Paused :
                         ProductLocalState.Downloading;
                RaiseStateProperties();
            }
        }
        catch { }
        finally { _queueRefreshBusy = false; }
    }

    /// <summary>
    /// Finds the update entry by product id, an id different from the base manifest, and a title
    /// with the fixed prefix and a suffix built from LatestUpdate's version. The null-forgiving
    /// accesses rely on the manifest check made by the caller.
    /// </summary>
    private void ReconcileUpdateFromQueue(IReadOnlyList<DownloadItem> queue)
    {
        if (_isUpdateBusy || LatestUpdate is null)
        {
            return;
        }
        var suffix = " — نسخهٔ " + LatestUpdate.Version;
        var item = queue.FirstOrDefault(x => x.ProductId == Product.Id &&
                                             x.Id != Details!.Manifest!.AccessId &&
                                             x.Title.StartsWith("به‌روزرسانی ", StringComparison.Ordinal) &&
                                             x.Title.EndsWith(suffix, StringComparison.Ordinal));
        if (item is null)
        {
            // The entry disappeared while the update looked active, so the stored state is read
            // again.
            if (_updateState is ProductUpdateLocalState.Downloading or ProductUpdateLocalState.Installing)
            {
                _updateState = _updates.GetUpdateState(Details!, LatestUpdate);
                RaiseUpdateProperties();
            }
            return;
        }
        var state = item.Status switch
        {
            "نصب" => ProductUpdateLocalState.Installing,
            "تکمیل شده" => ProductUpdateLocalState.Downloaded,
            _ when item.IsPaused => ProductUpdateLocalState.Paused,
            _ => ProductUpdateLocalState.Downloading
        };
        // Queue progress is copied only for active states, and properties are raised only when the
        // state actually changes.
        if (state is ProductUpdateLocalState.Downloading or ProductUpdateLocalState.Installing)
        {
            Progress = Math.Clamp(item.Progress, 0, 100);
            ProgressText = string.IsNullOrWhiteSpace(item.Speed) ? item.Detail : item.Detail + " — " + item.Speed;
        }
        if (state != _updateState)
        {
            _updateState = state;
            RaiseUpdateProperties();
        }
    }

    /// <summary>
    /// Converts to local time first, then pads the Persian year to four digits and the month and
    /// day to two.
    /// </summary>
    private static string FormatPersianDate(DateTimeOffset value)
    {
        var local = value.ToLocalTime().DateTime;
        return $"{PersianDateCalendar.GetYear(local):0000}/{PersianDateCalendar.GetMonth(local):00}/{PersianDateCalendar.GetDayOfMonth(local):00}";
    }

    /// <summary>
    /// Uses binary units with one decimal. For example, 1,572,864 becomes 1.5 in the megabyte unit
    /// and 1,536 becomes 1.5 in the kilobyte unit. Values under 1,024, including negatives, are
    /// printed as raw bytes.
    /// </summary>
    private static string FormatBytes(long value)
    {
        if (value >= 1024L * 1024 * 1024)
        {
            return $"{value / (1024d * 1024 * 1024):0.0} گیگابایت";
        }
        if (value >= 1024L * 1024)
        {
            return $"{value / (1024d * 1024):0.0} مگابایت";
        }
        if (value >= 1024)
        {
            return $"{value / 1024d:0.0} کیلوبایت";
        }
        return $"{value} بایت";
    }

    private static string FormatSpaceRequirement(ProductSpaceRequirement requirement, string title)
    {
        // Marks the figures as estimated or exact. The option file size is added only when it is
        // positive.
        var accuracy = requirement.IsEstimated ? "تخمینی" : "دقیق";
        var optionNote = requirement.OptionFileBytes > 0 ? " فایل آپشن: " + FormatBytes(requirement.OptionFileBytes) : "";
        return $"{title} ({accuracy}): دانلود {FormatBytes(requirement.DownloadBytes)}، نصب {FormatBytes(requirement.InstalledBytes)}، موقت {FormatBytes(requirement.TemporaryBytes)}، اوج مورد نیاز {FormatBytes(requirement.PeakRequiredBytes)}{optionNote}";
    }

    private string GetInstallDriveFreeSpaceText()
    {
        if (Details is null || !_operations.HasInstallLocation(Details))
        {
            return "";
        }
        try
        {
            // The install directory is resolved to a full path before taking its root. An empty
            // root, a drive that is not ready, or any exception gives an empty string. A root like
            // D:\ is shown as D:.
            var root = Path.GetPathRoot(Path.GetFullPath(_operations.GetInstallDirectory(Details)));
            if (string.IsNullOrWhiteSpace(root))
            {
                return "";
            }
            var drive = new DriveInfo(root);
            return drive.IsReady ? " | فضای آزاد درایو " + root.TrimEnd('\\') + ": " + FormatBytes(drive.AvailableFreeSpace) : "";
        }
        catch
        {
            return "";
        }
    }

    private void RaiseStateProperties()
    {
        OnPropertyChanged(nameof(IsProgressVisible));
        OnPropertyChanged(nameof(ProductOperationTitle));
        OnPropertyChanged(nameof(ProgressWaitMessage));
        OnPropertyChanged(nameof(IsInstallProgress));
        OnPropertyChanged(nameof(SmartActionLabel));
        OnPropertyChanged(nameof(RuntimeReadinessLabel));
        OnPropertyChanged(nameof(IsUpdateProgressVisible));
        OnPropertyChanged(nameof(HasValidEntitlement));
        OnPropertyChanged(nameof(IsProductLocked));
        OnPropertyChanged(nameof(IsProductContentVisible));
        OnPropertyChanged(nameof(StatusLabel));
    }

    private void OpenInstallFolder()
    {
        IsSettingsMenuOpen = false;
        try
        {
            if (Details is not null)
            {
                _operations.OpenInstallDirectory(Details);
            }
        }
        catch (Exception ex)
        {
            OperationError = ex.Message;
        }
    }

    public string DownloadLocationText
    {
        get
        {
            try
            {
                // Empty until a manifest and an install location exist. Only IO and
                // invalid-operation errors from the lookup are swallowed.
                return Details?.Manifest is not null && _operations.HasInstallLocation(Details) ? _operations.GetDownloadRoot(Details) : "";
            }
            catch (Exception ex) when (ex is IOException or InvalidOperationException)
            {
                return "";
            }
        }
    }

    public bool HasCustomDownloadLocation =>
        Details?.Manifest is not null && !string.IsNullOrWhiteSpace(_operations.GetDownloadDirectoryOverride(Details));

    private void ChangeDownloadLocation()
    {
        IsSettingsMenuOpen = false;
        OperationError = "";
        if (Details?.Manifest is null)
        {
            return;
        }
        // The temporary-files folder cannot be changed while any base, update or mod operation
        // runs, and an install location must exist first.
        if (_isOperationBusy || _isUpdateBusy || _isModOperationBusy)
        {
            OperationError = "در حال دانلود یا نصب، محل فایل‌های موقت قابل تغییر نیست.";
            return;
        }
        try
        {
            if (!_operations.HasInstallLocation(Details))
            {
                OperationError = "ابتدا شیوه نصب و درایو نصب این محصول را تعیین کنید.";
                return;
            }

            var selectedFolder = _dialogs.SelectDownloadFolder(Details, _operations.GetDownloadRoot(Details));
            if (string.IsNullOrWhiteSpace(selectedFolder))
            {
                return;
            }

            _operations.SetDownloadDirectory(Details, selectedFolder);
            AfterDownloadLocationChanged("محل نگهداری فایل‌های موقت تغییر کرد: " + selectedFolder);
        }
        catch (Exception ex)
        {
            OperationError = ex.Message;
        }
    }

    private void ResetDownloadLocation()
    {
        IsSettingsMenuOpen = false;
        OperationError = "";
        // Returns without a message when nothing is loaded or an operation is running. Otherwise
        // it clears the override so the default folder is used.
        if (Details?.Manifest is null || _isOperationBusy || _isUpdateBusy || _isModOperationBusy)
        {
            return;
        }
        try
        {
            _operations.SetDownloadDirectory(Details, null);
            AfterDownloadLocationChanged("محل نگهداری فایل‌های موقت به حالت پیش‌فرض بازگشت.");
        }
        catch (Exception ex)
        {
            OperationError = ex.Message;
        }
    }

    private void OpenDownloadFolder()
    {
        IsSettingsMenuOpen = false;
        try
        {
            if (Details?.Manifest is null)
            {
                return;
            }
            var root = _operations.GetDownloadRoot(Details);
            // The folder is created first so Explorer has something to open. The path is quoted so
            // spaces stay in one argument.
            Directory.CreateDirectory(root);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "\"" + root + "\"") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            OperationError = ex.Message;
        }
    }

    private async Task ShowDirectLinksAsync()
    {
        IsSettingsMenuOpen = false;
        OperationError = "";
        if (Details?.Manifest is null)
        {
            return;
        }

        try
        {
            // Asks for an install location first if none exists, because the links and the
            // download root depend on it.
            if (!_operations.HasInstallLocation(Details))
            {
                var choice = _dialogs.SelectInstallLocation(Details,
                    ProductSpaceCalculator.ForProduct(Details.Manifest),
                    _operations.GetDownloadDirectoryOverride(Details));
                if (choice is null)
                {
                    return;
                }
                ApplyInstallLocationChoice(choice);
            }

            ProgressText = "در حال تولید لینک‌های مستقیم از سرور...";
            var links = await _operations.GetDirectDownloadLinksAsync(Details);
            ProgressText = "";
            _dialogs.ShowDirectDownloadLinks(Details, links, _operations.GetDownloadRoot(Details));
            _state = _operations.GetLocalState(Details);
            OnPropertyChanged(nameof(DownloadLocationText));
            RaiseStateProperties();
        }
        catch (Exception ex)
        {
            ProgressText = "";
            OperationError = ex.Message;
        }
    }

    /// <summary>
    /// Re-reads base and update states for the new location, invalidates cached usage and rescans
    /// it, then raises the download location and state properties.
    /// </summary>
    private void AfterDownloadLocationChanged(string message)
    {
        if (Details is null)
        {
            return;
        }
        _state = _operations.GetLocalState(Details);
        RefreshPendingUpdate();
        if (LatestUpdate is not null)
        {
            _updateState = _updates.GetUpdateState(Details, LatestUpdate);
        }
        ProgressText = message;
        OnPropertyChanged(nameof(DownloadLocationText));
        OnPropertyChanged(nameof(HasCustomDownloadLocation));
        _operations.InvalidateStorageUsageCache(Details);
        _ = RefreshStorageUsageAsync(forceRefresh: true);
        RaiseStateProperties();
        RaiseUpdateProperties();
    }

    private void ApplyInstallLocationChoice(InstallLocationChoice choice)
    {
        if (Details is null)
        {
            return;
        }
        _operations.SetInstallDrive(Details, choice.DriveRoot);
        // The download override is written only when it differs, ignoring case. The message is
        // empty when the choice has no download directory.
        if (!string.Equals(_operations.GetDownloadDirectoryOverride(Details), choice.DownloadDirectory, StringComparison.OrdinalIgnoreCase))
        {
            _operations.SetDownloadDirectory(Details, choice.DownloadDirectory);
        }
        AfterDownloadLocationChanged(choice.DownloadDirectory is null
            ? ""
            : "محل نگهداری فایل‌های موقت تغییر کرد: " + choice.DownloadDirectory + ".");
    }

    private void ChangeInstallLocation()
    {
        IsSettingsMenuOpen = false;
        try
        {
            if (Details?.Manifest is null)
            {
                return;
            }
            var requirement = ProductSpaceCalculator.ForProduct(Details.Manifest);
            string? currentDownloadRoot = null;
            // With no install location yet, the download root lookup may throw. Those errors are
            // ignored and the dialog opens with no current folder.
            try { currentDownloadRoot = _operations.GetDownloadRoot(Details); } catch (Exception ex) when (ex is InvalidOperationException or ArgumentException) { }
            var choice = _dialogs.SelectInstallLocation(Details, requirement, currentDownloadRoot);
            if (choice is null)
            {
                return;
            }

            ApplyInstallLocationChoice(choice);
            // After moving, the product is prepared for a fresh install, and the state is re-read
            // so the button offers installing to the new place.
            _operations.PrepareReinstall(Details);
            _state = _operations.GetLocalState(Details);
            Progress = 0;
            ProgressText = "محل نصب تغییر کرد. برای نصب به این محل، دکمهٔ نصب را بزنید.";
            _operations.InvalidateStorageUsageCache(Details);
            _ = RefreshStorageUsageAsync(forceRefresh: true);
            RaiseStateProperties();
        }
        catch (Exception ex)
        {
            OperationError = ex.Message;
        }
    }

    private async Task UninstallAsync()
    {
        IsSettingsMenuOpen = false;
        OperationError = "";
        if (Details is null || !_dialogs.ConfirmUninstall(Details))
        {
            return;
        }
        IsUninstalling = true;
        try
        {
            await _operations.UninstallAsync(Details);
            // The state is re-read after removal. Downloaded means the archives were kept, which
            // picks the message shown.
            _state = _operations.GetLocalState(Details);
            _updateState = ProductUpdateLocalState.Idle;
            DisplayVersion = Product.Version;
            Progress = 0;
            ProgressText = _state == ProductLocalState.Downloaded ? "کپی نصب شده حذف شد و فایل‌های بسته دانلود شده حفظ شدند." : "محتوای نصب شده حذف شد.";
            _operations.InvalidateStorageUsageCache(Details);
            _ = RefreshStorageUsageAsync(forceRefresh: true);
            RaiseUpdateProperties();
            RaiseStateProperties();
        }
        catch (Exception ex)
        {
            OperationError = ex.Message;
        }
        finally
        {
            IsUninstalling = false;
        }
    }

    private void OpenOnlineSupport() => SafeBrowser.TryOpen(Details?.SupportUrl);
    private void OpenTutorials() => SafeBrowser.TryOpen(Details?.TutorialsUrl);
    /// <summary>
    /// A blank category resets to the all-mods value, and the visible list is rebuilt from Mods in
    /// order.
    /// </summary>
    private void ApplyModFilter(string? category)
    {
        SelectedModCategory = string.IsNullOrWhiteSpace(category) ? "همه" : category;
        VisibleMods.Clear();
        foreach (var mod in Mods.Where(x => MatchesCategory(x.Model, SelectedModCategory)))
        {
            VisibleMods.Add(mod);
        }
    }
    /// <summary>
    /// Joins Category and ExclusivityGroup and lower-cases them, then checks keywords per category.
    /// A mod can land in several categories: a value containing both "face" and "scoreboard"
    /// matches both. Unknown categories match nothing.
    /// </summary>
    private static bool MatchesCategory(ModSummary mod, string category)
    {
        if (category == "همه")
        {
            return true;
        }
        var value = (mod.Category + " " + mod.ExclusivityGroup).ToLowerInvariant();
        return category switch
        {
            "گیم پلی" => IsGameplay(value),
            "صورت" => IsFace(value),
            "تابلو" => IsScoreboard(value),
            "فایل آپشن" => IsOptionFile(value),
            "گرافیک" => IsGraphics(value),
            "سیستم" => IsSystem(value),
            "سایر" => IsOther(value),
            _ => false
        };
    }
    private static bool IsGameplay(string value) => value.Contains("گیم پلی") || value.Contains("gameplay");
    private static bool IsFace(string value) => value.Contains("صورت") || value.Contains("face");
    private static bool IsScoreboard(string value) => value.Contains("تابلو") || value.Contains("scoreboard");
    private static bool IsOptionFile(string value) => value.Contains("آپشن") || value.Contains("option") || value.Contains("optionfile") || value.Contains("option file");
    private static bool IsGraphics(string value) => value.Contains("گرافیک") || value.Contains("graphics") || value.Contains("لیگ") || value.Contains("لیگ پلی") || value.Contains("لیگ پلی گرافیک");
    private static bool IsSystem(string value) => value.Contains("سیستم") || value.Contains("system") || value.Contains("کنترل") || value.Contains("controller") || value.Contains("کلاینت") || value.Contains("client") || value.Contains("بهینه") || value.Contains("optimizer");
    /// <summary>
    /// Matches its own keywords, or any mod that no other category claims, so every mod shows up
    /// somewhere.
    /// </summary>
    private static bool IsOther(string value) => value.Contains("سایر") || value.Contains("other") || value.Contains("avatar") || (!IsGameplay(value) && !IsFace(value) && !IsScoreboard(value) && !IsOptionFile(value) && !IsGraphics(value) && !IsSystem(value));
    private void NotifyModCategoryAvailability()
    {
        OnPropertyChanged(nameof(HasGameplayMods));
        OnPropertyChanged(nameof(HasFaceMods));
        OnPropertyChanged(nameof(HasScoreboardMods));
        OnPropertyChanged(nameof(HasOptionFileMods));
        OnPropertyChanged(nameof(HasGraphicsMods));
        OnPropertyChanged(nameof(HasSystemMods));
        OnPropertyChanged(nameof(HasOtherMods));
    }
    /// <summary>
    /// Runs on each timer tick. It applies each mod's stored runtime state and picks the active one
    /// with the latest UpdatedAt, where a null state never counts. The mod panel is left alone
    /// while ToggleModAsync runs here.
    /// </summary>
    private void RefreshModRuntimeStates()
    {
        if (_disposed || !HasValidEntitlement || Details is null || Mods.Count == 0)
        {
            return;
        }
        ModItemViewModel? active = null;
        ModRuntimeState? activeState = null;
        foreach (var mod in Mods)
        {
            var state = _operations.GetModRuntimeState(Details, mod.Model);
            ApplyModRuntimeState(mod, state);
            if (state?.State is ModOperationLocalState.Queued or ModOperationLocalState.Downloading or ModOperationLocalState.Downloaded or ModOperationLocalState.Installing or ModOperationLocalState.Paused &&
                (activeState is null || state.UpdatedAt > activeState.UpdatedAt))
            {
                active = mod;
                activeState = state;
            }
        }
        if (_isModOperationBusy)
        {
            return;
        }
        // When nothing is active but a mod was being shown, that mod's flags are refreshed and the
        // panel is reset once. Clearing _runtimePanelModId stops this from repeating.
        if (active is null || activeState is null)
        {
            var finishedId = _runtimePanelModId;
            if (finishedId is not null)
            {
                var finished = Mods.FirstOrDefault(x => x.Model.Id == finishedId.Value);
                if (finished is not null)
                {
                    finished.IsInstalled = _operations.IsModInstalled(Details, finished.Model);
                    finished.IsEnabled = _operations.IsModEnabled(Details, finished.Model);
                    IsModInstallProgress = false;
                    ModProgress = 0;
                    ModOperationTitle = "مدیریت ماد‌ها";
                    ModOperationDetail = finished.IsEnabled ? (finished.Model.IsPermanent ? finished.Model.Title + " پس از خرید دائمی آماده است." : finished.Model.Title + " فعال و آماده است.") : "ماد نصب یا فعال نیست.";
                    _ = RefreshStorageUsageAsync();
                }
            }
            _runtimePanelModId = null;
            return;
        }
        _runtimePanelModId = active.Model.Id;
        IsModInstallProgress = activeState.State == ModOperationLocalState.Installing;
        ModProgress = active.OperationProgress;
        ModOperationTitle = activeState.State switch
        {
            ModOperationLocalState.Queued => "در انتظار نصب " + active.Model.Title,
            ModOperationLocalState.Paused => active.Model.Title + " متوقف شده است",
            ModOperationLocalState.Installing => "در حال نصب " + active.Model.Title,
            ModOperationLocalState.Downloaded => "آماده نصب " + active.Model.Title,
            _ => "در حال دانلود " + active.Model.Title
        };
        // A stored error takes priority. Otherwise the detail depends on the stage, and downloads
        // show byte counts and speed when the speed is positive.
        ModOperationDetail = activeState.Error ?? (activeState.State == ModOperationLocalState.Queued
            ? "این ماد پس از اتمام عملیات فعلی آغاز می‌شود."
            : activeState.State == ModOperationLocalState.Paused
              ? "برای ادامهٔ نصب، این دکمه را بزنید."
              : activeState.State == ModOperationLocalState.Downloaded
                ? "دانلود ماد کامل شد و نصب آن آغاز می‌شود."
                : activeState.State == ModOperationLocalState.Installing
                  ? "فایل‌های ماد در حال استخراج و نصب هستند."
                  : FormatBytes(activeState.DownloadedBytes) + " از " + FormatBytes(activeState.TotalBytes) + (activeState.BytesPerSecond > 0 ? " — " + FormatBytes((long)activeState.BytesPerSecond) + "/ثانیه" : ""));
    }
    /// <summary>
    /// The download share takes the first 70% of the bar, then Downloaded is 70, Installing 82 and
    /// Installed 100. For example, 50 of 200 MB downloaded gives 25% of the file and 17.5 on the
    /// bar. A total of zero or less gives 0.
    /// </summary>
    private static void ApplyModRuntimeState(ModItemViewModel item, ModRuntimeState? state)
    {
        item.OperationState = state?.State ?? ModOperationLocalState.NotInstalled;
        var fileProgress = state is null || state.TotalBytes <= 0
            ? 0
            : Math.Clamp(state.DownloadedBytes * 100d / state.TotalBytes, 0, 100);
        item.OperationProgress = state?.State switch
        {
            ModOperationLocalState.Queued or ModOperationLocalState.Downloading or ModOperationLocalState.Paused
                => fileProgress * .7,
            ModOperationLocalState.Downloaded => 70,
            ModOperationLocalState.Installing => 82,
            ModOperationLocalState.Installed => 100,
            _ => 0
        };
    }

    private async Task ConfirmModPurchaseAsync()
    {
        // The pending mod is cleared before awaiting so the dialog closes right away.
        var mod = PendingPurchaseMod;
        PendingPurchaseMod = null;
        if (mod is not null)
        {
            await BuyModAsync(mod);
        }
    }

    private void OpenVipPage()
    {
        var url = _vipPageUrl?.Invoke();
        if (!SafeBrowser.TryOpen(url))
        {
            OperationError = "صفحهٔ فعال‌سازی با VIP در سامانه تنظیم نشده است.";
        }
    }

    /// <summary>
    /// Ignores mods that are not purchase-locked or already being bought. A null checkout means the
    /// mod was granted without payment, so it reloads at once. Otherwise it opens the browser and
    /// starts a payment watcher with the checkout state.
    /// </summary>
    private async Task BuyModAsync(ModItemViewModel mod)
    {
        if (!mod.IsPurchaseLocked || mod.IsPurchasing)
        {
            return;
        }
        mod.IsPurchasing = true;
        try
        {
            var checkout = await _commerce.BeginModCheckoutAsync(mod.Model.Id);
            if (checkout is null)
            {
                ModOperationTitle = mod.Model.Title + " فعال شد";
                ModOperationDetail = "این ماد در حساب شما فعال شد.";
                await ReloadAfterModPurchaseAsync();
                return;
            }
            if (!SafeBrowser.TryOpen(checkout.BrowserUrl))
            {
                throw new InvalidOperationException("پرداخت ایمن در مرورگر سیستم باز نشد.");
            }
            ModOperationTitle = "در انتظار تأیید پرداخت " + mod.Model.Title;
            ModOperationDetail = "بعد از تأیید در مرورگر، ماد به‌صورت خودکار فعال می‌شود.";
            mod.IsAwaitingPayment = true;
            _ = WatchModPaymentAsync(mod.Model.Id, checkout.State);
        }
        catch (Exception ex)
        {
            OperationError = ex.Message;
            ModOperationTitle = "خرید " + mod.Model.Title + " انجام نشد";
            ModOperationDetail = ex.Message;
        }
        finally
        {
            mod.IsPurchasing = false;
        }
    }

    /// <summary>
    /// Replaces any watcher for the same mod. Its cancellation source cancels itself after 45
    /// minutes. Every 10 s it stops if the mod is gone or no longer locked, and it reloads once
    /// after a successful checkout call.
    /// </summary>
    private async Task WatchModPaymentAsync(long modId, string state)
    {
        if (_modPaymentWatchers.Remove(modId, out var existing))
        {
            existing.Cancel();
            existing.Dispose();
        }
        var cancellation = new CancellationTokenSource(ModPaymentWatchLimit);
        _modPaymentWatchers[modId] = cancellation;
        try
        {
            while (!cancellation.IsCancellationRequested && !_disposed)
            {
                await Task.Delay(ModPaymentPollInterval, cancellation.Token);
                var mod = Mods.FirstOrDefault(x => x.Model.Id == modId);
                if (mod is null || !mod.IsLocked)
                {
                    break;
                }
                try
                {
                    await _commerce.ConsumeCheckoutAsync(state, cancellation.Token);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch
                {
                    // Any failure other than cancellation is treated as not paid yet, so the loop
                    // tries again on the next interval.
                    continue;
                }
                await ReloadAfterModPurchaseAsync();
                break;
            }
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // Only the watcher still registered for the mod removes its entry and clears the
            // awaiting flag. A replaced watcher therefore cannot clear the newer one's flag.
            if (_modPaymentWatchers.TryGetValue(modId, out var current) && ReferenceEquals(current, cancellation))
            {
                _modPaymentWatchers.Remove(modId);
                var mod = Mods.FirstOrDefault(x => x.Model.Id == modId);
                if (mod is not null)
                {
                    mod.IsAwaitingPayment = false;
                }
            }
            cancellation.Dispose();
        }
    }

    /// <summary>
    /// Polls every 2 s until no load or operation runs, showing the waiting notice once, and then
    /// reloads. Disposal ends the wait without reloading.
    /// </summary>
    public async Task ReloadAfterModPurchaseAsync()
    {
        var waitingNoticeShown = false;
        while ((IsLoading || _isOperationBusy || _isUpdateBusy || _isModOperationBusy) && !_disposed)
        {
            if (!waitingNoticeShown)
            {
                ModOperationDetail = "عملیات جاری تمام می‌شود تا نتیجهٔ پرداخت بررسی شود...";
                waitingNoticeShown = true;
            }
            await Task.Delay(TimeSpan.FromSeconds(2));
        }
        if (_disposed)
        {
            return;
        }
        OperationError = "";
        await LoadAsync();
        ModOperationTitle = "مدیریت ماد‌ها";
        ModOperationDetail = "وضعیت دسترسی شما بررسی شد.";
    }

    private void OpenGameSettings()
    {
        OperationError = "";
        if (Details is null || string.IsNullOrWhiteSpace(Details.GameSettingsCommand))
        {
            return;
        }
        try
        {
            var installRoot = _operations.GetInstallDirectory(Details);
            // The settings command is a path relative to the install root and is resolved to a
            // full path. A missing file produces an error that names only its file name.
            var executablePath = Path.GetFullPath(Path.Combine(installRoot, Details.GameSettingsCommand));
            if (!File.Exists(executablePath))
            {
                OperationError = "فایل تنظیمات گیم پیدا نشد: " + Path.GetFileName(executablePath) + "\r\nابتدا گیم و مادهای مربوط را نصب یا به‌روزرسانی کنید.";
                return;
            }
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(executablePath)
            {
                UseShellExecute = true,
                WorkingDirectory = installRoot
            });
        }
        catch (Exception ex)
        {
            OperationError = "باز کردن تنظیمات گیم با خطا روبه‌رو شد: " + ex.Message;
        }
    }
    /// <summary>
    /// Checks run in order: a locked mod opens the purchase dialog; an incompatible mod stops; an
    /// installed permanent mod that is not mid-download needs nothing; a downloading mod is paused;
    /// a downloaded or installing mod is left alone; a busy state is reported.
    /// </summary>
    private async Task ToggleModAsync(ModItemViewModel mod)
    {
        if (!HasValidEntitlement || Details is null)
        {
            return;
        }
        OperationError = "";
        if (mod.IsLocked)
        {
            SelectedMod = null;
            PendingPurchaseMod = mod;
            return;
        }
        if (!mod.Model.IsCompatible)
        {
            OperationError = "این ماد برای نسخه فعلی گیم سازگار نیست. هیچ فایلی تغییر نکرده است.";
            ModOperationTitle = "عدم سازگاری " + mod.Model.Title;
            ModOperationDetail = OperationError;
            return;
        }
        var state = _operations.GetModRuntimeState(Details, mod.Model);
        ApplyModRuntimeState(mod, state);
        if (mod.IsPermanentInstalled && state?.State is not (ModOperationLocalState.Queued or ModOperationLocalState.Downloading or ModOperationLocalState.Paused))
        {
            ModOperationTitle = mod.Model.Title + " قبلاً نصب شده است";
            ModOperationDetail = "ماد دائمی پس از خرید کامل آماده است و به غیرفعال‌سازی یا نصب مجدد نیاز ندارد.";
            return;
        }
        if (state?.State == ModOperationLocalState.Downloading)
        {
            // Bumping the generation stops the paused operation's progress callback from updating
            // the panel.
            _modProgressGeneration++;
            await _operations.PauseModAsync(Details, mod.Model);
            ApplyModRuntimeState(mod, _operations.GetModRuntimeState(Details, mod.Model));
            ModOperationTitle = "دانلود " + mod.Model.Title + " متوقف شد";
            ModOperationDetail = "وضعیت دانلود حفظ شده و می‌توان بعداً ادامه داد.";
            return;
        }
        if (state?.State is ModOperationLocalState.Downloaded or ModOperationLocalState.Installing)
        {
            return;
        }
        if (_isModOperationBusy)
        {
            OperationError = "عملیات نصب یا حذف ماد دیگری هنوز در حال انجام است.";
            ModOperationDetail = OperationError;
            return;
        }
        // The warning confirmation is shown only when enabling, and declining leaves everything
        // unchanged.
        if (!mod.IsEnabled && !string.IsNullOrWhiteSpace(mod.Model.WarningText) &&
            !_dialogs.ConfirmEnableModWithWarning(mod.Model.Title, mod.Model.WarningText, mod.Model.WarningLevel))
        {
            ModOperationTitle = "نصب " + mod.Model.Title + " لغو شد";
            ModOperationDetail = "با هشدار ماد، ماد نصب یا فعال نشد و حساب شما از این بابت محاسبه یا یادآوری نمی‌شود.";
            return;
        }
        _isModOperationBusy = true;
        _runtimePanelModId = null;
        IsModInstallProgress = state?.State == ModOperationLocalState.Installing;
        var progressGeneration = ++_modProgressGeneration;
        mod.IsBusy = true;
        // Resuming a queued, downloading or paused mod keeps its current progress. Any other start
        // begins at 0.
        if (state?.State is not (ModOperationLocalState.Queued or ModOperationLocalState.Downloading or ModOperationLocalState.Paused))
        {
            mod.OperationProgress = 0;
        }
        ModProgress = mod.OperationProgress;
        ModOperationTitle = mod.IsEnabled ? "غیرفعال‌سازی " + mod.Model.Title : "در حال نصب " + mod.Model.Title;
        ModOperationDetail = mod.IsEnabled
            ? "فایل‌های این ماد از بازی خارج می‌شوند."
            : mod.Model.IsPermanent
                ? "فایل‌های ماد دائمی در حال دانلود و استخراج هستند."
                : "فایل‌های ماد در حال دانلود و استخراج هستند.";
        // Reports from a superseded generation or after disposal are dropped. During download with
        // bytes received, progress never moves backward.
        var progress = new Progress<ProductOperationProgress>(p =>
        {
            if (_disposed || progressGeneration != _modProgressGeneration)
            {
                return;
            }
            var next = Math.Clamp(p.Percentage, 0, 100);
            if (p.Stage == ProductOperationStage.Downloading && p.ProcessedBytes > 0)
            {
                next = Math.Max(mod.OperationProgress, next);
            }
            mod.OperationProgress = next;
            ModProgress = mod.OperationProgress;
            IsModInstallProgress = p.Stage is ProductOperationStage.Installing or ProductOperationStage.RepairingInstall or ProductOperationStage.WritingInstallReceipt;
            ModOperationDetail = p.Stage switch
            {
                ProductOperationStage.Downloading => "در حال دانلود: " + p.CurrentFile,
                ProductOperationStage.Verifying => "در حال بررسی فایل‌های دانلود شده",
                ProductOperationStage.Installing => "فایل‌های ماد در حال استخراج و نصب هستند.",
                ProductOperationStage.WritingInstallReceipt => "فایل‌های موقت در حال پاک‌سازی هستند.",
                ProductOperationStage.Completed => "نصب ماد کامل شد.",
                _ => "در حال آماده‌سازی نصب"
            };
        });
        try
        {
            if (mod.IsEnabled)
            {
                await _operations.DisableModAsync(Details, mod.Model, progress);
            }
            else
            {
                var group = mod.Model.ExclusivityGroup;
                if (!string.IsNullOrEmpty(group))
                {
                    // Before enabling, other enabled non-permanent mods in the same exclusivity
                    // group, compared ignoring case, are disabled one by one. Permanent mods are
                    // never switched off this way.
                    var enabledSameGroup = Mods.Where(x => x.IsEnabled && !x.Model.IsPermanent && x.Model.Id != mod.Model.Id && string.Equals(x.Model.ExclusivityGroup, group, StringComparison.OrdinalIgnoreCase));
                    foreach (var other in enabledSameGroup)
                    {
                        await _operations.DisableModAsync(Details, other.Model, progress);
                        other.IsEnabled = false;
                    }
                }
                await _operations.InstallAndEnableModAsync(Details, mod.Model, progress);
            }
            // Installed and enabled flags are read back from the service instead of assumed, both
            // after success and after failure.
            mod.IsInstalled = _operations.IsModInstalled(Details, mod.Model);
            mod.IsEnabled = _operations.IsModEnabled(Details, mod.Model);
            ModProgress = 0;
            ModOperationTitle = "مدیریت ماد‌ها";
            ModOperationDetail = mod.IsEnabled ? (mod.Model.IsPermanent ? mod.Model.Title + " پس از خرید دائمی آماده است." : mod.Model.Title + " فعال و آماده است.") : mod.Model.Title + " نصب شده است.";
            ApplyModRuntimeState(mod, _operations.GetModRuntimeState(Details, mod.Model));
            _ = RefreshStorageUsageAsync();
        }
        catch (OperationCanceledException)
        {
            ApplyModRuntimeState(mod, _operations.GetModRuntimeState(Details, mod.Model));
            ModProgress = mod.OperationProgress;
            ModOperationTitle = "دانلود " + mod.Model.Title + " متوقف شد";
            ModOperationDetail = "این بار تغییری در فایل‌های ماد ایجاد نشده است.";
        }
        catch (Exception ex)
        {
            OperationError = ex.Message;
            ModProgress = 0;
            ModOperationTitle = "خطا در " + mod.Model.Title;
            ModOperationDetail = ex.Message;
            mod.IsInstalled = _operations.IsModInstalled(Details, mod.Model);
            mod.IsEnabled = _operations.IsModEnabled(Details, mod.Model);
        }
        finally
        {
            // The final generation bump drops any late progress report, and the stored runtime
            // state is applied again before the busy flag clears.
            _modProgressGeneration++;
            ApplyModRuntimeState(mod, _operations.GetModRuntimeState(Details, mod.Model));
            _isModOperationBusy = false;
            IsModInstallProgress = false;
        }
    }

    /// <summary>
    /// Safe to call more than once. Setting _disposed first lets the retry, watcher and polling
    /// code see it and stop.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        foreach (var cancellation in _modPaymentWatchers.Values)
        {
            cancellation.Cancel();
            cancellation.Dispose();
        }
        _modPaymentWatchers.Clear();
        _entitlementRetryCts?.Cancel();
        _entitlementRetryCts?.Dispose();
        _modRefreshTimer.Dispose();
    }

    /// <summary>
    /// Without details or an install location, it shows the catalog size. A non-forced scan
    /// reporting zero is treated as a failure, while a forced scan shows whatever it found.
    /// Exceptions fall back to the catalog size.
    /// </summary>
    private async Task RefreshStorageUsageAsync(bool forceRefresh = false)
    {
        if (Details is null || !_operations.HasInstallLocation(Details))
        {
            ProductStorageText = Product.SizeText;
            StorageBreakdownText = "پس از فعال‌سازی دسترسی و انتخاب درایو نصب محاسبه می‌شود. حجم تقریبی: " + Product.SizeText;
            return;
        }

        try
        {
            var usage = await _operations.GetStorageUsageAsync(Details, forceRefresh);
            if (!forceRefresh && usage.TotalBytes <= 0)
            {
                ProductStorageText = Product.SizeText;
                StorageBreakdownText = "محاسبه حجم فایل‌های این محصول ناموفق بود.";
                return;
            }
            ProductStorageText = FormatBytes(usage.TotalBytes);
            StorageBreakdownText = $"بازی نصب‌شده: {FormatBytes(usage.InstalledBytes)} — فایل‌های نصب/حالت موقت: {FormatBytes(usage.DownloadCacheBytes)}";
        }
        catch (Exception)
        {
            ProductStorageText = Product.SizeText;
            StorageBreakdownText = "محاسبه دقیق حجم تأخیر پیدا کرده و به‌صورت خودکار تلاش می‌شود.";
        }
    }

    /// <summary>
    /// Ignores a call made while a scan runs. It shows placeholder text during the forced rescan,
    /// and clears the flag in finally so the command re-enables even on failure.
    /// </summary>
    private async Task RefreshStorageUsageManuallyAsync()
    {
        if (IsStorageRefreshing)
        {
            return;
        }

        IsStorageRefreshing = true;
        try
        {
            ProductStorageText = "در حال محاسبه...";
            StorageBreakdownText = "در حال اسکن پوشه‌های بازی و فایل‌های موقت.";
            await RefreshStorageUsageAsync(forceRefresh: true);
        }
        finally
        {
            IsStorageRefreshing = false;
        }
    }

    /// <summary>
    /// Orders updates for installing. Versions are compared numerically when both parse as
    /// System.Version, so 1.10 comes after 1.9. On a tie or a parse failure, PublishedAt decides,
    /// with missing dates first, and then Id. A null update sorts before any other.
    /// </summary>
    private sealed class UpdateInstallOrder : IComparer<ProductUpdate>
    {
        public static readonly UpdateInstallOrder Instance = new();

        public int Compare(ProductUpdate? left, ProductUpdate? right)
        {
            if (ReferenceEquals(left, right))
            {
                return 0;
            }
            if (left is null)
            {
                return -1;
            }
            if (right is null)
            {
                return 1;
            }
            if (System.Version.TryParse(left.Version, out var leftVersion) && System.Version.TryParse(right.Version, out var rightVersion))
            {
                var byVersion = leftVersion.CompareTo(rightVersion);
                if (byVersion != 0)
                {
                    return byVersion;
                }
            }
            var byDate = Nullable.Compare(left.PublishedAt, right.PublishedAt);
            return byDate == 0 ? left.Id.CompareTo(right.Id) : byDate;
        }
    }
}
