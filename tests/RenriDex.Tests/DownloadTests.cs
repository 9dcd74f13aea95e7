using RenriDex.ApiStandIn;
using RenriDex.Core.Models;
using RenriDex.Modules.Downloads;
using RenriDex.Modules.ProductDetails;
using static RenriDex.Tests.ProductOperationsTests;

namespace RenriDex.Tests;

/// <summary>
/// Downloading a product through its page and the downloads page: the champions edition (two volumes, owned by
/// VIP) and football 2021 (one file, bought), neither installed.
/// </summary>
public class DownloadTests
{
    private const long Champions = 104;
    private const long Football = 102;
    private const string FootballFile = "football-2021.7z";
    /// <summary>
    /// The two volumes of the champions edition's split archive, in order.
    /// </summary>
    private static readonly string[] Volumes = ["champions-edition.7z.001", "champions-edition.7z.002"];

    [Fact]
    public Task AnOwnedProductOfTwoFilesDownloadsIntoTheChosenFolderShowingItsProgress() => UiThread.RunAsync(async () =>
    {
        await using var launcher = await Launcher.StartAsync();
        using var drive = new TempFolder();
        var folder = Path.Combine(drive.Path, "downloads");
        var services = launcher.Start();
        await Launcher.SignInAsync(services);
        // The install location names an explicit download folder, so the package lands there and
        // not under the default _internal folder.
        var page = await OpenAsync(services, Champions, new Dialogs { InstallLocation = new InstallLocationChoice(drive.Path, folder) });
        var shown = new List<(double Progress, string Text)>();
        // Each progress step is recorded as it changes, because the final values alone would not
        // show the verification step in between.
        page.PropertyChanged += (_, change) =>
        {
            if (change.PropertyName == nameof(page.ProgressText))
            {
                shown.Add((page.Progress, page.ProgressText));
            }
        };

        await Launcher.RunAsync(page.SmartActionCommand, () => page.SmartActionLabel == "نصب بازی");

        // At least one step strictly between 0 and 100 must show the check of the first volume.
        Assert.Contains(shown, step => step is { Progress: > 0 and < 100, Text: "بررسی بسته: champions-edition.7z.001" });
        Assert.Equal((100d, "دانلود کامل شد"), (page.Progress, page.RuntimeReadinessLabel));
        Assert.All(Volumes, volume => Assert.Equal(Package(launcher, volume), File.ReadAllBytes(Path.Combine(folder, volume))));
    });

    [Fact]
    public Task APausedDownloadContinuesWhereItStoppedAfterANewStartOnANewDownloadSession() => UiThread.RunAsync(async () =>
    {
        await using var launcher = await Launcher.StartAsync();
        using var drive = new TempFolder();
        // With null! as the download folder the launcher uses its default, which DownloadFolder
        // later rebuilds as RenriDex/<install folder>/_internal.
        var dialogs = new Dialogs { InstallLocation = new InstallLocationChoice(drive.Path, null!) };
        var services = launcher.Start();
        await Launcher.SignInAsync(services);
        var page = await OpenAsync(services, Champions, dialogs);
        await DownloadUntilHeldAsync(launcher.Server, page, bytes: 40);
        Assert.Equal("در حال دانلود", page.SmartActionLabel);

        // While downloading, the smart action pauses the download, and the label turns to the
        // resume label.
        await Launcher.RunAsync(page.SmartActionCommand, () => page.SmartActionLabel == "ادامهٔ دانلود");
        Assert.Equal("دانلود متوقف شد", page.ProgressText);
        // Held transfers are released and sessions expired, so the next start has to open a new
        // download session instead of reusing the old one.
        launcher.Server.ReleaseDownloads();
        launcher.Server.ExpireDownloadSessions();
        // Disposing the page and the services ends this start, so the next Start has to find the
        // paused download from saved state.
        page.Dispose();
        services.Dispose();

        // The new start lists the paused download, and the downloads page continues it.
        var next = launcher.Start();
        await Launcher.SignInAsync(next);
        var resumed = await OpenAsync(next, Champions, dialogs);
        Assert.Equal("ادامهٔ دانلود", resumed.SmartActionLabel);
        using var queue = new DownloadsViewModel(next.ProductOperations, dialogs, _ => Task.CompletedTask);
        await Launcher.UntilAsync(() => queue.Items.Count == 1);
        Assert.True(queue.Items[0].IsPaused);
        await Launcher.RunAsync(queue.ResumeCommand, () => resumed.SmartActionLabel == "نصب بازی", queue.Items[0]);
        // The resumed request for the first volume asks from byte 40, where the held transfer
        // stopped, not from 0.
        Assert.Equal("bytes=40-", launcher.Server.DownloadRequests.Last(request => request.FileName == Volumes[0]).Range);
        // The expired session shows in the server's log as a preparation of the first volume with
        // status 410.
        Assert.Contains(new DownloadPreparation(Volumes[0], 410), launcher.Server.Preparations);
        Assert.Equal(Package(launcher, Volumes[0]), File.ReadAllBytes(Path.Combine(DownloadFolder(drive, "Champions Edition"), Volumes[0])));
    });

    [Fact]
    public Task TheDownloadsPageListsTheQueueToPauseResumeDismissOpenAndCancelAfterConfirmation() => UiThread.RunAsync(async () =>
    {
        await using var launcher = await Launcher.StartAsync();
        using var drive = new TempFolder();
        var server = launcher.Server;
        var dialogs = new Dialogs { InstallLocation = new InstallLocationChoice(drive.Path, null!) };
        var services = launcher.Start();
        await Launcher.SignInAsync(services);
        var champions = await OpenAsync(services, Champions, dialogs);
        await DownloadUntilHeldAsync(server, champions, bytes: 40);
        var opened = new List<long>();
        using var queue = new DownloadsViewModel(services.ProductOperations, dialogs, id => { opened.Add(id); return Task.CompletedTask; });
        await Launcher.UntilAsync(() => queue.Items.Count == 1);
        var row = queue.Items[0];
        // The row's fields in order: server id 5004, product, title, downloading status, not
        // paused, manageable, and not yet openable.
        Assert.Equal((5004L, Champions, "نسخهٔ قهرمانان", "در حال دانلود", false, true, false), (row.Id, row.ProductId, row.Title, row.Status, row.IsPaused, row.CanManage, row.CanOpen));

        // Queue commands take the row as their parameter.
        await Launcher.RunAsync(queue.PauseCommand, () => queue.Items[0] is { IsPaused: true, Status: "متوقف شده" }, row);
        // The pause must reach the product page too, and the server must have no held transfer
        // left before the holds are released.
        await Launcher.UntilAsync(() => champions.SmartActionLabel == "ادامهٔ دانلود" && server.HeldDownloads == 0);
        server.ReleaseDownloads();
        // Resuming finishes the download: the row becomes openable, and the page offers the
        // install.
        await Launcher.RunAsync(queue.ResumeCommand, () => queue.Items[0] is { CanOpen: true, Status: "تکمیل شده" } && champions.SmartActionLabel == "نصب بازی", queue.Items[0]);
        await Launcher.RunAsync(queue.DismissCommand, () => queue.Items.Count == 0, queue.Items[0]);
        // Dismissing a finished row removes it from the stored queue, not only from the page's
        // list.
        Assert.Empty(await services.ProductOperations.GetQueueAsync());

        var football = await OpenAsync(services, Football, dialogs);
        await DownloadUntilHeldAsync(server, football, bytes: 40);
        await Launcher.UntilAsync(() => queue.Items.Count == 1);
        await Launcher.RunAsync(queue.OpenProductCommand, () => opened.Count == 1, queue.Items[0]);
        Assert.Equal([Football], opened);
        // Dialogs.CancelDownload is still false, so the cancel is not confirmed and the row keeps
        // downloading.
        queue.CancelCommand.Execute(queue.Items[0]);
        Assert.Equal("در حال دانلود", Assert.Single(queue.Items).Status);
        dialogs.CancelDownload = true;
        await Launcher.RunAsync(queue.CancelCommand, () => queue.Items.Count == 0 && football.SmartActionLabel == "شروع دانلود", queue.Items[0]);
        // A confirmed cancel removes the partial files from the download folder.
        Assert.Empty(Directory.GetFiles(DownloadFolder(drive, "Football 2021")));
    });

    [Fact]
    public Task ACorruptFileIsFetchedAgainAndASecondCorruptCopyStopsTheDownload() => UiThread.RunAsync(async () =>
    {
        await using var launcher = await Launcher.StartAsync();
        using var drive = new TempFolder();
        var dialogs = new Dialogs { InstallLocation = new InstallLocationChoice(drive.Path, null!) };
        var services = launcher.Start();
        await Launcher.SignInAsync(services);
        // The next download of the football file is served corrupt once, so the client fetches it
        // a second time and that copy matches.
        launcher.Server.CorruptNextDownloads(FootballFile);
        var football = await OpenAsync(services, Football, dialogs);

        await Launcher.RunAsync(football.SmartActionCommand, () => football.SmartActionLabel == "نصب بازی");
        Assert.Equal(2, launcher.Server.DownloadRequests.Count(request => request.FileName == FootballFile));
        Assert.Equal(Package(launcher, FootballFile), File.ReadAllBytes(Path.Combine(DownloadFolder(drive, "Football 2021"), FootballFile)));

        // With two corrupt copies of the second volume, one retry is not enough: the download
        // stops with an error, and the page offers to resume.
        launcher.Server.CorruptNextDownloads(Volumes[1], copies: 2);
        var champions = await OpenAsync(services, Champions, dialogs);
        await Launcher.RunAsync(champions.SmartActionCommand, () => champions.OperationError != "");
        Assert.Equal($"فایل {Volumes[1]} پس از یک بار دانلود دوباره هم با SHA-256 آن نمی‌خواند؛ دانلود متوقف شد.", champions.OperationError);
        Assert.Equal("ادامهٔ دانلود", champions.SmartActionLabel);
    });

    [Fact]
    public Task AFileChangedOnTheServerDuringItsDownloadIsFetchedAgainFromItsFirstByte() => UiThread.RunAsync(async () =>
    {
        await using var launcher = await Launcher.StartAsync();
        using var drive = new TempFolder();
        var services = launcher.Start();
        await Launcher.SignInAsync(services);
        var football = await OpenAsync(services, Football, new Dialogs { InstallLocation = new InstallLocationChoice(drive.Path, null!) });
        await DownloadUntilHeldAsync(launcher.Server, football, bytes: 40);

        // New content for the file while its transfer is held after 40 bytes.
        var changed = "--- readme.txt ---\nنسخهٔ تازهٔ بستهٔ فوتبال ۲۰۲۱\n"u8.ToArray();
        launcher.Server.ChangePackageFile(FootballFile, changed);
        launcher.Server.ReleaseDownloads();
        await Launcher.UntilAsync(() => football.SmartActionLabel == "نصب بازی");
        Assert.Equal(changed, File.ReadAllBytes(Path.Combine(DownloadFolder(drive, "Football 2021"), FootballFile)));
        // The resume got 409 from preparation, and the last request carried no Range, so the file
        // was fetched again from byte 0.
        Assert.Contains(new DownloadPreparation(FootballFile, 409), launcher.Server.Preparations);
        Assert.Null(launcher.Server.DownloadRequests[^1].Range);
    });

    [Fact]
    public Task AnExpiredPreparedLinkIsPreparedAgain() => UiThread.RunAsync(async () =>
    {
        await using var launcher = await Launcher.StartAsync();
        using var drive = new TempFolder();
        var services = launcher.Start();
        await Launcher.SignInAsync(services);
        launcher.Server.ExpirePreparedLinks();
        var champions = await OpenAsync(services, Champions, new Dialogs { InstallLocation = new InstallLocationChoice(drive.Path, null!) });

        await Launcher.RunAsync(champions.SmartActionCommand, () => champions.SmartActionLabel == "نصب بازی");
        // The first request for the first volume is refused and the retry is accepted, each one
        // after its own successful preparation.
        Assert.Equal([true, false], launcher.Server.DownloadRequests.Where(request => request.FileName == Volumes[0]).Select(request => request.Refused));
        Assert.Equal([200, 200], launcher.Server.Preparations.Where(preparation => preparation.FileName == Volumes[0]).Select(preparation => preparation.Status));
    });

    [Fact]
    public Task ALargeFileIsFetchedOverSeveralConnectionsWhoseChunksContinueAfterANewStart() => UiThread.RunAsync(async () =>
    {
        await using var launcher = await Launcher.StartAsync();
        using var drive = new TempFolder();
        var server = launcher.Server;
        // 128 MiB of seeded random bytes: large enough for the client to split across connections,
        // and the same on every run.
        var large = new byte[128 << 20];
        new Random(2021).NextBytes(large);
        server.ChangePackageFile(FootballFile, large);
        var dialogs = new Dialogs { InstallLocation = new InstallLocationChoice(drive.Path, null!) };
        var services = launcher.Start();
        await Launcher.SignInAsync(services);
        var page = await OpenAsync(services, Football, dialogs);

        // The bootstrap allows 4 connections: 4 chunks of 32 MiB, each held after its first 40 bytes, then paused.
        await DownloadUntilHeldAsync(server, page, bytes: 40, transfers: 4);
        await Launcher.RunAsync(page.SmartActionCommand, () => page.SmartActionLabel == "ادامهٔ دانلود");
        server.ReleaseDownloads();
        page.Dispose();
        services.Dispose();
        // Inclusive byte ranges of four 32 MiB chunks; for example, chunk 1 runs from 33554432 to
        // 67108863.
        var chunks = Enumerable.Range(0, 4).Select(chunk => (Start: chunk * (32L << 20), End: (chunk + 1) * (32L << 20) - 1)).ToArray();
        // Besides the four chunk requests there is one single-byte request. The order is ignored
        // because the connections run side by side.
        Assert.Equal(chunks.Select(chunk => $"bytes={chunk.Start}-{chunk.End}").Prepend("bytes=0-0").Order(), server.DownloadRequests.Select(request => request.Range).Order());

        var next = launcher.Start();
        await Launcher.SignInAsync(next);
        var resumed = await OpenAsync(next, Football, dialogs);
        resumed.SmartActionCommand.Execute(null);
        // A longer wait, since 128 MiB has to be written.
        await Launcher.UntilAsync(() => resumed.SmartActionLabel == "نصب بازی", milliseconds: 60_000);
        // Skip(5) drops the five requests of the first start. Each new chunk request starts 40
        // bytes into its chunk, for example bytes=33554472-67108863.
        Assert.Equal(chunks.Select(chunk => $"bytes={chunk.Start + 40}-{chunk.End}").Order(), server.DownloadRequests.Skip(5).Select(request => request.Range).Order());
        Assert.Equal(large.LongLength, new FileInfo(Path.Combine(DownloadFolder(drive, "Football 2021"), FootballFile)).Length);
    });

    [Fact]
    public Task TheDownloadsPageKeepsShowingWhyARowsProductDidNotOpen() => UiThread.RunAsync(async () =>
    {
        await using var launcher = await Launcher.StartAsync();
        using var drive = new TempFolder();
        var dialogs = new Dialogs { InstallLocation = new InstallLocationChoice(drive.Path, null!) };
        var services = launcher.Start();
        var shell = await Launcher.SignInAsync(services, dialogs);
        await DownloadUntilHeldAsync(launcher.Server, await OpenAsync(services, Football, dialogs), bytes: 40);
        // The product is removed from the server's data, so opening the row's product fails.
        launcher.Server.Data.Products.RemoveAll(product => product.Id == Football);
        shell.ShowDownloads();
        using var queue = Assert.IsType<DownloadsViewModel>(shell.CurrentPage);
        await Launcher.UntilAsync(() => queue.Items.Count == 1);

        await Launcher.RunAsync(queue.OpenProductCommand, () => queue.HasError, queue.Items[0]);
        // Each refresh of the queue, the periodic one too, ends by telling whether the page is empty.
        var refreshes = 0;
        queue.PropertyChanged += (_, change) => refreshes += change.PropertyName == nameof(queue.IsEmpty) ? 1 : 0;
        // Once at least one refresh has run, the error message must still be there and not cleared
        // by the refresh.
        await Launcher.UntilAsync(() => refreshes > 0);
        Assert.Equal("این بازی در فهرست فعلی لانچر موجود نیست.", queue.ErrorMessage);
        // Releases the held transfer so the test ends with nothing held on the server.
        launcher.Server.ReleaseDownloads();
    });

    /// <summary>Starts the page's download with the server holding each transfer after the given bytes, and waits until the page shows the client has them.</summary>
    private static async Task DownloadUntilHeldAsync(StandInServer server, ProductDetailsViewModel page, long bytes, int transfers = 1)
    {
        server.HoldDownloadsAfter = bytes;
        page.SmartActionCommand.Execute(null);
        // ProgressText starts with the bytes held across all transfers, for example 160 for four
        // transfers held at 40.
        await Launcher.UntilAsync(() => server.HeldDownloads == transfers && page.ProgressText.StartsWith($"{bytes * transfers} بایت از"));
    }

    private static byte[] Package(Launcher launcher, string fileName) => File.ReadAllBytes(Path.Combine(launcher.Server.PackageFolder, fileName));

    /// <summary>
    /// The default download folder under the chosen drive.
    /// </summary>
    private static string DownloadFolder(TempFolder drive, string installFolder) => Path.Combine(drive.Path, "RenriDex", installFolder, "_internal");
}
