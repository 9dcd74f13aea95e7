/*
 * Stands in for the catalog, library, download and authentication services using fixed in-memory
 * data, so the launcher UI can run without a server. Catalog and library calls read one shared
 * static product list. Download calls return a fixed queue, and their commands do nothing. The
 * only changing state is CurrentSession: LoginAsync creates it, SwitchToOfflineAsync derives an
 * offline copy, and LogoutAsync clears it, raising SessionChanged after each change. Nothing is
 * persisted, so RestoreSessionAsync succeeds only after a login on the same instance.
 */
using RenriDex.Core.Contracts;
using RenriDex.Core.Models;

namespace RenriDex.Infrastructure.Mock;

public sealed class MockLauncherService : ICatalogService, ILibraryService, IDownloadService, IAuthenticationService
{
    /// <summary>
    /// Six products with ids 20 to 25, mixing access kinds and local states so that every list and
    /// badge state can be seen; the same array instance is returned to every caller.
    /// </summary>
    private readonly static IReadOnlyList<ProductSummary> Products = new[]
    {
        new ProductSummary(20, "Metin2 Official Experience", "Metin2 AppLauncher V2 ile resmi acilis, guclu kurulum ve log destegi.", "resmi-metin2", "", "", ProductAccessKind.Free, ProductLocalState.MockPlayable, true, "Grafik icin daha buyuk banner kullan.", null, false, false, false),
        new ProductSummary(21, "Black Desert", "Ikinci bir oyun karti ile listede kaydirma, ayirma ve flyout davranisini test et.", "aksiyon-rpg", "", "", ProductAccessKind.Free, ProductLocalState.ReadyToInstall, false, "Eksik dosyalari indir", null, false, false, false),
        new ProductSummary(22, "Walkyrie Saga", "Dunya Redaksiyonu", "mobile-rpg-arena", "", "", ProductAccessKind.PurchaseRequired, ProductLocalState.NotInstalled, false, "Ilerleme takibi verilerinin guncellenmesi bekleniyor.", null, false, false, false),
        new ProductSummary(23, "Phantom Blade Zero", "Einhander", "aksiyon-rpg", "", "", ProductAccessKind.Free, ProductLocalState.NotInstalled, true, "Yeni test ve fragman icin sonra hazir.", null, false, false, false),
        new ProductSummary(24, "Dc Universe", "Mocajik", "dark-fantasy", "", "", ProductAccessKind.Free, ProductLocalState.Preloading, false, "Ana ekranda rastgele indirme devam ediyor.", null, false, false, false),
        new ProductSummary(25, "Comedy Show", "Hız asamalarını düşürmek için (5.0X farklı asamalar icin)", "waifu-fighting", "", "", ProductAccessKind.PurchaseRequired, ProductLocalState.ReadyToInstall, false, "Dosya denetimi tamamlanamadi.", null, false, false, false)
    };

    public Task<IReadOnlyList<ProductSummary>> GetLauncherProductsAsync(CancellationToken cancellationToken = default)
    {
        return Task.FromResult(Products);
    }

    public Task<ProductDetails> GetProductAsync(long productId, CancellationToken cancellationToken = default)
    {
        // First throws InvalidOperationException for an id outside 20 to 25, rather than returning
        // a missing-product result.
        var product = Products.First(x => x.Id == productId);

        // Products whose ModManagerEnabled flag is off get an empty mod list; products that have
        // it on get the same four sample mods, with ids 501 to 504.
        IReadOnlyList<ModSummary> mods = product.ModManagerEnabled
            ? new ModSummary[]
            {
                new ModSummary(501, "Hawk Turbo Pack (5.0X)", "Azalma asama", "Hız asamalarını düşürmek için (5.0X farklı asamalar icin)", "7.0.23", "Ornek Yazar", "", "id: 11056", 10, true, "Etkinleştirilmiş olsa da sunuculara bağlı olduğu için detaylar gözükemeyecektir.", "Iptal edilebilen yalnızca silme için havan olarak askerik mod paketi bulunur. Dosya çakışmaları otomatik etsiz ölçümlendi.", Array.Empty<ProductPackageFile>(), true, true, null, false, "", null, null, null),
                new ModSummary(502, "Hawk Turbo Pack (6.0X)", "Azalma asama", "Hız asamalarını düşürmek için (6.0X farklı asamalar icin)", "7.0.23", "Ornek Yazar", "", "id: 11056", 10, true, "Etkinleştirilmiş olsa da sunuculara bağlı olduğu için detaylar gözükemeyecektir.", "Iptal edilebilen yalnızca silme için havan olarak askerik mod paketi bulunur. Dosya çakışmaları otomatik etsiz ölçümlendi.", Array.Empty<ProductPackageFile>(), true, false, null, false, "", null, null, null),
                new ModSummary(503, "Hawk Turbo Pack (7.0X)", "Kisa ekle cikart", "Hız asamalarını düşürmek için (7.0X farklı asamalar icin)", "7.0.49", "Holy", "", null, 20, true, "Bulunmadığı için sıra sıranızı yenileyebilirsiniz.", "Iptal edilebilen yalnızca silme için havan olarak askerik mod paketi bulunur. Dosya çakışmaları otomatik etsiz ölçümlendi.", Array.Empty<ProductPackageFile>(), false, false, null, false, "", null, null, null),
                new ModSummary(504, "1x Crystal Sıra (Eski ölçümlendi. Duyurular eklemerz)", "Kisa ekle cikart", "Hız asamalarını düşürmek için (5.0X farklı asamalar icin)", "7.0.19", "Holy", "", null, 30, true, "Bulunmadığı için sıra sıranızı yenileyebilirsiniz.", "Iptal edilebilen yalnızca silme için havan olarak askerik mod paketi bulunur. Dosya çakışmaları otomatik etsiz ölçümlendi.", Array.Empty<ProductPackageFile>(), false, false, null, false, "", null, null, null)
            }
            : Array.Empty<ModSummary>();

        // The title drops " Experience", so "Metin2 Official Experience" becomes "Metin2
        // Official". Only Preloading or MockPlayable products show real version values
        // (product.Version and "1.0.0"); every other state shows "Bilinmiyor" for both.
        return Task.FromResult(new ProductDetails(product, "Hızlı test", product.Title.Replace(" Experience", ""), product.State is ProductLocalState.Preloading or ProductLocalState.MockPlayable ? product.Version : "Bilinmiyor", product.State is ProductLocalState.Preloading or ProductLocalState.MockPlayable ? "1.0.0" : "Bilinmiyor", mods, null, null, null, null, null, null, null, null));
    }

    public Task<IReadOnlyList<ProductSummary>> GetOwnedProductsAsync(CancellationToken cancellationToken = default)
    {
        // Treats every state except NotInstalled as owned, so ids 22 and 23 are excluded and 20,
        // 21, 24 and 25 are returned.
        return Task.FromResult<IReadOnlyList<ProductSummary>>(
            Products.Where(x => x.State != ProductLocalState.NotInstalled).ToArray());
    }

    public Task<IReadOnlyList<DownloadItem>> GetQueueAsync(CancellationToken cancellationToken = default)
    {
        // A new two-item array on each call. Because the pause, resume, cancel and dismiss methods
        // below change nothing, the queue looks the same after any of them.
        return Task.FromResult<IReadOnlyList<DownloadItem>>(new[]
        {
            new DownloadItem(1, 2, "Black Desert", "Installing files", 62, "Metin2OfficialExperience", "2 dk", false, true, false),
            new DownloadItem(2, 4, "Comedy Show", "Queued (c#)", 0, "Bilinmiyor", "Sırada", false, false, false)
        });
    }

    public Task PauseAsync(long queueId) => Task.CompletedTask;

    public Task ResumeAsync(long queueId) => Task.CompletedTask;

    public Task CancelAsync(long queueId) => Task.CompletedTask;

    public Task DismissAsync(long queueId) => Task.CompletedTask;

    /// <summary>
    /// Set only by login, offline switch and logout; the private setter keeps callers from changing
    /// it directly.
    /// </summary>
    public AuthSession? CurrentSession { get; private set; }

    public event Action<AuthSession?>? SessionChanged;

    public Task<LauncherBootstrap> GetBootstrapAsync(CancellationToken cancellationToken = default)
    {
        // Every field is empty, false, null or zero except the 8, so screens that depend on
        // bootstrap data stay in their default state.
        return Task.FromResult(new LauncherBootstrap(
            string.Empty,
            string.Empty,
            false,
            false,
            null,
            false,
            null,
            null,
            0,
            null,
            null,
            null,
            null,
            null,
            null,
            8,
            null,
            false));
    }

    public Task<IReadOnlyList<LauncherSlide>> GetLauncherSlidesAsync(CancellationToken cancellationToken = default)
        => Task.FromResult<IReadOnlyList<LauncherSlide>>(Array.Empty<LauncherSlide>());

    public Task<IReadOnlyList<LauncherNotification>> GetLauncherNotificationsAsync(CancellationToken cancellationToken = default)
        => Task.FromResult<IReadOnlyList<LauncherNotification>>(Array.Empty<LauncherNotification>());

    public Task MarkLauncherNotificationsReadAsync(IReadOnlyList<long> notificationIds, CancellationToken cancellationToken = default)
        => Task.CompletedTask;

    public Task<IReadOnlyList<LauncherGuide>> GetLauncherGuidesAsync(CancellationToken cancellationToken = default)
        => Task.FromResult<IReadOnlyList<LauncherGuide>>(Array.Empty<LauncherGuide>());

    public Task<LauncherClubSummary?> GetClubSummaryAsync(CancellationToken cancellationToken = default)
        => Task.FromResult<LauncherClubSummary?>(null);

    public Task<AuthenticationResult> LoginAsync(string login, string password, string? deviceTransferCode = null, CancellationToken cancellationToken = default)
    {
        // Whitespace-only input counts as blank, so "  " fails the same way as an empty string.
        if (string.IsNullOrWhiteSpace(login) || string.IsNullOrWhiteSpace(password))
        {
            return Task.FromResult(AuthenticationResult.Failure("mock-empty-credentials", "Kullanıcı adı ve şifre gerekiyor."));
        }

        // Any non-blank pair is accepted. The session expires 30 days from now, and the device id
        // is a new GUID in "N" format (32 hex digits, no hyphens), so each login reports a
        // different device. The raw login text is passed as the last user argument.
        CurrentSession = new AuthSession(
            "mock-access-token",
            DateTimeOffset.UtcNow.AddDays(30),
            new LauncherUser(1, "mock-user", "Mock User", "mock-user@mail.example", null, login),
            new LauncherDevice(Guid.NewGuid().ToString("N"), "MOCK-PC", DateTimeOffset.UtcNow),
            IsOffline: false,
            OfflineExpiresAt: null,
            OfflineProductIds: null,
            null,
            null);

        // Raised before the task is returned, so subscribers see the new session before the
        // caller's await continues; the null-conditional call means having no subscribers is fine.
        SessionChanged?.Invoke(CurrentSession);
        return Task.FromResult(AuthenticationResult.Success(CurrentSession));
    }

    public Task<AuthenticationResult> RestoreSessionAsync(CancellationToken cancellationToken = default)
    {
        return Task.FromResult(CurrentSession is null
            ? AuthenticationResult.Failure("mock-no-session", "Kayıtlı oturum bulunamadı.")
            : AuthenticationResult.Success(CurrentSession));
    }

    public Task<OtpRequestResult> RequestLoginOtpAsync(string mobile, CancellationToken cancellationToken = default)
    {
        return Task.FromResult(OtpRequestResult.Success(false, 60, 300,
            "Bu ortamda gerçek SMS gönderimi yok (mock). 123456 ile devam edebilirsiniz."));
    }

    /// <summary>
    /// The OTP code is never read, and mobile becomes the login, so a blank mobile still fails
    /// through LoginAsync's credential check.
    /// </summary>
    public Task<AuthenticationResult> LoginWithOtpAsync(string mobile, string otpCode, CancellationToken cancellationToken = default)
    {
        // Mock: any code maps into the existing test-credentials flow.
        return LoginAsync(mobile, "mock-otp-password", deviceTransferCode: null, cancellationToken: cancellationToken);
    }

    public Task<AuthenticationResult> SwitchToOfflineAsync(CancellationToken cancellationToken = default)
    {
        // Offline mode needs a prior login; without one the same failure as RestoreSessionAsync is
        // returned.
        if (CurrentSession is null)
        {
            return Task.FromResult(AuthenticationResult.Failure("mock-no-session", "Kayıtlı oturum bulunamadı."));
        }

        // The with expression builds a new session, keeping token, user and device. It allows
        // offline use for 7 days and grants all six product ids, including those not owned.
        CurrentSession = CurrentSession with
        {
            IsOffline = true,
            OfflineExpiresAt = DateTimeOffset.UtcNow.AddDays(7),
            OfflineProductIds = Products.Select(product => product.Id).ToArray()
        };

        SessionChanged?.Invoke(CurrentSession);
        return Task.FromResult(AuthenticationResult.Success(CurrentSession));
    }

    /// <summary>
    /// Always null, matching TryRefreshOfflineLicenseAsync, which always reports success.
    /// </summary>
    public string? LastOfflineLicenseError => null;

    public Task<bool> TryRefreshOfflineLicenseAsync(CancellationToken cancellationToken = default)
        => Task.FromResult(true);

    public Task DeactivateInstallationAsync(string slug, CancellationToken cancellationToken = default)
        => Task.CompletedTask;

    public Task LogoutAsync(CancellationToken cancellationToken = default)
    {
        // Clearing before raising the event means handlers that read CurrentSession see null as
        // well.
        CurrentSession = null;
        SessionChanged?.Invoke(null);
        return Task.CompletedTask;
    }
}
