// Stand-in for the product's API server: what a launch needs from it. A game is a Windows program that cannot be had
// here, so each product's game package carries the stand-in game (stubs/RenriDex.GameStandIn, built beside the
// server) under the names its manifest and its catalog item give the game's executable and its settings program.
namespace RenriDex.ApiStandIn;

public sealed partial class StandInServer
{
    private const string GameStandIn = "RenriDex.GameStandIn";

    /// <summary>The content folders the packages are built from: content/ beside the data file, with the stand-in game in each product's game.</summary>
    public string ContentFolder { get; private set; } = "";

    /// <summary>Copies the content folders beside the package folder and puts the stand-in game into each product's game; answers the copy.</summary>
    private string StageContent(string contentRoot)
    {
        var staged = Path.Combine(Path.GetDirectoryName(PackageFolder)!, "content");
        foreach (var file in Directory.GetFiles(contentRoot, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(staged, Path.GetRelativePath(contentRoot, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }

        foreach (var product in Data.Products)
        {
            var game = (string?)product.Manifest["download"]?["files"]?[0]?["content"];
            string?[] executables = [(string?)product.Manifest["launch"]?["main_executable_path"], (string?)product.Item["game_settings"]?["command"]];
            foreach (var executable in executables.OfType<string>().Where(_ => game is not null))
            {
                PlaceGame(Path.Combine(staged, game!, executable));
            }
        }

        return ContentFolder = staged;
    }

    private static void PlaceGame(string executable)
    {
        var folder = Path.GetDirectoryName(executable)!;
        var standIn = Path.Combine(AppContext.BaseDirectory, GameStandIn);
        Directory.CreateDirectory(folder);
        File.Copy(standIn + (OperatingSystem.IsWindows() ? ".exe" : ""), executable, overwrite: true);
        foreach (var part in new[] { ".dll", ".runtimeconfig.json" })
        {
            File.Copy(standIn + part, Path.Combine(folder, GameStandIn + part), overwrite: true);
        }
    }
}
