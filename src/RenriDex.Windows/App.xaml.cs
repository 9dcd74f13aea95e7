using System.IO;
using System.IO.Pipes;
using System.Windows;
using RenriDex.Infrastructure;
using RenriDex.Infrastructure.Api;
using RenriDex.Modules.Shell;

namespace RenriDex.Windows;

/// <summary>Starts the launcher: one instance, the real services, the shell and its window.</summary>
public partial class App : Application
{
    private const string InstanceName = "RenriDex.Launcher";
    private Mutex? _instance;
    private LauncherServices? _services;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Only a renridex: link is taken from the command line; --updated (after a self-update) and the rest are ignored.
        var link = e.Args.Select(arg => Uri.TryCreate(arg, UriKind.Absolute, out var uri) ? uri : null)
            .FirstOrDefault(uri => uri?.Scheme == "renridex");
        _instance = new Mutex(true, InstanceName, out var isFirst);
        if (!isFirst)
        {
            ForwardToRunningInstance(link);
            Shutdown();
            return;
        }

        _services = new LauncherServices(LauncherApiOptions.Production);
        var shell = new MainWindowViewModel(
            _services.Catalog,
            _services.Catalog,
            _services.Catalog,
            _services.ProductOperations,
            _services.Authentication,
            _services.ProductOperations,
            _services.ProductOperations,
            new ProductDialogService(),
            _services.LauncherUpdates,
            _services.AvatarPreferences,
            _services.GuideSeen);
        shell.LauncherUpdateInstallerStarted += Shutdown;
        MainWindow = new MainWindow { DataContext = shell };
        MainWindow.Show();
        _ = ListenForLinksAsync(shell);
        if (link is not null)
        {
            await shell.HandleLauncherUriAsync(link);
        }

        await shell.InitializeAsync();
    }

    /// <summary>Lets a new start of the program (the elevated relaunch) run as the one instance.</summary>
    public void LeaveSingleInstance() => _instance?.Dispose();

    /// <summary>Holds the one instance again when the elevated relaunch did not start.</summary>
    public void ReturnToSingleInstance() => _instance = new Mutex(true, InstanceName, out _);

    protected override void OnExit(ExitEventArgs e)
    {
        // The window warned of a running game (HasRunningGame): the games stop with the launcher.
        _services?.ProductOperations.StopAllLaunchSessionsAsync().GetAwaiter().GetResult();
        _services?.Dispose();
        _instance?.Dispose();
        base.OnExit(e);
    }

    /// <summary>A second start hands its link to the running launcher and exits.</summary>
    private static void ForwardToRunningInstance(Uri? link)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", InstanceName, PipeDirection.Out);
            pipe.Connect(3000);
            using var writer = new StreamWriter(pipe);
            writer.WriteLine(link?.AbsoluteUri ?? "");
        }
        catch (Exception exception) when (exception is IOException or TimeoutException)
        {
        }
    }

    /// <summary>Takes the links of later starts and brings the window forward; runs on the UI thread between reads.</summary>
    private async Task ListenForLinksAsync(MainWindowViewModel shell)
    {
        while (true)
        {
            using var pipe = new NamedPipeServerStream(InstanceName, PipeDirection.In, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            await pipe.WaitForConnectionAsync();
            var line = await new StreamReader(pipe).ReadLineAsync();
            MainWindow.WindowState = WindowState.Normal;
            MainWindow.Activate();
            if (Uri.TryCreate(line, UriKind.Absolute, out var uri))
            {
                await shell.HandleLauncherUriAsync(uri);
            }
        }
    }
}
