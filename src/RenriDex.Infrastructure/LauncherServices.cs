using RenriDex.Infrastructure.Api;
using RenriDex.Infrastructure.Auth;
using RenriDex.Infrastructure.Runtime;

namespace RenriDex.Infrastructure;

/// <summary>Creates the launcher's real services from the API options, in one place for the app and the tests.</summary>
public sealed class LauncherServices : IDisposable
{
    /// <param name="launcherUpdates">The launcher's self-update; by default for the running program.</param>
    public LauncherServices(LauncherApiOptions options, LauncherUpdateService? launcherUpdates = null)
    {
        // Authentication must exist before Catalog, and Catalog before ProductOperations, because
        // each takes the previous ones in its constructor.
        Options = options;
        LauncherUpdates = launcherUpdates ?? new LauncherUpdateService();
        // The device identity, token store and offline license store are created here and
        // reachable only through Authentication.
        Authentication = new LaravelAuthenticationService(
            options,
            new DeviceIdentityService(options.AppVersion),
            new SecureTokenStore(),
            new OfflineLicenseStore());
        Catalog = new LaravelCatalogLibraryService(options, Authentication);
        ProductOperations = new LaravelProductOperationService(options, Authentication, Catalog);
    }

    public LauncherApiOptions Options { get; }

    public LaravelAuthenticationService Authentication { get; }

    /// <summary>The store, the library and checkout: one service for ICatalogService, ILibraryService and ILauncherCommerceService.</summary>
    public LaravelCatalogLibraryService Catalog { get; }

    /// <summary>Download, install, launch, updates and mods: one service for IProductOperationService, IProductUpdateService and IDownloadService.</summary>
    public LaravelProductOperationService ProductOperations { get; }

    /// <summary>Downloads a launcher release and starts the updater beside the launcher.</summary>
    public LauncherUpdateService LauncherUpdates { get; }

    public AvatarPreferenceStore AvatarPreferences { get; } = new();

    public GuideSeenStore GuideSeen { get; } = new();

    /// <summary>
    /// Disposes in the reverse order of construction, so dependants go before the services they
    /// were given. LauncherUpdates and the two preference stores are not disposed here.
    /// </summary>
    public void Dispose()
    {
        ProductOperations.Dispose();
        Catalog.Dispose();
        Authentication.Dispose();
    }
}
