// Stands in for the RenriDex launcher (a Windows WPF program): the updater reads its version from
// RenriDex.dll and relaunches it. It notes each start (version and arguments) in launched.txt beside
// itself and stays alive a few seconds, as a started launcher does.
var version = typeof(Program).Assembly.GetName().Version;
File.AppendAllText(Path.Combine(AppContext.BaseDirectory, "launched.txt"), $"{version} {string.Join(' ', args)}{Environment.NewLine}");
Thread.Sleep(5000);
