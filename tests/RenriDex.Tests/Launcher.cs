using System.Reflection;
using System.Runtime.CompilerServices;
using RenriDex.ApiStandIn;
using RenriDex.Infrastructure;
using RenriDex.Infrastructure.Api;
using RenriDex.Infrastructure.Runtime;
using RenriDex.Modules.Home;
using RenriDex.Modules.Shell;

// The services share the user's data folder and static state, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RenriDex.Tests;

/// <summary>
/// One test's world: the stand-in server on a free loopback port, the launcher's services pointed at it as
/// the program creates them, and an empty user-data folder.
/// </summary>
public sealed class Launcher : IAsyncDisposable
{
    /// <summary>
    /// The process id keeps test runs that overlap from sharing, or deleting, each other's data.
    /// </summary>
    private static readonly string UserDataRoot = Path.Combine(Path.GetTempPath(), "renridex-tests-" + Environment.ProcessId);
    private readonly List<LauncherServices> _started = [];

    private Launcher(StandInServer server) => Server = server;

    public StandInServer Server { get; }

    // The tests never touch the real user's profile: user data and the DPAPI stand-in's key go to a temp folder.
    [ModuleInitializer]
    internal static void RedirectUserData()
    {
        // On Unix, .NET resolves the user profile and the config and data folders from these
        // variables. The module initializer sets them before any test code asks.
        Environment.SetEnvironmentVariable("HOME", Path.Combine(UserDataRoot, "home"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(UserDataRoot, "data"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(UserDataRoot, "config"));
        Directory.CreateDirectory(Path.Combine(UserDataRoot, "home", "Documents")); // the user's documents, where option folders go
        Directory.CreateDirectory(Path.Combine(UserDataRoot, "data"));
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            // Something may still hold files as the process exits; the folder is then left behind.
            try { Directory.Delete(UserDataRoot, recursive: true); } catch (IOException) { }
        };
    }

    public static async Task<Launcher> StartAsync()
    {
        var userData = Path.Combine(UserDataRoot, "data");
        // Each test starts from an empty data folder. Deleting is retried every 100 ms; the 50th
        // failure propagates, after about 5 s.
        for (var attempt = 1; Directory.Exists(userData); attempt++)
        {
            try
            {
                Directory.Delete(userData, recursive: true);
            }
            catch (IOException) when (attempt < 50)
            {
                await Task.Delay(100); // the last test's background work (its log, its image cache) may still be writing here
            }
        }

        // GetFolderPath answers "" for a folder that does not exist.
        Directory.CreateDirectory(userData);

        return new Launcher(await StandInServer.StartAsync());
    }

    /// <summary>A start of the program: its services, for a launcher of the given version (installed where the self-update is told).</summary>
    public LauncherServices Start(string appVersion = "1.1.0", LauncherUpdateService? launcherUpdates = null)
    {
        var services = new LauncherServices(new LauncherApiOptions(Server.BaseAddress, appVersion), launcherUpdates);
        // Every start is kept so that DisposeAsync disposes its services.
        _started.Add(services);
        return services;
    }

    /// <summary>The shell as the app builds it, with a cautious user at its dialogs unless the test gives its own.</summary>
    internal static MainWindowViewModel Shell(LauncherServices services, ProductOperationsTests.Dialogs? dialogs = null) => new(
        services.Catalog,
        services.Catalog,
        services.Catalog,
        services.ProductOperations,
        services.Authentication,
        services.ProductOperations,
        services.ProductOperations,
        dialogs ?? new(),
        services.LauncherUpdates,
        services.AvatarPreferences,
        services.GuideSeen);

    /// <summary>The shell of a new start of the program, signed in as the stand-in's player.</summary>
    internal static async Task<MainWindowViewModel> SignInAsync(LauncherServices services, ProductOperationsTests.Dialogs? dialogs = null)
    {
        var shell = Shell(services, dialogs);
        await shell.InitializeAsync();
        shell.Login = "player";
        shell.Password = "renri-pass-1";
        // Being authenticated is not enough; the shell must also no longer be busy before the test
        // goes on.
        await RunAsync(shell.LoginCommand, () => shell.IsAuthenticated && !shell.IsBusy);
        return shell;
    }

    /// <summary>A new start of the program signed in, with its store page loaded.</summary>
    public async Task<(MainWindowViewModel Shell, HomeViewModel Home)> OpenStoreAsync()
    {
        var shell = await SignInAsync(Start());
        var home = Assert.IsType<HomeViewModel>(shell.CurrentPage);
        await UntilAsync(() => !home.IsLoading);
        return (shell, home);
    }

    /// <summary>Runs an (async void) command and waits until the view model says it is done.</summary>
    public static async Task RunAsync(System.Windows.Input.ICommand command, Func<bool> done, object? parameter = null)
    {
        // A disabled command fails at once here instead of after the full wait.
        Assert.True(command.CanExecute(parameter));
        command.Execute(parameter);
        await UntilAsync(done);
    }

    /// <summary>Waits until the view model (which loads in the background) says it is done.</summary>
    public static async Task UntilAsync(Func<bool> done, int milliseconds = 15_000)
    {
        // This polls every 20 ms, so the default 15 000 ms is up to 750 checks. done() is checked
        // once more after the loop, so a state reached at the last moment still passes.
        for (var waited = 0; !done() && waited < milliseconds; waited += 20)
        {
            await Task.Delay(20);
        }

        Assert.True(done(), "the view model did not get there in time");
    }

    public async ValueTask DisposeAsync()
    {
        _started.ForEach(services => services.Dispose());
        await Server.DisposeAsync();
    }
}

/// <summary>
/// A UI thread for a test: the body runs on one thread with a message loop, as the app's view models do, so
/// what they post back from background work never runs beside the test's own reads.
/// </summary>
public sealed class UiThread : SynchronizationContext
{
    private readonly System.Collections.Concurrent.BlockingCollection<(SendOrPostCallback Callback, object? State)> _queue = [];

    public override void Post(SendOrPostCallback d, object? state)
    {
        // The check avoids most late posts, but one can still slip in between the check and Add,
        // hence the catch.
        if (!_queue.IsAddingCompleted)
        {
            try { _queue.Add((d, state)); }
            catch (InvalidOperationException) { } // the test is over: what the view model posts late is dropped
        }
    }

    public static Task RunAsync(Func<Task> body)
    {
        var done = new TaskCompletionSource();
        var thread = new Thread(() =>
        {
            var context = new UiThread();
            SetSynchronizationContext(context);
            // The body's await continuations come back through Post and run in the loop below, on
            // this thread.
            var task = body();
            // This runs on the default scheduler, not through this context. Otherwise completing
            // the queue would itself wait in the queue it ends.
            task.ContinueWith(_ => context._queue.CompleteAdding(), TaskScheduler.Default);
            foreach (var (callback, state) in context._queue.GetConsumingEnumerable())
            {
                callback(state);
            }

            if (task.Exception is { } failure)
            {
                // The inner exceptions are passed on, so a failed assertion surfaces as itself.
                done.SetException(failure.InnerExceptions);
            }
            else
            {
                done.SetResult();
            }
        });
        thread.Start();
        return done.Task;
    }
}

/// <summary>
/// The program the launcher opens a folder or a link with (explorer.exe; xdg-open, which .NET starts for a link on
/// Linux), standing in first on the PATH: it notes each folder or link it is given.
/// </summary>
public sealed class Opener : IDisposable
{
    private readonly ProductOperationsTests.TempFolder _folder = new();
    private readonly string? _path = Environment.GetEnvironmentVariable("PATH");

    public Opener(string program)
    {
        var file = Path.Combine(_folder.Path, program);
        // The script appends its first argument, the folder or link, to the log.
        File.WriteAllText(file, $"#!/bin/sh\necho \"$1\" >> '{Log}'\n");
        File.SetUnixFileMode(file, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        Environment.SetEnvironmentVariable("PATH", _folder.Path + Path.PathSeparator + _path);
    }

    private string Log => Path.Combine(_folder.Path, "opened.txt");

    /// <summary>Waits until the program has been given this many folders or links, and answers them.</summary>
    public async Task<string[]> OpenedAsync(int count = 1)
    {
        // The wait is for the exact count, so an extra open fails the test.
        await Launcher.UntilAsync(() => File.Exists(Log) && File.ReadAllLines(Log).Length == count);
        return File.ReadAllLines(Log);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("PATH", _path);
        _folder.Dispose();
    }
}

/// <summary>
/// A test's scratch folder to install the stand-in launcher in (never the test's own folder), and the test's own
/// key that signs the releases it installs, with its public half as the pinned key.
/// </summary>
public abstract class ScratchInstall : IDisposable
{
    /// <summary>
    /// Each test gets its own scratch folder and key, so releases signed in one test never verify
    /// against another test's key.
    /// </summary>
    protected readonly string _root = Directory.CreateTempSubdirectory("renridex-install-").FullName;
    protected readonly System.Security.Cryptography.RSA _key = System.Security.Cryptography.RSA.Create(2048);

    protected string Install => Path.Combine(_root, "install");

    protected static string Executable => OperatingSystem.IsWindows() ? "RenriDex.exe" : "RenriDex";

    /// <summary>The stand-in launcher built at this version by the test project.</summary>
    protected static string StandIn(string version) => Path.Combine(AppContext.BaseDirectory, "launcher", version);

    /// <summary>Installs the stand-in launcher of this version, and the given files beside it.</summary>
    protected void InstallLauncher(string version, params string[] besides)
    {
        Directory.CreateDirectory(Install);
        foreach (var file in Directory.GetFiles(StandIn(version)).Concat(besides))
            File.Copy(file, Path.Combine(Install, Path.GetFileName(file)));
    }

    protected Version? InstalledVersion() => AssemblyName.GetAssemblyName(Path.Combine(Install, "RenriDex.dll")).Version;

    /// <summary>Writes the key's public half as a PEM file and answers its path.</summary>
    protected string PublicKey()
    {
        var path = Path.Combine(_root, "launcher_public_key.pem");
        File.WriteAllText(path, _key.ExportSubjectPublicKeyInfoPem());
        return path;
    }

    public void Dispose()
    {
        _key.Dispose();
        Directory.Delete(_root, true);
    }
}
