/*
 * Drives the launcher's main window. Startup, login, section navigation, launcher self-update,
 * custom-scheme links and the periodic unread-count and club refreshes all run through this one
 * view model. InitializeAsync fetches the bootstrap with a 12-second timeout, applies maintenance
 * and update state, then tries to restore an online session; if the network call throws, it falls
 * back to an offline session. Every successful sign-in goes through ApplySession, which marks the
 * user authenticated and starts three timers whose refreshes run off the UI thread and post
 * results back through the captured synchronization context. The login, SMS-request and OTP-verify
 * commands share one interlocked flag, so only one authentication call runs at a time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RenriDex.Core.Contracts;
using RenriDex.Core.Models;
using RenriDex.Core.Primitives;

namespace RenriDex.Modules.Shell;

/// <summary>
/// Implements INavigationService through the public Show methods. Each one builds a new page view
/// model and swaps it into CurrentPage, which disposes the page it replaces.
/// </summary>
public sealed class MainWindowViewModel : ObservableObject, INavigationService
{
    private readonly ICatalogService _catalog;
    private readonly ILauncherCommerceService _commerce;
    private readonly ILibraryService _library;
    private readonly IDownloadService _downloads;
    private readonly IAuthenticationService _authentication;
    private readonly IProductOperationService _productOperations;
    private readonly IProductUpdateService _productUpdates;
    private readonly IProductDialogService _productDialogs;
    private readonly ILauncherUpdateService _launcherUpdates;
    private readonly IAvatarPreferenceService _avatarPreferences;
    private readonly IGuideSeenService _guideSeen;
    private bool _isAvatarPickerOpen;
    /// <summary>
    /// Starts true so the startup overlay shows until the first InitializeAsync reaches its finally
    /// block. RequestStartupRetry and RequestStartupOffline do nothing once it is false.
    /// </summary>
    private bool _isInitializing = true;
    private string _login = "";
    private string _password = "";
    private string _deviceTransferCode = "";
    private string _loginOtpCode = "";
    private string _smsLoginStatus = "";
    private string _loginError = "";
    private string _serverStatusText = "در حال بررسی";
    /// <summary>
    /// Defaults to Home, so the section switch in InitializeAsync opens the home page unless
    /// something navigated before the session was restored.
    /// </summary>
    private string _activeSection = "Home";
    private readonly SynchronizationContext _uiContext;
    /// <summary>
    /// Each refresh kind has its own gate with one slot. WaitAsync(0) tries without waiting, so a
    /// timer tick that arrives while the same refresh is still running is dropped instead of
    /// queued.
    /// </summary>
    private readonly SemaphoreSlim _notificationRefreshGate = new(1, 1);
    private readonly SemaphoreSlim _guideRefreshGate = new(1, 1);
    private readonly SemaphoreSlim _clubRefreshGate = new(1, 1);
    /// <summary>
    /// Created in ApplySession and disposed both there, before replacement, and on logout, so at
    /// most one of each timer is live at a time.
    /// </summary>
    private Timer? _notificationTimer;
    private Timer? _guideTimer;
    private Timer? _clubTimer;
    private LauncherClubSummary? _clubSummary;
    private object? _currentPage;
    private bool _isAuthenticated;
    private bool _isBusy;
    private bool _isInitialized;
    private bool _isDeviceTransferRequired;
    private bool _isSmsLoginMode;
    private bool _isSmsOtpRequested;
    private bool _isRegistrationHelpVisible;
    private bool _isServerOnline;
    private string _initializationStatusText = "در حال بارگذاری اطلاعات حساب";
    private string _initializationHintText = "اگر این مرحله زیاد طول می‌کشد، می‌توانی برای ادامه بدون اینترنت اقدام کنی.";
    private AuthSession? _session;
    private LauncherBootstrap? _launcherRelease;
    private bool _isLauncherUpdateAvailable;
    private bool _isLauncherUpdateMandatory;
    private bool _isLauncherUpdateDialogOpen;
    private bool _isLauncherUpdateDownloading;
    private double _launcherUpdatePercent;
    private string _launcherUpdateStatus = "";
    private int _unreadNotificationCount;
    private int _unreadGuideCount;
    private bool _isRefreshingConnection;
    /// <summary>
    /// Holds a custom-scheme link that has been accepted but not handled yet. It survives failures
    /// and is cleared only by the branches of ProcessPendingLauncherUriAsync that finish.
    /// </summary>
    private Uri? _pendingLauncherUri;
    /// <summary>
    /// Points at the token source of the InitializeAsync run in progress, so the Retry and Offline
    /// buttons can cancel that run's wait.
    /// </summary>
    private CancellationTokenSource? _startupCancellation;
    /// <summary>
    /// Written by the Retry and Offline buttons, then read once and reset to None in the catch
    /// block of InitializeAsync.
    /// </summary>
    private StartupAction _startupAction;
    /// <summary>
    /// Is 0 when no login, OTP request or OTP verification is running and 1 while one is. It is
    /// only changed through Interlocked and Volatile, so the three commands never overlap.
    /// </summary>
    private int _authenticationAttemptActive;
    private string _vpnWarningText = "";
    /// <summary>
    /// Backing delegate for LauncherUpdateInstallerStarted. It is invoked after the update
    /// installer has been started and a half-second pause has passed.
    /// </summary>
    private Action? _launcherUpdateInstallerStarted;
    private bool _isMaintenanceActive;
    /// <summary>
    /// False while a forced update is pending or maintenance is on. The login commands and the
    /// registration recheck include it in their can-execute checks.
    /// </summary>
    public bool IsLauncherAccessAllowed => !IsLauncherUpdateMandatory && !_isMaintenanceActive;

    /// <summary>
    /// Copies the bootstrap's maintenance flag. Only when the flag actually changes does it notify
    /// IsLauncherAccessAllowed and re-query the three login commands, so their enabled state
    /// follows.
    /// </summary>
    private void ApplyMaintenanceState(LauncherBootstrap bootstrap)
    {
        if (_isMaintenanceActive == bootstrap.MaintenanceEnabled)
        {
            return;
        }

        _isMaintenanceActive = bootstrap.MaintenanceEnabled;
        OnPropertyChanged(nameof(IsLauncherAccessAllowed));
        LoginCommand.RaiseCanExecuteChanged();
        RequestLoginOtpCommand.RaiseCanExecuteChanged();
        VerifyLoginOtpCommand.RaiseCanExecuteChanged();
    }
    private readonly RelayCommand _toggleAvatarPickerCommand;
    private readonly RelayCommand _openClubCommand;
    private readonly RelayCommand _openVipPageCommand;
    /// <summary>
    /// Twelve fixed ids, avatar-1 through avatar-12, offered by the avatar picker and stored per
    /// user by SelectAvatar.
    /// </summary>
    private readonly IReadOnlyList<string> _avatarChoices = Enumerable.Range(1, 12)
        .Select(index => $"avatar-{index}")
        .ToArray();
    private readonly RelayCommand<string> _selectAvatarCommand;
    private readonly AsyncRelayCommand _loginCommand;
    private readonly AsyncRelayCommand _requestLoginOtpCommand;
    private readonly AsyncRelayCommand _verifyLoginOtpCommand;
    private readonly RelayCommand _usePasswordLoginCommand;
    private readonly RelayCommand _useSmsLoginCommand;
    private readonly RelayCommand _openRegistrationCommand;
    private readonly RelayCommand _dismissRegistrationHelpCommand;
    private readonly AsyncRelayCommand _recheckRegistrationCommand;
    private readonly AsyncRelayCommand _installLauncherUpdateCommand;
    private readonly RelayCommand _dismissLauncherUpdateCommand;
    private readonly RelayCommand _openSetupDownloadCommand;
    private readonly AsyncRelayCommand _refreshLauncherCommand;
    private readonly RelayCommand _retryStartupCommand;
    private readonly RelayCommand _useOfflineStartupCommand;
    private readonly AsyncRelayCommand _logoutCommand;
    private readonly RelayCommand _homeCommand;
    private readonly RelayCommand _libraryCommand;
    private readonly RelayCommand _downloadsCommand;
    private readonly RelayCommand _notificationsCommand;
    private readonly RelayCommand _guidesCommand;
    private readonly RelayCommand _settingsCommand;

    /// <summary>
    /// Exposed through explicit add and remove over a private delegate, so only this class can
    /// raise it.
    /// </summary>
    public event Action? LauncherUpdateInstallerStarted
    {
        add => _launcherUpdateInstallerStarted += value;
        remove => _launcherUpdateInstallerStarted -= value;
    }

    public const string RunningGameWarning = "بازی در حال اجراست. اگر لانچر بسته شود، بازی هم چند ثانیه بعد بسته خواهد شد.";

    /// <summary>
    /// Stores the services, subscribes to SessionChanged and builds every command once. The
    /// can-execute delegates read live properties, so the setters below call RaiseCanExecuteChanged
    /// whenever a value they depend on changes.
    /// </summary>
    public MainWindowViewModel(
        ICatalogService catalog,
        ILauncherCommerceService commerce,
        ILibraryService library,
        IDownloadService downloads,
        IAuthenticationService authentication,
        IProductOperationService productOperations,
        IProductUpdateService productUpdates,
        IProductDialogService productDialogs,
        ILauncherUpdateService launcherUpdates,
        IAvatarPreferenceService avatarPreferences,
        IGuideSeenService guideSeen)
    {
        _catalog = catalog;
        _commerce = commerce;
        _library = library;
        _downloads = downloads;
        _authentication = authentication;
        _productOperations = productOperations;
        _productUpdates = productUpdates;
        _productDialogs = productDialogs;
        _launcherUpdates = launcherUpdates;
        _avatarPreferences = avatarPreferences;
        _guideSeen = guideSeen;
        // Capture the sending thread only once. When invoked from a background
        // thread, using that sender later as if it were the UI thread would move
        // ObservableCollection updates off-thread and can crash the launcher.
        _uiContext = SynchronizationContext.Current ?? new SynchronizationContext();
        // Session changes pushed by the authentication service update the server status and the
        // user-facing properties through HandleSessionChanged.
        _authentication.SessionChanged += HandleSessionChanged;
        _toggleAvatarPickerCommand = new RelayCommand(() => IsAvatarPickerOpen = !IsAvatarPickerOpen);
        _openClubCommand = new RelayCommand(() => OpenExternalUrl(_clubSummary?.ClubUrl));
        _openVipPageCommand = new RelayCommand(() => OpenExternalUrl(_clubSummary?.VipPageUrl));
        _selectAvatarCommand = new RelayCommand<string>(SelectAvatar);
        _loginCommand = new AsyncRelayCommand(ExecuteLoginAsync, CanLogin);
        _requestLoginOtpCommand = new AsyncRelayCommand(ExecuteRequestLoginOtpAsync, CanRequestLoginOtp);
        _verifyLoginOtpCommand = new AsyncRelayCommand(ExecuteVerifyLoginOtpAsync, CanVerifyLoginOtp);
        _usePasswordLoginCommand = new RelayCommand(UsePasswordLogin);
        _useSmsLoginCommand = new RelayCommand(UseSmsLogin);
        _openRegistrationCommand = new RelayCommand(OpenRegistrationPage);
        _dismissRegistrationHelpCommand = new RelayCommand(DismissRegistrationHelp);
        // Recheck is disabled while busy, and while access is blocked by a forced update or
        // maintenance.
        _recheckRegistrationCommand = new AsyncRelayCommand(RecheckRegistrationAsync, () => !IsBusy && IsLauncherAccessAllowed);
        _installLauncherUpdateCommand = new AsyncRelayCommand(ExecuteInstallLauncherUpdateAsync, CanInstallLauncherUpdate);
        _dismissLauncherUpdateCommand = new RelayCommand(DismissLauncherUpdate);
        _openSetupDownloadCommand = new RelayCommand(OpenSetupDownload);
        // Refresh stays disabled while any connection refresh runs, including startup. The
        // IsRefreshingConnection setter re-queries it.
        _refreshLauncherCommand = new AsyncRelayCommand(RefreshLauncherAsync, () => !IsRefreshingConnection);
        _retryStartupCommand = new RelayCommand(RequestStartupRetry);
        _useOfflineStartupCommand = new RelayCommand(RequestStartupOffline);
        _logoutCommand = new AsyncRelayCommand(ExecuteLogoutAsync);
        _homeCommand = new RelayCommand(ShowHome);
        _libraryCommand = new RelayCommand(ShowLibrary);
        _downloadsCommand = new RelayCommand(ShowDownloads);
        _notificationsCommand = new RelayCommand(ShowNotifications);
        _guidesCommand = new RelayCommand(ShowGuides);
        _settingsCommand = new RelayCommand(ShowSettings);
    }

    /// <summary>
    /// Reacts to sessions pushed by the authentication service. An offline session shows offline
    /// status, any other non-null one shows connected, and null drops authentication. It never sets
    /// IsAuthenticated to true; only ApplySession does. All user-derived properties are re-raised
    /// because each one reads _session.
    /// </summary>
    private void HandleSessionChanged(AuthSession session)
    {
        _session = session;
        if (session?.IsOffline == true)
        {
            SetServerStatus("آفلاین", false);
        }
        else if (session is not null)
        {
            SetServerStatus("متصل", true);
        }
        else
        {
            IsAuthenticated = false;
        }
        OnPropertyChanged(nameof(UserDisplayName));
        OnPropertyChanged(nameof(UserInitials));
        OnPropertyChanged(nameof(SelectedAvatarId));
        OnPropertyChanged(nameof(HasSelectedAvatar));
        OnPropertyChanged(nameof(ActiveDeviceText));
        OnPropertyChanged(nameof(IsOfflineSession));
        OnPropertyChanged(nameof(OfflineRenewalHintText));
    }

    /// <summary>
    /// Holds the page view model shown in the shell. Replacing it disposes the previous page if
    /// that page is IDisposable, so a page can stop its own work when navigated away from.
    /// </summary>
    public object? CurrentPage
    {
        get => _currentPage;
        private set
        {
            // Uses reference comparison for object. Setting the same instance again does nothing
            // and, above all, does not dispose it.
            if (_currentPage == value)
            {
                return;
            }

            var previous = _currentPage;
            // The old page is disposed only after the new value is stored, so it is released only
            // when the swap really happened.
            if (SetProperty(ref _currentPage, value))
            {
                (previous as IDisposable)?.Dispose();
            }
        }
    }

    public bool IsAuthenticated
    {
        get => _isAuthenticated;
        private set
        {
            if (!SetProperty(ref _isAuthenticated, value))
            {
                return;
            }

            OnPropertyChanged(nameof(IsLauncherShellVisible));
            OnPropertyChanged(nameof(IsLoginPageVisible));
        }
    }

    /// <summary>
    /// The update dialog lives in the shell. An open update dialog therefore shows the shell and
    /// hides the login page, even before anyone signs in.
    /// </summary>
    public bool IsLauncherShellVisible => IsAuthenticated || IsLauncherUpdateDialogOpen;
    public bool IsLoginPageVisible => !IsAuthenticated && !IsLauncherUpdateDialogOpen;

    /// <summary>
    /// Setting busy relabels the three login buttons and re-queries every command whose can-execute
    /// reads IsBusy.
    /// </summary>
    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (SetProperty(ref _isBusy, value))
            {
                OnPropertyChanged(nameof(LoginButtonLabel));
                OnPropertyChanged(nameof(RequestOtpButtonLabel));
                OnPropertyChanged(nameof(VerifyOtpButtonLabel));
                LoginCommand.RaiseCanExecuteChanged();
                RequestLoginOtpCommand.RaiseCanExecuteChanged();
                VerifyLoginOtpCommand.RaiseCanExecuteChanged();
                RecheckRegistrationCommand.RaiseCanExecuteChanged();
                InstallLauncherUpdateCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public bool IsInitializing
    {
        get => _isInitializing;
        private set => SetProperty(ref _isInitializing, value);
    }

    public string InitializationStatusText
    {
        get => _initializationStatusText;
        private set => SetProperty(ref _initializationStatusText, value);
    }

    public string InitializationHintText
    {
        get => _initializationHintText;
        private set => SetProperty(ref _initializationHintText, value);
    }

    /// <summary>
    /// The login text feeds the password, SMS-request and OTP-verify commands, so each change
    /// re-queries all three.
    /// </summary>
    public string Login
    {
        get => _login;
        set
        {
            if (SetProperty(ref _login, value))
            {
                LoginCommand.RaiseCanExecuteChanged();
                RequestLoginOtpCommand.RaiseCanExecuteChanged();
                VerifyLoginOtpCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string Password
    {
        get => _password;
        set
        {
            if (SetProperty(ref _password, value))
            {
                LoginCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string DeviceTransferCode
    {
        get => _deviceTransferCode;
        set
        {
            if (SetProperty(ref _deviceTransferCode, value))
            {
                LoginCommand.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Set after the server answers device_transfer_required. From then on, CanLogin also requires
    /// a transfer code.
    /// </summary>
    public bool IsDeviceTransferRequired
    {
        get => _isDeviceTransferRequired;
        private set
        {
            if (SetProperty(ref _isDeviceTransferRequired, value))
            {
                LoginCommand.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Switching modes flips which can run: password login or the two SMS commands.
    /// </summary>
    public bool IsSmsLoginMode
    {
        get => _isSmsLoginMode;
        private set
        {
            if (!SetProperty(ref _isSmsLoginMode, value))
            {
                return;
            }

            OnPropertyChanged(nameof(IsPasswordLoginMode));
            LoginCommand.RaiseCanExecuteChanged();
            RequestLoginOtpCommand.RaiseCanExecuteChanged();
            VerifyLoginOtpCommand.RaiseCanExecuteChanged();
        }
    }

    public bool IsPasswordLoginMode => !IsSmsLoginMode;

    /// <summary>
    /// Becomes true only after a successful OTP request. The verify command requires it, so a code
    /// cannot be submitted before one was asked for.
    /// </summary>
    public bool IsSmsOtpRequested
    {
        get => _isSmsOtpRequested;
        private set
        {
            if (!SetProperty(ref _isSmsOtpRequested, value))
            {
                return;
            }

            OnPropertyChanged(nameof(IsSmsOtpNotRequested));
            RequestLoginOtpCommand.RaiseCanExecuteChanged();
            VerifyLoginOtpCommand.RaiseCanExecuteChanged();
        }
    }

    public bool IsSmsOtpNotRequested => !IsSmsOtpRequested;

    public string LoginOtpCode
    {
        get => _loginOtpCode;
        set
        {
            if (SetProperty(ref _loginOtpCode, value))
            {
                VerifyLoginOtpCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string SmsLoginStatus
    {
        get => _smsLoginStatus;
        private set
        {
            if (SetProperty(ref _smsLoginStatus, value))
            {
                OnPropertyChanged(nameof(HasSmsLoginStatus));
            }
        }
    }

    public bool HasSmsLoginStatus => !string.IsNullOrWhiteSpace(SmsLoginStatus);

    public string LoginError
    {
        get => _loginError;
        private set
        {
            if (SetProperty(ref _loginError, value))
            {
                OnPropertyChanged(nameof(HasLoginError));
            }
        }
    }

    public bool HasLoginError => !string.IsNullOrWhiteSpace(LoginError);

    public bool IsRegistrationHelpVisible
    {
        get => _isRegistrationHelpVisible;
        private set => SetProperty(ref _isRegistrationHelpVisible, value);
    }

    public bool IsLauncherUpdateAvailable
    {
        get => _isLauncherUpdateAvailable;
        private set => SetProperty(ref _isLauncherUpdateAvailable, value);
    }

    /// <summary>
    /// A forced update blocks access, so changes re-notify IsLauncherAccessAllowed and re-query the
    /// login commands.
    /// </summary>
    public bool IsLauncherUpdateMandatory
    {
        get => _isLauncherUpdateMandatory;
        private set
        {
            if (!SetProperty(ref _isLauncherUpdateMandatory, value))
            {
                return;
            }

            OnPropertyChanged(nameof(IsLauncherAccessAllowed));
            OnPropertyChanged(nameof(IsLauncherUpdateOptional));
            LoginCommand.RaiseCanExecuteChanged();
            RequestLoginOtpCommand.RaiseCanExecuteChanged();
            VerifyLoginOtpCommand.RaiseCanExecuteChanged();
        }
    }

    public bool IsLauncherUpdateOptional => !IsLauncherUpdateMandatory;
    private bool _isSetupFallbackVisible;

    public bool IsSetupFallbackVisible
    {
        get => _isSetupFallbackVisible;
        private set => SetProperty(ref _isSetupFallbackVisible, value);
    }

    public RelayCommand OpenSetupDownloadCommand => _openSetupDownloadCommand;

    /// <summary>
    /// Opens the full setup download from the stored bootstrap. It does nothing when there is no
    /// URL and reports a failure to open in the update status line.
    /// </summary>
    private void OpenSetupDownload()
    {
        var url = _launcherRelease?.SetupDownloadUrl;
        if (string.IsNullOrWhiteSpace(url))
        {
            return;
        }

        if (!SafeBrowser.TryOpen(url))
        {
            LauncherUpdateStatus = "امکان باز کردن لینک پشتیبان وجود ندارد.";
        }
    }

    /// <summary>
    /// Toggling the dialog changes which one is visible: the shell or the login page.
    /// </summary>
    public bool IsLauncherUpdateDialogOpen
    {
        get => _isLauncherUpdateDialogOpen;
        private set
        {
            if (!SetProperty(ref _isLauncherUpdateDialogOpen, value))
            {
                return;
            }

            OnPropertyChanged(nameof(IsLauncherShellVisible));
            OnPropertyChanged(nameof(IsLoginPageVisible));
        }
    }

    public bool IsLauncherUpdateDownloading
    {
        get => _isLauncherUpdateDownloading;
        private set
        {
            if (!SetProperty(ref _isLauncherUpdateDownloading, value))
            {
                return;
            }

            OnPropertyChanged(nameof(LauncherUpdateButtonLabel));
            InstallLauncherUpdateCommand.RaiseCanExecuteChanged();
        }
    }

    public double LauncherUpdatePercent
    {
        get => _launcherUpdatePercent;
        private set => SetProperty(ref _launcherUpdatePercent, value);
    }

    public string LauncherUpdateStatus
    {
        get => _launcherUpdateStatus;
        private set => SetProperty(ref _launcherUpdateStatus, value);
    }

    public string LauncherUpdateTitle => _launcherRelease is null
        ? "نسخه جدید"
        : $"نسخه {_launcherRelease.LatestVersion}";

    public string LauncherUpdateNotes => _launcherRelease?.ReleaseNotes
        ?? "آخرین نسخه لانچر آماده نصب است.";

    /// <summary>
    /// The percent is shown with no decimals, so 42.7 appears as 43.
    /// </summary>
    public string LauncherUpdateButtonLabel => IsLauncherUpdateDownloading
        ? $"در حال نصب... {LauncherUpdatePercent:N0}٪"
        : "نصب بروزرسانی";

    public string LauncherVersionText => $"نسخه {RenriDexVersion.Current}";

    public string ServerStatusText
    {
        get => _serverStatusText;
        private set => SetProperty(ref _serverStatusText, value);
    }

    public bool IsServerOnline
    {
        get => _isServerOnline;
        private set => SetProperty(ref _isServerOnline, value);
    }

    public string VpnWarningText
    {
        get => _vpnWarningText;
        private set
        {
            if (SetProperty(ref _vpnWarningText, value))
            {
                OnPropertyChanged(nameof(HasVpnWarning));
            }
        }
    }

    /// <summary>
    /// An empty or missing network warning from the bootstrap hides the warning banner.
    /// </summary>
    public bool HasVpnWarning => !string.IsNullOrEmpty(_vpnWarningText);

    /// <summary>
    /// A null warning becomes empty so that HasVpnWarning turns false.
    /// </summary>
    private void ApplyNetworkNotice(LauncherBootstrap bootstrap)
    {
        VpnWarningText = bootstrap.NetworkWarning ?? string.Empty;
    }

    private void SetServerStatus(string text, bool isOnline)
    {
        ServerStatusText = text;
        IsServerOnline = isOnline;
    }

    public bool IsRefreshingConnection
    {
        get => _isRefreshingConnection;
        private set
        {
            if (!SetProperty(ref _isRefreshingConnection, value))
            {
                return;
            }

            _refreshLauncherCommand.RaiseCanExecuteChanged();
        }
    }

    public string ActiveSection
    {
        get => _activeSection;
        private set => SetProperty(ref _activeSection, value);
    }

    public int UnreadNotificationCount
    {
        get => _unreadNotificationCount;
        private set
        {
            if (!SetProperty(ref _unreadNotificationCount, value))
            {
                return;
            }

            OnPropertyChanged(nameof(HasUnreadNotifications));
        }
    }

    public bool HasUnreadNotifications => UnreadNotificationCount > 0;

    public int UnreadGuideCount
    {
        get => _unreadGuideCount;
        private set
        {
            if (!SetProperty(ref _unreadGuideCount, value))
            {
                return;
            }

            OnPropertyChanged(nameof(HasUnreadGuides));
        }
    }

    public bool HasUnreadGuides => UnreadGuideCount > 0;

    public string LoginButtonLabel => IsBusy ? "در حال ورود..." : "ورود به حساب";

    public string RequestOtpButtonLabel => IsBusy ? "در حال ارسال..." : "دریافت کد تایید";

    public string VerifyOtpButtonLabel => IsBusy ? "در حال بررسی..." : "ورود با کد تایید";

    /// <summary>
    /// Shows a fixed fallback name when there is no session.
    /// </summary>
    public string UserDisplayName => _session?.User.DisplayName ?? "مدیر ارشد دنس";

    /// <summary>
    /// Derived from the session user; CreateInitials supplies the fallback when there is none.
    /// </summary>
    public string UserInitials => CreateInitials(_session?.User);

    public IReadOnlyList<string> AvatarChoices => _avatarChoices;

    /// <summary>
    /// The avatar choice is stored per user id. An empty string means there is no session or no
    /// choice yet.
    /// </summary>
    public string SelectedAvatarId => _session is null
        ? string.Empty
        : _avatarPreferences.GetSelectedAvatarId(_session.User.Id) ?? string.Empty;

    public bool HasSelectedAvatar => !string.IsNullOrEmpty(SelectedAvatarId);

    public bool IsAvatarPickerOpen
    {
        get => _isAvatarPickerOpen;
        set => SetProperty(ref _isAvatarPickerOpen, value);
    }

    /// <summary>
    /// Offline sessions show their expiry with the g format, which is the current culture's short
    /// date plus short time.
    /// </summary>
    public string ActiveDeviceText => _session is null
        ? string.Empty
        : _session.IsOffline
            ? $"حالت آفلاین فعال است؛ حساب تا {_session.OfflineExpiresAt:g}"
            : "این حساب در حال حاضر روی یک دستگاه فعال است.";

    public bool IsOfflineSession => _session?.IsOffline == true;

    public string OfflineRenewalHintText => IsOfflineSession
        ? "با اتصال به اینترنت، لانچر به‌طور خودکار حساب آنلاین را بازیابی می‌کند."
        : string.Empty;

    public RelayCommand ToggleAvatarPickerCommand => _toggleAvatarPickerCommand;

    public RelayCommand OpenClubCommand => _openClubCommand;

    public RelayCommand OpenVipPageCommand => _openVipPageCommand;

    /// <summary>
    /// Private setter that raises all eleven club-derived properties on every assignment, even an
    /// equal one. It must run on the UI thread, which is why RefreshClubSummaryAsync posts it
    /// through _uiContext.
    /// </summary>
    private LauncherClubSummary? ClubSummary
    {
        get => _clubSummary;
        set
        {
            _clubSummary = value;
            foreach (var property in new[]
            {
                nameof(HasClubSummary),
                nameof(IsVip),
                nameof(VipTooltip),
                nameof(ClubLevelText),
                nameof(ClubPointsText),
                nameof(ClubRankText),
                nameof(ClubProgressPercent),
                nameof(ClubNextLevelText),
                nameof(VipBonusText),
                nameof(HasVipBonusText),
                nameof(CanOpenVipPage)
            })
            {
                OnPropertyChanged(property);
            }
        }
    }

    public bool HasClubSummary => _clubSummary is not null;

    public bool IsVip => _clubSummary?.IsVip == true;

    /// <summary>
    /// Empty unless the user is VIP. A days-left value of zero or less shows the plain active text
    /// without a countdown.
    /// </summary>
    public string VipTooltip
    {
        get
        {
            var club = _clubSummary;
            if (club is null || !club.IsVip)
            {
                return string.Empty;
            }

            return club.VipDaysLeft <= 0
                ? "اشتراک ویژه فعال"
                : "اشتراک ویژه فعال؛ " + ToPersianNumber(club.VipDaysLeft) + " روز باقی‌مانده";
        }
    }

    public string ClubLevelText
    {
        get
        {
            var club = _clubSummary;
            return club is null ? string.Empty : "سطح " + ToPersianNumber(club.LevelNumber) + " · " + club.LevelTitle;
        }
    }

    public string ClubPointsText
    {
        get
        {
            var club = _clubSummary;
            return club is null ? string.Empty : ToPersianNumber(club.Points) + " امتیاز";
        }
    }

    /// <summary>
    /// Shown only when the summary carries a rank position; otherwise empty.
    /// </summary>
    public string ClubRankText
    {
        get
        {
            var club = _clubSummary;
            return club?.RankPosition is int rank
                ? "رتبه " + ToPersianNumber(rank) + " از " + ToPersianNumber(club.Members)
                : string.Empty;
        }
    }

    public double ClubProgressPercent => _clubSummary?.ProgressPercent ?? 0;

    /// <summary>
    /// A null or empty next-level title means the top level has been reached, so no points-to-go
    /// text is built.
    /// </summary>
    public string ClubNextLevelText
    {
        get
        {
            var club = _clubSummary;
            if (club is null)
            {
                return string.Empty;
            }

            return club.NextLevelTitle is null or ""
                ? "بالاترین سطح"
                : ToPersianNumber(club.XpToNextLevel) + " امتیاز تا " + club.NextLevelTitle;
        }
    }

    /// <summary>
    /// Empty when there is no summary or no positive bonus. For a VIP, a 50 percent bonus gives
    /// (100+50)/100 = 1.5, shown as a multiplier. For other users the same bonus is shown per 10
    /// points as (100+50)/10 = 15.
    /// </summary>
    public string VipBonusText
    {
        get
        {
            var club = _clubSummary;
            if (club is null || club.VipPointsBonusPercent <= 0)
            {
                return string.Empty;
            }

            return club.IsVip
                ? "امتیازهای شما " + FormatMultiplier(club.VipPointsBonusPercent) + " تبدیل می‌شود"
                : "اعضای ویژه به‌جای هر ۱۰ امتیاز، " + ToPersianNumber((100 + club.VipPointsBonusPercent) / 10m, "#,0.#") + " امتیاز دریافت می‌کنند";
        }
    }

    public bool HasVipBonusText => !string.IsNullOrEmpty(VipBonusText);

    public bool CanOpenVipPage => !string.IsNullOrEmpty(_clubSummary?.VipPageUrl);

    /// <summary>
    /// Turns a bonus percent into a multiplier. For example, 20 gives 120/100 = 1.2, formatted with
    /// #,0.# before the digits are converted.
    /// </summary>
    private static string FormatMultiplier(int bonusPercent) =>
        ToPersianNumber((100 + bonusPercent) / 100m, "#,0.#");

    /// <summary>
    /// Formats with the invariant culture first, so the separators are always ',' and '.'. It then
    /// swaps those for the Arabic thousands and decimal marks and replaces each ASCII digit with
    /// its Persian digit. For example, 12345 with N0 becomes 12,345 and then takes Persian digits
    /// and the Arabic thousands mark.
    /// </summary>
    private static string ToPersianNumber(decimal value, string format = "N0") =>
        value.ToString(format, CultureInfo.InvariantCulture)
            .Replace(',', '٬')
            .Replace('.', '٫')
            .Replace('0', '۰')
            .Replace('1', '۱')
            .Replace('2', '۲')
            .Replace('3', '۳')
            .Replace('4', '۴')
            .Replace('5', '۵')
            .Replace('6', '۶')
            .Replace('7', '۷')
            .Replace('8', '۸')
            .Replace('9', '۹');

    /// <summary>
    /// The result of TryOpen is discarded, so a link that cannot be opened gives no message.
    /// </summary>
    private void OpenExternalUrl(string? url)
    {
        _ = SafeBrowser.TryOpen(url);
    }

    /// <summary>
    /// Fetches the club summary for an online session only. The gate drops overlapping calls, a
    /// null summary leaves the shown one untouched, and every exception is swallowed, so a timer
    /// tick or fire-and-forget call never throws.
    /// </summary>
    private async Task RefreshClubSummaryAsync()
    {
        if (!await _clubRefreshGate.WaitAsync(0))
        {
            return;
        }

        try
        {
            var session = _session;
            if (session is null || session.IsOffline)
            {
                return;
            }

            var summary = await _catalog.GetClubSummaryAsync();
            if (summary is not null)
            {
                // This runs on a timer or thread-pool thread, so the property change is posted to
                // the captured UI context.
                _uiContext.Post(_ => ClubSummary = summary, null);
            }
        }
        catch
        {
        }
        finally
        {
            _clubRefreshGate.Release();
        }
    }

    public RelayCommand<string> SelectAvatarCommand => _selectAvatarCommand;

    public AsyncRelayCommand LoginCommand => _loginCommand;

    public AsyncRelayCommand RequestLoginOtpCommand => _requestLoginOtpCommand;

    public AsyncRelayCommand VerifyLoginOtpCommand => _verifyLoginOtpCommand;

    public RelayCommand UsePasswordLoginCommand => _usePasswordLoginCommand;

    public RelayCommand UseSmsLoginCommand => _useSmsLoginCommand;

    public RelayCommand OpenRegistrationCommand => _openRegistrationCommand;

    public RelayCommand DismissRegistrationHelpCommand => _dismissRegistrationHelpCommand;

    public AsyncRelayCommand RecheckRegistrationCommand => _recheckRegistrationCommand;

    public AsyncRelayCommand InstallLauncherUpdateCommand => _installLauncherUpdateCommand;

    public RelayCommand DismissLauncherUpdateCommand => _dismissLauncherUpdateCommand;

    public AsyncRelayCommand RefreshLauncherCommand => _refreshLauncherCommand;

    public RelayCommand RetryStartupCommand => _retryStartupCommand;

    public RelayCommand UseOfflineStartupCommand => _useOfflineStartupCommand;

    public AsyncRelayCommand LogoutCommand => _logoutCommand;

    public RelayCommand HomeCommand => _homeCommand;

    public RelayCommand LibraryCommand => _libraryCommand;

    public RelayCommand DownloadsCommand => _downloadsCommand;

    public RelayCommand NotificationsCommand => _notificationsCommand;

    public RelayCommand GuidesCommand => _guidesCommand;

    public RelayCommand SettingsCommand => _settingsCommand;
    /// <summary>
    /// Ensures StartMandatoryUpdatePolling starts its loop only once, however many times
    /// InitializeAsync finishes.
    /// </summary>
    private bool _mandatoryUpdatePollStarted;
    /// <summary>
    /// Limits each online check. In InitializeAsync, RefreshLauncherAsync and
    /// TryReconnectSilentlyAsync, one token covers the bootstrap and the session restore together,
    /// so both calls share the 12 seconds.
    /// </summary>
    private static readonly TimeSpan StartupOnlineTimeout = TimeSpan.FromSeconds(12);
    private static readonly TimeSpan MandatoryUpdatePollInterval = TimeSpan.FromMinutes(20);

    /// <summary>
    /// An async void background loop. Every 20 minutes it fetches the bootstrap and, if the
    /// bootstrap reports a forced update, opens the update dialog in mandatory mode; optional
    /// updates found here are ignored. Ticks are skipped while a forced update is already pending
    /// or a download runs. Fetch errors are swallowed so the loop keeps going.
    /// </summary>
    private async void StartMandatoryUpdatePolling()
    {
        if (_mandatoryUpdatePollStarted)
        {
            return;
        }

        _mandatoryUpdatePollStarted = true;
        using var timer = new PeriodicTimer(MandatoryUpdatePollInterval);
        try
        {
            // WaitForNextTickAsync returns false only after the timer is disposed, which ends the
            // loop.
            while (await timer.WaitForNextTickAsync())
            {
                if (IsLauncherUpdateMandatory || IsLauncherUpdateDownloading)
                {
                    continue;
                }

                try
                {
                    using var timeoutCts = new CancellationTokenSource(StartupOnlineTimeout);
                    var bootstrap = await _authentication.GetBootstrapAsync(timeoutCts.Token);
                    if (bootstrap is { UpdateAvailable: true, ForceUpdate: true })
                    {
                        _launcherRelease = bootstrap;
                        IsLauncherUpdateAvailable = true;
                        IsLauncherUpdateMandatory = true;
                        IsLauncherUpdateDialogOpen = true;
                        OnPropertyChanged(nameof(LauncherUpdateTitle));
                        OnPropertyChanged(nameof(LauncherUpdateNotes));
                        InstallLauncherUpdateCommand.RaiseCanExecuteChanged();
                        LauncherUpdateStatus = "نصب نسخه جدید اجباری است.";
                    }
                }
                catch
                {
                }
            }
        }
        catch (ObjectDisposedException)
        {
        }
    }

    /// <summary>
    /// The startup sequence: fetch the bootstrap, stop early under maintenance, record the update
    /// state, then try to restore an online session and reopen the last section. Any exception,
    /// including the 12-second timeout or a user cancel, goes to the catch. The catch then retries,
    /// opens the offline account on request, or tries an offline session on its own.
    /// </summary>
    public async Task InitializeAsync()
    {
        IsRefreshingConnection = true;
        try
        {
            // The source is also published through _startupCancellation so the Retry and Offline
            // buttons can cancel this wait.
            using var timeoutCts = _startupCancellation = new CancellationTokenSource(StartupOnlineTimeout);
            var bootstrap = await _authentication.GetBootstrapAsync(timeoutCts.Token);

            ApplyNetworkNotice(bootstrap);
            ApplyMaintenanceState(bootstrap);
            // Under maintenance the session is not restored. The status line shows whether the
            // network is blocked or maintenance is running, and only a blocked network puts the
            // server's message in the login error.
            if (bootstrap.MaintenanceEnabled)
            {
                SetServerStatus(bootstrap.NetworkBlocked ? "شبکه غیرمجاز" : "تعمیرات", true);
                if (bootstrap.NetworkBlocked)
                {
                    LoginError = bootstrap.MaintenanceMessage ?? string.Empty;
                }
                return;
            }

            // An available update opens the dialog at once. ForceUpdate makes it mandatory, which
            // also blocks login through IsLauncherAccessAllowed.
            _launcherRelease = bootstrap;
            IsLauncherUpdateAvailable = bootstrap.UpdateAvailable;
            IsLauncherUpdateMandatory = bootstrap.ForceUpdate;
            IsLauncherUpdateDialogOpen = bootstrap.UpdateAvailable;
            OnPropertyChanged(nameof(LauncherUpdateTitle));
            OnPropertyChanged(nameof(LauncherUpdateNotes));
            InstallLauncherUpdateCommand.RaiseCanExecuteChanged();

            var result = await _authentication.RestoreSessionAsync(timeoutCts.Token);
            // A maintenance error from restore leaves the user signed out, but reports the server
            // as connected and clears any login error.
            if (result.ErrorCode == "maintenance")
            {
                SetServerStatus("متصل", true);
                LoginError = string.Empty;
                return;
            }
            // An offline session returned here is not applied. It falls through to the offline
            // status below.
            if (result.Succeeded && result.Session is not null && !result.Session.IsOffline)
            {
                ApplySession(result.Session);
                SetServerStatus("متصل", true);
                // ActiveSection stays Home unless something navigated earlier, so this normally
                // opens the home page. The product case reopens the product only when the current
                // page is still that product's details.
                switch (ActiveSection)
                {
                    case "Library":
                        ShowLibrary();
                        break;
                    case "Downloads":
                        ShowDownloads();
                        break;
                    case "Notifications":
                        ShowNotifications();
                        break;
                    case "Guides":
                        ShowGuides();
                        break;
                    case "Settings":
                        ShowSettings();
                        break;
                    case "Product"
                        when (CurrentPage as RenriDex.Modules.ProductDetails.ProductDetailsViewModel)?.Product is { } product:
                        ShowProduct(product);
                        break;
                    default:
                        ShowHome();
                        break;
                }
                // Counts are refreshed once right away, then any link that arrived before login is
                // handled.
                await RefreshNotificationCountAsync();
                await ProcessPendingLauncherUriAsync();
                return;
            }

            SetServerStatus("آفلاین", false);
        }
        catch (Exception exception)
        {
            _startupCancellation = null; // disposed with the try: a second press of Retry or Offline has nothing to cancel
            var startupAction = _startupAction;
            _startupAction = StartupAction.None;
            // Retry starts a new full run. That inner call has its own finally, so the overlay and
            // polling are handled there as well.
            if (startupAction == StartupAction.Retry)
            {
                await InitializeAsync();
                return;
            }
            if (startupAction == StartupAction.Offline)
            {
                await CompleteOfflineStartupAsync(GetStartupNetworkMessage(exception));
                return;
            }
            // No button was pressed, so the network failure itself triggers the offline fallback.
            // Without a usable offline account, both the status and the login error show the
            // network message.
            var result = await _authentication.SwitchToOfflineAsync();
            if (result.Succeeded && result.Session is not null)
            {
                ApplySession(result.Session);
                SetServerStatus("آفلاین", false);
            }
            else
            {
                SetServerStatus(GetStartupNetworkMessage(exception), false);
                LoginError = GetStartupNetworkMessage(exception) + "؛ نام کاربری و رمز دوباره بررسی شود.";
            }
        }
        finally
        {
            // Runs on every path, including the early maintenance returns, so the overlay always
            // closes and polling always starts.
            IsRefreshingConnection = false;
            IsInitializing = false;
            StartMandatoryUpdatePolling();
        }
    }

    /// <summary>
    /// Only meaningful during startup. The requested action is stored before cancelling, so the
    /// catch in InitializeAsync sees Retry when the cancelled call throws.
    /// </summary>
    private void RequestStartupRetry()
    {
        if (!IsInitializing)
        {
            return;
        }

        _startupAction = StartupAction.Retry;
        InitializationStatusText = "در حال تلاش دوباره";
        InitializationHintText = "اتصال را دوباره بررسی می‌کنیم. لحظه‌ای صبر کن...";
        _startupCancellation?.Cancel();
    }

    /// <summary>
    /// Works like RequestStartupRetry, but asks the catch in InitializeAsync to open the local
    /// offline account instead.
    /// </summary>
    private void RequestStartupOffline()
    {
        if (!IsInitializing)
        {
            return;
        }

        _startupAction = StartupAction.Offline;
        InitializationStatusText = "در حال ورود آفلاین";
        InitializationHintText = "اگر आخرین ورود موفق را در این دستگاه داشته باشی، به حساب محلی وصل می‌شویم.";
        _startupCancellation?.Cancel();
    }

    /// <summary>
    /// Runs from the startup catch after the user chose offline. On success it shows home and
    /// processes any pending link, which does nothing for an offline session. On failure the user
    /// stays on the login page, with the network message plus the server's reason or a default
    /// hint.
    /// </summary>
    private async Task CompleteOfflineStartupAsync(string networkMessage)
    {
        InitializationStatusText = "در حال باز کردن حساب محلی";
        try
        {
            var result = await _authentication.SwitchToOfflineAsync();
            if (result.Succeeded && result.Session is not null)
            {
                SetServerStatus("آفلاین", false);
                ApplySession(result.Session);
                ShowHome();
                await ProcessPendingLauncherUriAsync();
            }
            else
            {
                SetServerStatus(networkMessage, false);
                LoginError = networkMessage + " " + (result.Message ?? "برای ادامه، با حساب آفلاین وارد شوید.");
            }
        }
        catch (Exception exception)
        {
            SetServerStatus(networkMessage, false);
            LoginError = networkMessage + "؛ " + exception.Message;
        }
    }

    /// <summary>
    /// OperationCanceledException covers both the 12-second timeout and a Retry or Offline cancel,
    /// so both show the timed-out message. Any other exception shows the unreachable message.
    /// </summary>
    private static string GetStartupNetworkMessage(Exception exception) =>
        exception is OperationCanceledException
            ? "زمان اتصال به سرور تمام شد"
            : "سرور در دسترس نیست";

    /// <summary>
    /// Password login needs a non-blank login and password. A transfer code is needed only once the
    /// server has asked for one.
    /// </summary>
    private bool CanLogin() =>
        !IsBusy && IsLauncherAccessAllowed &&
        IsPasswordLoginMode &&
        !string.IsNullOrWhiteSpace(Login) &&
        !string.IsNullOrWhiteSpace(Password) &&
        (!IsDeviceTransferRequired || !string.IsNullOrWhiteSpace(DeviceTransferCode));

    private bool CanRequestLoginOtp() => !IsBusy && IsLauncherAccessAllowed && IsSmsLoginMode && !string.IsNullOrWhiteSpace(Login);

    /// <summary>
    /// The code must be exactly six characters after trimming. Digits are not checked here; the
    /// server decides whether the code is valid.
    /// </summary>
    private bool CanVerifyLoginOtp() => !IsBusy && IsLauncherAccessAllowed &&
                                        IsSmsLoginMode &&
                                        IsSmsOtpRequested &&
                                        !string.IsNullOrWhiteSpace(Login) &&
                                        LoginOtpCode.Trim().Length == 6;

    /// <summary>
    /// Leaving SMS mode clears the requested flag, the code and the status, so a later switch back
    /// starts from the request step.
    /// </summary>
    private void UsePasswordLogin()
    {
        IsSmsLoginMode = false;
        IsSmsOtpRequested = false;
        LoginOtpCode = "";
        SmsLoginStatus = "";
        LoginError = "";
        IsRegistrationHelpVisible = false;
    }

    /// <summary>
    /// Install stays disabled until a bootstrap with UpdateAvailable has been stored.
    /// </summary>
    private bool CanInstallLauncherUpdate() => !IsBusy && !IsLauncherUpdateDownloading && _launcherRelease?.UpdateAvailable == true;

    public bool HasRunningGame => _productOperations.HasActiveLaunchSessions;

    /// <summary>
    /// A mandatory update or a running download keeps the dialog open.
    /// </summary>
    private void DismissLauncherUpdate()
    {
        if (!IsLauncherUpdateMandatory && !IsLauncherUpdateDownloading)
        {
            IsLauncherUpdateDialogOpen = false;
        }
    }

    /// <summary>
    /// Downloads and starts the installer for the stored release. Once the total size is known,
    /// progress lines show downloaded bytes, total and speed. On success it waits half a second and
    /// raises LauncherUpdateInstallerStarted. On failure it shows the error, offers the setup
    /// download if the release has one, and keeps the dialog open.
    /// </summary>
    private async Task ExecuteInstallLauncherUpdateAsync()
    {
        var release = _launcherRelease;
        if (release is null)
        {
            return;
        }

        // Refused while a game launched from the launcher is running; the status line tells the
        // user why.
        if (HasRunningGame)
        {
            LauncherUpdateStatus = "تا وقتی بازی اجرا شده، نصب بروزرسانی آغاز نمی‌شود.";
            return;
        }

        IsLauncherUpdateDownloading = true;
        LoginError = "";
        LauncherUpdateStatus = "در حال آماده‌سازی بروزرسانی...";
        try
        {
            // Progress<T> posts reports to the synchronization context that is current when it is
            // created, here the UI thread, so the setters are called on that thread.
            var progress = new Progress<LauncherUpdateProgress>(value =>
            {
                LauncherUpdatePercent = value.Percent;
                LauncherUpdateStatus = value.TotalBytes > 0
                    ? FormatBytes(value.DownloadedBytes) + " از " + FormatBytes(value.TotalBytes) + " - " + FormatBytes((long)value.BytesPerSecond) + "/ثانیه"
                    : "در حال دانلود بروزرسانی...";
                OnPropertyChanged(nameof(LauncherUpdateButtonLabel));
            });
            await _launcherUpdates.DownloadAndStartInstallerAsync(release, progress);
            LauncherUpdatePercent = 100;
            OnPropertyChanged(nameof(LauncherUpdateButtonLabel));
            LauncherUpdateStatus = "در حال اجرای بروزرسانی...";
            // A short pause, with the status already showing the installer step, before the event
            // is raised.
            await Task.Delay(500);
            _launcherUpdateInstallerStarted?.Invoke();
        }
        catch (Exception exception)
        {
            LauncherUpdateStatus = exception.Message + " می‌توانی از نصب کامل برای این نسخه استفاده کنی.";
            // The setup fallback appears only if the release carries a setup URL.
            IsSetupFallbackVisible = !string.IsNullOrWhiteSpace(_launcherRelease?.SetupDownloadUrl);
            IsLauncherUpdateDialogOpen = true;
        }
        finally
        {
            IsLauncherUpdateDownloading = false;
        }
    }

    /// <summary>
    /// Divides by 1024 until the value is below 1024 or the unit reaches GB. For example, 1,572,864
    /// bytes becomes 1536 KB, then 1.5 MB. Negative input is shown as 0 B, and sizes past GB stay
    /// in GB. Unlike ToPersianNumber, this uses the current culture.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        string[] units = ["B", "KB", "MB", "GB"];
        var size = Math.Max(0, bytes);
        var unit = 0;
        double value = size;
        while (value >= 1024 && unit < units.Length - 1)
        {
            value /= 1024;
            unit++;
        }

        return value.ToString("#,0.#", CultureInfo.CurrentCulture) + " " + units[unit];
    }

    /// <summary>
    /// Entering SMS mode drops the password and any device-transfer demand, since those apply only
    /// to password login.
    /// </summary>
    private void UseSmsLogin()
    {
        IsSmsLoginMode = true;
        IsDeviceTransferRequired = false;
        DeviceTransferCode = "";
        Password = "";
        LoginError = "";
        IsRegistrationHelpVisible = false;
    }

    /// <summary>
    /// Checks the login text before any server call. Blank input fails. An all-digit value fails if
    /// longer than 11 characters, and so does any value when a mobile number is required. A
    /// required mobile number must also be all digits and exactly 11 long. For example, 12345
    /// passes as a username for password login but fails for SMS. char.IsDigit also accepts
    /// non-ASCII decimal digits.
    /// </summary>
    private bool ValidateLoginInput(bool requireMobile)
    {
        var login = Login.Trim();
        if (string.IsNullOrWhiteSpace(login))
        {
            LoginError = requireMobile
                ? "شماره موبایل را وارد کنید."
                : "نام کاربری یا شماره موبایل را وارد کنید.";
            return false;
        }

        var isNumeric = login.All(char.IsDigit);
        if ((requireMobile || isNumeric) && login.Length > 11)
        {
            LoginError = "شماره موبایل نباید بیش از ۱۱ رقم باشد.";
            return false;
        }

        if (requireMobile && (!isNumeric || login.Length != 11))
        {
            LoginError = "شماره موبایل باید ۱۱ رقم باشد.";
            return false;
        }

        return true;
    }

    private async Task ExecuteLoginAsync()
    {
        // Validation runs before the flag is claimed, so a rejected input never holds it.
        // CompareExchange sets the flag from 0 to 1 and returns the old value, so a second attempt
        // while one is running just returns.
        if (!ValidateLoginInput(requireMobile: false) || Interlocked.CompareExchange(ref _authenticationAttemptActive, 1, 0) != 0)
        {
            return;
        }

        IsBusy = true;
        LoginError = "";
        IsRegistrationHelpVisible = false;
        try
        {
            var result = await _authentication.LoginAsync(Login, Password, DeviceTransferCode);
            if (!result.Succeeded || result.Session is null)
            {
                // This code puts the form into device-transfer mode, so the next attempt must
                // include a transfer code.
                if (result.ErrorCode == "device_transfer_required")
                {
                    IsDeviceTransferRequired = true;
                }

                LoginError = result.Message ?? "ورود ناموفق بود.";
                // The registration help appears only when the failure looks like an unknown
                // account.
                IsRegistrationHelpVisible = IsUserNotFoundError(result.ErrorCode, LoginError);
                return;
            }

            ApplySession(result.Session);
            // Credentials are cleared only after success. A failed attempt keeps them so the user
            // can correct them and retry.
            Password = "";
            DeviceTransferCode = "";
            IsDeviceTransferRequired = false;
            ShowHome();
            await ProcessPendingLauncherUriAsync();
        }
        catch (Exception exception)
        {
            LoginError = exception.Message;
        }
        finally
        {
            IsBusy = false;
            // Released in finally, so even an exception leaves the next attempt free to run.
            Volatile.Write(ref _authenticationAttemptActive, 0);
        }
    }

    /// <summary>
    /// First checks the known error codes. If none matches, it looks for a not-found phrase in the
    /// message, in English or in the localized text, for answers that carry only a message.
    /// </summary>
    private static bool IsUserNotFoundError(string? errorCode, string? message)
    {
        if (errorCode == "user_not_found"
            || errorCode == "account_not_found"
            || errorCode == "not_found")
        {
            return true;
        }

        if (string.IsNullOrWhiteSpace(message))
        {
            return false;
        }

        return message.Contains("یافت نشد", StringComparison.OrdinalIgnoreCase)
            || message.Contains("not found", StringComparison.OrdinalIgnoreCase)
            || message.Contains("ثبت‌نام نیست", StringComparison.OrdinalIgnoreCase);
    }

    private const string RegistrationUrl = "https://launcher-portal.example/auth/";

    /// <summary>
    /// Opens the registration page through the shell, which hands the URL to the system's default
    /// handler. A failure is shown as a login error.
    /// </summary>
    private void OpenRegistrationPage()
    {
        try
        {
            Process.Start(new ProcessStartInfo(RegistrationUrl) { UseShellExecute = true });
        }
        catch (Exception exception)
        {
            LoginError = "باز کردن صفحه ثبت‌نام با خطا روبه‌رو شد: " + exception.Message;
        }
    }

    private void DismissRegistrationHelp()
    {
        IsRegistrationHelpVisible = false;
        LoginError = "";
    }

    /// <summary>
    /// Hides the help and retries the kind of attempt the user was making, with the current input.
    /// </summary>
    private async Task RecheckRegistrationAsync()
    {
        IsRegistrationHelpVisible = false;
        LoginError = "";
        if (IsSmsLoginMode)
        {
            await ExecuteRequestLoginOtpAsync();
        }
        else
        {
            await ExecuteLoginAsync();
        }
    }

    /// <summary>
    /// Requests an SMS code for the mobile number. On success the verify step unlocks, and the
    /// status tells the user either that an earlier code is still valid or how many minutes the new
    /// one lasts.
    /// </summary>
    private async Task ExecuteRequestLoginOtpAsync()
    {
        if (!ValidateLoginInput(requireMobile: true) || Interlocked.CompareExchange(ref _authenticationAttemptActive, 1, 0) != 0)
        {
            return;
        }

        IsBusy = true;
        LoginError = "";
        IsRegistrationHelpVisible = false;
        SmsLoginStatus = "";
        try
        {
            var result = await _authentication.RequestLoginOtpAsync(Login);
            if (!result.Succeeded)
            {
                LoginError = result.Message;
                // No error code is passed for the OTP request, so only the message text decides
                // whether the registration help appears.
                IsRegistrationHelpVisible = IsUserNotFoundError(null, LoginError);
                return;
            }

            IsSmsOtpRequested = true;
            LoginOtpCode = "";
            // Minutes are integer seconds/60 with a floor of 1: 300 seconds gives 5, 90 gives 1,
            // and 30 gives 0, which is raised to 1.
            SmsLoginStatus = result.AlreadySent
                ? "کد قبلی شما هنوز معتبر است؛ همان کد را وارد کنید."
                : "کد ورود ارسال شد. تا " + Math.Max(1, result.ExpiresAfterSeconds / 60) + " دقیقه اعتبار دارد.";
        }
        catch (Exception exception)
        {
            LoginError = exception.Message;
        }
        finally
        {
            IsBusy = false;
            Volatile.Write(ref _authenticationAttemptActive, 0);
        }
    }

    /// <summary>
    /// Verifies the code. On success it applies the session, clears the SMS state, opens home and
    /// handles any pending link.
    /// </summary>
    private async Task ExecuteVerifyLoginOtpAsync()
    {
        if (!ValidateLoginInput(requireMobile: true) || Interlocked.CompareExchange(ref _authenticationAttemptActive, 1, 0) != 0)
        {
            return;
        }

        IsBusy = true;
        LoginError = "";
        IsRegistrationHelpVisible = false;
        try
        {
            var result = await _authentication.LoginWithOtpAsync(Login, LoginOtpCode);
            if (!result.Succeeded || result.Session is null)
            {
                LoginError = result.Message ?? "صحت کد تایید یا وارد کردن حساب انجام نشد.";
                IsRegistrationHelpVisible = IsUserNotFoundError(result.ErrorCode, LoginError);
                return;
            }

            ApplySession(result.Session);
            LoginOtpCode = "";
            SmsLoginStatus = "";
            IsSmsOtpRequested = false;
            ShowHome();
            await ProcessPendingLauncherUriAsync();
        }
        catch (Exception exception)
        {
            LoginError = exception.Message;
        }
        finally
        {
            IsBusy = false;
            Volatile.Write(ref _authenticationAttemptActive, 0);
        }
    }

    /// <summary>
    /// Accepts only links with the launcher's own scheme, compared case-insensitively, and stores
    /// the link. It is processed now when signed in, otherwise after the next successful login or
    /// refresh. A newer link replaces an older one that has not been processed.
    /// </summary>
    public Task HandleLauncherUriAsync(Uri uri)
    {
        if (!string.Equals(uri.Scheme, "renridex", StringComparison.OrdinalIgnoreCase))
        {
            return Task.CompletedTask;
        }

        _pendingLauncherUri = uri;
        return IsAuthenticated ? ProcessPendingLauncherUriAsync() : Task.CompletedTask;
    }

    /// <summary>
    /// Handles the stored link only for an online session. Host auth is just cleared, checkout
    /// consumes a payment token and opens what was bought, and product opens a product by numeric
    /// id. Any other host, or a product link without a positive id, leaves the link stored. Errors
    /// also leave it stored and are shown in the login error and the status line.
    /// </summary>
    private async Task ProcessPendingLauncherUriAsync()
    {
        if (!IsAuthenticated || _session?.IsOffline == true || _pendingLauncherUri is not { } uri)
        {
            return;
        }

        try
        {
            if (string.Equals(uri.Host, "auth", StringComparison.OrdinalIgnoreCase))
            {
                _pendingLauncherUri = null;
                return;
            }

            if (string.Equals(uri.Host, "checkout", StringComparison.OrdinalIgnoreCase))
            {
                var token = GetQueryValue(uri, "token");
                if (string.IsNullOrWhiteSpace(token))
                {
                    throw new InvalidOperationException("توکن ایمن پرداخت در مرورگر یافت نشد.");
                }

                LauncherCheckoutResult? completedCheckout = null;
                Exception? lastCheckoutException = null;
                // Up to five tries, with a two-second pause after each failed try except the last,
                // so at most four pauses.
                for (var attempt = 0; attempt < 5 && completedCheckout is null; attempt++)
                {
                    try
                    {
                        completedCheckout = await _commerce.ConsumeCheckoutAsync(token);
                    }
                    catch (Exception exception)
                    {
                        lastCheckoutException = exception;
                        if (attempt >= 4)
                        {
                            break;
                        }

                        await Task.Delay(TimeSpan.FromSeconds(2));
                    }
                }

                // After all tries, the last exception is rethrown. If no try threw but none
                // returned a result, a not-yet-confirmed error is thrown instead.
                if (completedCheckout is null)
                {
                    throw lastCheckoutException ?? new InvalidOperationException("پرداخت هنوز تایید نشده است.");
                }

                // A fire-and-forget club refresh, since a purchase can change points or VIP state.
                _ = RefreshClubSummaryAsync();
                // A mod purchase does not navigate. If a product page is open, it reloads so the
                // new mod shows.
                if (completedCheckout.IsModPurchase)
                {
                    _pendingLauncherUri = null;
                    if (CurrentPage is ProductDetails.ProductDetailsViewModel openProduct)
                    {
                        await openProduct.ReloadAfterModPurchaseAsync();
                    }

                    return;
                }

                // The link is cleared only after the product page has opened, so a failure keeps
                // it for a later attempt.
                await ShowProductByIdWithRetryAsync(completedCheckout.SaleItemId);
                _pendingLauncherUri = null;
                return;
            }

            // A link whose host is product and whose path is /42 has its slashes trimmed, parses
            // to 42, and opens that product.
            if (string.Equals(uri.Host, "product", StringComparison.OrdinalIgnoreCase) &&
                long.TryParse(uri.AbsolutePath.Trim('/'), out var productId) &&
                productId > 0)
            {
                await ShowProductByIdWithRetryAsync(productId);
                _pendingLauncherUri = null;
            }
        }
        catch (Exception exception)
        {
            LoginError = exception.Message;
            ServerStatusText = "دریافت سفارش ناموفق بود: " + exception.Message;
        }
    }

    /// <summary>
    /// The purchased product may not appear in the launcher list at once. The list is therefore
    /// fetched up to five times, two seconds apart, and a missing id counts as a failure just like
    /// a network error. After the fifth failure the last exception goes to the caller.
    /// </summary>
    private async Task ShowProductByIdWithRetryAsync(long productId)
    {
        Exception? lastException = null;
        for (var attempt = 0; attempt < 5; attempt++)
        {
            try
            {
                var products = await _catalog.GetLauncherProductsAsync();
                var product = products.FirstOrDefault(x => x.Id == productId)
                    ?? throw new InvalidOperationException("محصول تاییدشده در فهرست لانچر یافت نشد.");
                ShowProduct(product);
                return;
            }
            catch (Exception exception)
            {
                lastException = exception;
                if (attempt >= 4)
                {
                    break;
                }

                await Task.Delay(TimeSpan.FromSeconds(2));
            }
        }

        throw lastException ?? new InvalidOperationException("محصول موردنظر یافت نشد.");
    }

    /// <summary>
    /// Returns the first query value whose name matches case-insensitively, or null if none does. A
    /// name without '=' gives an empty value. '+' becomes a space before unescaping, so a literal
    /// plus must arrive as %2B: token=a%2Bb+c yields a+b c.
    /// </summary>
    private static string? GetQueryValue(Uri uri, string key)
    {
        foreach (var pair in uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var separator = pair.IndexOf('=');
            var name = Uri.UnescapeDataString(separator < 0 ? pair : pair[..separator]);
            if (string.Equals(name, key, StringComparison.OrdinalIgnoreCase))
            {
                var value = separator < 0 ? "" : pair[(separator + 1)..];
                return Uri.UnescapeDataString(value.Replace('+', ' '));
            }
        }

        return null;
    }

    /// <summary>
    /// Stops running games first, then signs out with the server; errors from either step are
    /// ignored. The finally always wipes the session, form fields, counts, timers and club data, so
    /// the user ends on the login page even when the server call failed.
    /// </summary>
    private async Task ExecuteLogoutAsync()
    {
        IsBusy = true;
        try
        {
            if (HasRunningGame)
            {
                await _productOperations.StopAllLaunchSessionsAsync();
            }

            await _authentication.LogoutAsync();
        }
        catch
        {
        }
        finally
        {
            _session = null;
            IsAuthenticated = false;
            Login = "";
            Password = "";
            DeviceTransferCode = "";
            IsDeviceTransferRequired = false;
            LoginOtpCode = "";
            IsSmsOtpRequested = false;
            IsSmsLoginMode = false;
            SmsLoginStatus = "";
            LoginError = "";
            UnreadNotificationCount = 0;
            _notificationTimer?.Dispose();
            _notificationTimer = null;
            UnreadGuideCount = 0;
            _guideTimer?.Dispose();
            _guideTimer = null;
            _clubTimer?.Dispose();
            _clubTimer = null;
            // Raises all club-derived properties so the VIP and level displays clear.
            ClubSummary = null;
            OnPropertyChanged(nameof(UserDisplayName));
            OnPropertyChanged(nameof(UserInitials));
            OnPropertyChanged(nameof(SelectedAvatarId));
            OnPropertyChanged(nameof(HasSelectedAvatar));
            OnPropertyChanged(nameof(ActiveDeviceText));
            OnPropertyChanged(nameof(IsOfflineSession));
            OnPropertyChanged(nameof(OfflineRenewalHintText));
            IsBusy = false;
        }
    }

    /// <summary>
    /// Stores the choice per user and closes the picker. It is ignored without a session or with a
    /// blank id.
    /// </summary>
    private void SelectAvatar(string? avatarId)
    {
        if (_session is null || string.IsNullOrWhiteSpace(avatarId))
        {
            return;
        }

        _avatarPreferences.SetSelectedAvatarId(_session.User.Id, avatarId);
        OnPropertyChanged(nameof(SelectedAvatarId));
        OnPropertyChanged(nameof(HasSelectedAvatar));
        IsAvatarPickerOpen = false;
    }

    /// <summary>
    /// The single entry into signed-in state. It stores the session, marks the user authenticated,
    /// re-raises the user properties and restarts the refresh timers. Notifications refresh at
    /// once, club after 3 seconds and guides after 5, each then every 5 minutes. Old timers are
    /// disposed first, so repeated calls never leave two of a kind running.
    /// </summary>
    private void ApplySession(AuthSession session)
    {
        _session = session;
        IsAuthenticated = true;
        OnPropertyChanged(nameof(UserDisplayName));
        OnPropertyChanged(nameof(UserInitials));
        OnPropertyChanged(nameof(SelectedAvatarId));
        OnPropertyChanged(nameof(HasSelectedAvatar));
        OnPropertyChanged(nameof(ActiveDeviceText));
        OnPropertyChanged(nameof(IsOfflineSession));
        OnPropertyChanged(nameof(OfflineRenewalHintText));

        _notificationTimer?.Dispose();
        // Timer callbacks run on thread-pool threads. The refresh methods post their results back
        // to the UI context.
        _notificationTimer = new Timer(async _ => await RefreshNotificationCountAsync(), null, TimeSpan.Zero, TimeSpan.FromMinutes(5));

        _guideTimer?.Dispose();
        _guideTimer = new Timer(async _ => await RefreshGuideCountAsync(), null, TimeSpan.FromSeconds(5), TimeSpan.FromMinutes(5));

        _clubTimer?.Dispose();
        _clubTimer = new Timer(async _ => await RefreshClubSummaryAsync(), null, TimeSpan.FromSeconds(3), TimeSpan.FromMinutes(5));
    }

    /// <summary>
    /// Counts unread notifications. Overlapping calls are dropped by the gate, and errors are
    /// swallowed so the last count stays shown.
    /// </summary>
    private async Task RefreshNotificationCountAsync()
    {
        if (!await _notificationRefreshGate.WaitAsync(0))
        {
            return;
        }

        try
        {
            var items = await _catalog.GetLauncherNotificationsAsync();
            var unreadCount = items.Count(item => !item.IsRead);
            _uiContext.Post(_ => UnreadNotificationCount = unreadCount, null);
        }
        catch
        {
        }
        finally
        {
            _notificationRefreshGate.Release();
        }
    }

    /// <summary>
    /// Unread guides are those whose id is not in the user's seen set. Skipped when there is no
    /// session.
    /// </summary>
    private async Task RefreshGuideCountAsync()
    {
        if (!await _guideRefreshGate.WaitAsync(0))
        {
            return;
        }

        try
        {
            var session = _session;
            if (session is null)
            {
                return;
            }

            var items = await _catalog.GetLauncherGuidesAsync();
            var seenIds = _guideSeen.GetSeenGuideIds(session.User.Id);
            var unreadCount = items.Count(item => !seenIds.Contains(item.Id));
            _uiContext.Post(_ => UnreadGuideCount = unreadCount, null);
        }
        catch
        {
        }
        finally
        {
            _guideRefreshGate.Release();
        }
    }

    /// <summary>
    /// A manual refresh, close to InitializeAsync, but it remembers the section and product shown
    /// before it started so the same page reopens afterwards. It ignores the startup Retry and
    /// Offline action; on any exception it tries an offline session directly.
    /// </summary>
    private async Task RefreshLauncherAsync()
    {
        IsRefreshingConnection = true;
        var previousSection = ActiveSection;
        var selectedProduct = (CurrentPage as RenriDex.Modules.ProductDetails.ProductDetailsViewModel)?.Product;
        ServerStatusText = "در حال تلاش دوباره";

        try
        {
            using var timeoutCts = new CancellationTokenSource(StartupOnlineTimeout);
            var bootstrap = await _authentication.GetBootstrapAsync(timeoutCts.Token);
            ApplyNetworkNotice(bootstrap);
            ApplyMaintenanceState(bootstrap);
            if (bootstrap.MaintenanceEnabled)
            {
                SetServerStatus(bootstrap.NetworkBlocked ? "شبکه غیرمجاز" : "تعمیرات", true);
                if (bootstrap.NetworkBlocked)
                {
                    LoginError = bootstrap.MaintenanceMessage ?? string.Empty;
                }
                return;
            }

            _launcherRelease = bootstrap;
            IsLauncherUpdateAvailable = bootstrap.UpdateAvailable;
            IsLauncherUpdateMandatory = bootstrap.ForceUpdate;
            IsLauncherUpdateDialogOpen = bootstrap.UpdateAvailable;
            OnPropertyChanged(nameof(LauncherUpdateTitle));
            OnPropertyChanged(nameof(LauncherUpdateNotes));
            InstallLauncherUpdateCommand.RaiseCanExecuteChanged();

            var result = await _authentication.RestoreSessionAsync(timeoutCts.Token);
            if (result.ErrorCode == "maintenance")
            {
                SetServerStatus("متصل", true);
                LoginError = string.Empty;
                return;
            }
            if (result.Succeeded && result.Session is not null && !result.Session.IsOffline)
            {
                ApplySession(result.Session);
                SetServerStatus("متصل", true);
                // previousSection was read before the network calls, because ApplySession and
                // navigation change state. The Product case reopens the saved product when one was
                // shown.
                switch (previousSection)
                {
                    case "Library":
                        ShowLibrary();
                        break;
                    case "Downloads":
                        ShowDownloads();
                        break;
                    case "Notifications":
                        ShowNotifications();
                        break;
                    case "Guides":
                        ShowGuides();
                        break;
                    case "Settings":
                        ShowSettings();
                        break;
                    case "Product" when selectedProduct is not null:
                        ShowProduct(selectedProduct);
                        break;
                    default:
                        ShowHome();
                        break;
                }
                await RefreshNotificationCountAsync();
                await ProcessPendingLauncherUriAsync();
            }
            else
            {
                // Reached when restore fails or returns only an offline session. The current page
                // and the session are left as they were.
                SetServerStatus("آفلاین", false);
            }
        }
        catch (Exception exception)
        {
            var result = await _authentication.SwitchToOfflineAsync();
            if (result.Succeeded && result.Session is not null)
            {
                ApplySession(result.Session);
                SetServerStatus("آفلاین", false);
            }
            else
            {
                SetServerStatus(GetStartupNetworkMessage(exception), false);
                LoginError = GetStartupNetworkMessage(exception) + "؛ حساب قابل استفاده‌ای یافت نشد.";
            }
        }
        finally
        {
            IsRefreshingConnection = false;
        }
    }

    /// <summary>
    /// Uses the first letters of the first and last name when both are present, separated by a
    /// space, so Alpha Beta gives A B. Otherwise it splits the display name on spaces: two or more
    /// words give the first and last initials, one word gives one letter, and none gives the same
    /// fixed fallback used when there is no user.
    /// </summary>
    private static string CreateInitials(LauncherUser? user)
    {
        if (user is null)
        {
            return "مد";
        }

        if (!string.IsNullOrWhiteSpace(user.FirstName) && !string.IsNullOrWhiteSpace(user.LastName))
        {
            return $"{user.FirstName.Trim()[0]} {user.LastName.Trim()[0]}";
        }

        var parts = user.DisplayName.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length >= 2
            ? $"{parts[0][0]} {parts[^1][0]}"
            : parts.Length == 1
                ? parts[0][0].ToString()
                : "مد";
    }

    /// <summary>
    /// Each Show method sets the section and then assigns a new page, so CurrentPage disposes the
    /// old one.
    /// </summary>
    public void ShowHome()
    {
        ActiveSection = "Home";
        CurrentPage = new Home.HomeViewModel(_catalog, _productOperations, ShowProduct);
    }

    public void ShowLibrary()
    {
        ActiveSection = "Library";
        CurrentPage = new Library.LibraryViewModel(_library, _productOperations, ShowProduct);
    }

    public void ShowDownloads()
    {
        ActiveSection = "Downloads";
        // The downloads page receives ShowProductByIdAsync so it can open a product by id.
        CurrentPage = new Downloads.DownloadsViewModel(_downloads, _productDialogs, ShowProductByIdAsync);
    }

    public void ShowNotifications()
    {
        ActiveSection = "Notifications";
        // The page reports its own unread count back through the callback, keeping the badge in
        // step.
        CurrentPage = new Notifications.NotificationsViewModel(
            _catalog,
            count => UnreadNotificationCount = count);
    }

    public void ShowGuides()
    {
        ActiveSection = "Guides";
        // User id 0 is passed when there is no session.
        CurrentPage = new Guides.GuidesViewModel(
            _catalog,
            _guideSeen,
            _session?.User.Id ?? 0,
            count => UnreadGuideCount = count);
    }

    /// <summary>
    /// Looks the id up in a fresh product list once, with no retry. An unknown id throws to the
    /// caller.
    /// </summary>
    private async Task ShowProductByIdAsync(long productId)
    {
        var products = await _catalog.GetLauncherProductsAsync();
        var product = products.FirstOrDefault(item => item.Id == productId)
            ?? throw new InvalidOperationException("این بازی در فهرست فعلی لانچر موجود نیست.");
        ShowProduct(product);
    }

    public void ShowSettings()
    {
        ActiveSection = "Settings";
        CurrentPage = new Settings.SettingsViewModel();
    }

    /// <summary>
    /// The product page receives callbacks to go home, to try a silent reconnect, and to read the
    /// current VIP page link.
    /// </summary>
    public void ShowProduct(ProductSummary product)
    {
        ActiveSection = "Product";
        CurrentPage = new ProductDetails.ProductDetailsViewModel(
            _catalog,
            _commerce,
            _productOperations,
            _productUpdates,
            _productDialogs,
            product,
            ShowHome,
            TryReconnectSilentlyAsync,
            () => _clubSummary?.VipPageUrl);
    }

    /// <summary>
    /// Used by product pages before online-only actions. It returns true at once for an online
    /// session. Otherwise it tries bootstrap plus restore within the 12-second limit and applies
    /// the session on success. Maintenance, failure or any error returns false.
    /// </summary>
    private async Task<bool> TryReconnectSilentlyAsync()
    {
        if (_session is { IsOffline: false })
        {
            return true;
        }

        try
        {
            using var timeoutCts = new CancellationTokenSource(StartupOnlineTimeout);
            var bootstrap = await _authentication.GetBootstrapAsync(timeoutCts.Token);
            if (bootstrap.MaintenanceEnabled)
            {
                return false;
            }

            var result = await _authentication.RestoreSessionAsync(timeoutCts.Token);
            if (result.Succeeded && result.Session is not null && !result.Session.IsOffline)
            {
                ApplySession(result.Session);
                SetServerStatus("متصل", true);
                return true;
            }
        }
        catch
        {
            /* Never surface a network exception from a local guard. */
        }

        return false;
    }

    /// <summary>
    /// Reloads ownership only when the shown page is a locked product; otherwise it completes at
    /// once.
    /// </summary>
    public Task RefreshLockedProductOnActivationAsync() =>
        CurrentPage is ProductDetails.ProductDetailsViewModel { IsProductLocked: true } product
            ? product.RefreshOwnershipAsync()
            : Task.CompletedTask;

    /// <summary>
    /// None lets the startup catch choose on its own; Retry and Offline come from the startup
    /// buttons.
    /// </summary>
    private enum StartupAction
    {
        None = 0,
        Retry = 1,
        Offline = 2
    }
}
