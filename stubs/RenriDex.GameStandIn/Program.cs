// Stands in for a game's executable (a Windows program) so a launch runs here. Started under any name (the game's
// or its settings program's), it notes in <name>.run.txt beside itself its arguments, its working folder, the
// processors it may run on and its process id, again while it runs (the launcher sets the processors after the
// start), and runs until <name>.exit appears beside it (or two minutes pass), then exits with the code written there.
using System.Diagnostics;

var self = Environment.ProcessPath!;
var record = self + ".run.txt";
var exit = self + ".exit";
var process = Process.GetCurrentProcess();
for (var waited = 0; waited < 120_000 && !File.Exists(exit); waited += 100)
{
    process.Refresh();
    var cores = Enumerable.Range(0, 64).Where(core => (process.ProcessorAffinity & (1L << core)) != 0);
    File.WriteAllLines(record + ".tmp", [string.Join(' ', args), Environment.CurrentDirectory, string.Join(',', cores), Environment.ProcessId.ToString()]);
    File.Move(record + ".tmp", record, overwrite: true);
    Thread.Sleep(100);
}

return File.Exists(exit) && int.TryParse(File.ReadAllText(exit).Trim(), out var code) ? code : 0;
