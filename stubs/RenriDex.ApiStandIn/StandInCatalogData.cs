// Stand-in for the product's API server: the store's data (products with their manifests, updates and mods,
// who owns what, slides, notifications, guides and club summaries), read from standin-data.json, and the
// package files the manifests name, built at start as 7-Zip archives of the folders under content/.
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace RenriDex.ApiStandIn;

public sealed partial class StandInData
{
    public List<ProductData> Products { get; set; } = [];

    /// <summary>Who owns which sale item, under which access id; a "vip" access holds while the user's VIP is active.</summary>
    public List<AccessData> Accesses { get; set; } = [];

    /// <summary>Locked mods a user has bought or been granted.</summary>
    public List<ModGrantData> ModGrants { get; set; } = [];

    public List<JsonObject> Slides { get; set; } = [];

    /// <summary>Notifications as the API answers them, less is_read; read_by lists the users who have read each.</summary>
    public List<JsonObject> Notifications { get; set; } = [];

    public List<JsonObject> Guides { get; set; } = [];

    /// <summary>Each user's club summary as the API answers it, with the user's id in user_id.</summary>
    public List<JsonObject> Clubs { get; set; } = [];

    /// <summary>
    /// Builds each package file a manifest, update or mod names (its "content" folder under contentRoot) into
    /// packageRoot/file_name and puts the file's size and SHA-256 in its place, and each package's total size.
    /// </summary>
    internal void BuildPackages(string contentRoot, string packageRoot)
    {
        Directory.CreateDirectory(packageRoot);
        foreach (var package in Packages())
        {
            BuildFiles(package, contentRoot, packageRoot);
        }

        CountPackageSizes();
    }

    /// <summary>The packages of every product: its manifest's download, its updates' and its mods'.</summary>
    internal IEnumerable<JsonNode> Packages() => Products.SelectMany(product =>
        product.Updates.Select(update => update["package"]!).Append(product.Manifest["download"]!).Concat(product.Mods.Select(mod => mod["package"]!)));

    /// <summary>Puts each package's total size (a mod's size) in its place, from the sizes of its files.</summary>
    internal void CountPackageSizes()
    {
        static long Total(JsonNode package) => package["files"]!.AsArray().Sum(file => (long)file!["size_bytes"]!);
        foreach (var product in Products)
        {
            product.Manifest["download"]!["total_size_bytes"] = Total(product.Manifest["download"]!);
            foreach (var update in product.Updates)
            {
                update["package"]!["total_size_bytes"] = Total(update["package"]!);
            }

            foreach (var mod in product.Mods)
            {
                mod["size_bytes"] = Total(mod["package"]!);
            }
        }
    }

    // Files that name the same content folder are the volumes of one package: it is split over them in the order of their part numbers.
    private static void BuildFiles(JsonNode package, string contentRoot, string packageRoot)
    {
        foreach (var volumes in package["files"]!.AsArray().Select(node => node!.AsObject()).GroupBy(file => (string)file["content"]!))
        {
            var whole = BuildPackage(Path.Combine(contentRoot, volumes.Key), (string?)package["archive_password"]);
            var parts = volumes.OrderBy(file => (int?)file["part_number"] ?? 1).ToArray();
            var partSize = (whole.Length + parts.Length - 1) / parts.Length;
            for (var index = 0; index < parts.Length; index++)
            {
                var bytes = whole.Skip(index * partSize).Take(partSize).ToArray();
                File.WriteAllBytes(Path.Combine(packageRoot, (string)parts[index]["file_name"]!), bytes);
                parts[index].Remove("content");
                parts[index]["size_bytes"] = bytes.LongLength;
                parts[index]["sha256"] = Convert.ToHexStringLower(SHA256.HashData(bytes));
            }
        }
    }

    // A package is a 7-Zip archive of its folder, encrypted with the package's archive password when it names one,
    // built with 7-Zip's command line (Debian's 7zz; 7z on Windows); its volumes are the archive split in bytes, as 7-Zip splits.
    private static byte[] BuildPackage(string folder, string? password)
    {
        var archive = Path.Combine(Path.GetTempPath(), "renridex-standin-" + Guid.NewGuid().ToString("N") + ".7z");
        string[] arguments = ["a", "-bd", .. password is null ? Array.Empty<string>() : ["-p" + password], "--", archive, "."];
        using var sevenZip = Process.Start(new ProcessStartInfo(OperatingSystem.IsWindows() ? "7z" : "7zz", arguments)
        {
            WorkingDirectory = folder,
            RedirectStandardOutput = true,
        })!;
        var output = sevenZip.StandardOutput.ReadToEnd();
        sevenZip.WaitForExit();
        try
        {
            return sevenZip.ExitCode == 0 ? File.ReadAllBytes(archive) : throw new InvalidOperationException($"7-Zip could not pack {folder}: {output}");
        }
        finally
        {
            File.Delete(archive);
        }
    }
}

public sealed class ProductData
{
    /// <summary>The catalog item as the API answers it, less what depends on the user: ownership, actions, VIP unlock.</summary>
    public JsonObject Item { get; set; } = [];

    public string Slug { get; set; } = "";

    public string Sku { get; set; } = "";

    public JsonObject Manifest { get; set; } = [];

    public List<JsonObject> Updates { get; set; } = [];

    /// <summary>Mods as the API answers them; access.type is "free", "purchase" (paid checkout) or "granted" (given on request).</summary>
    public List<JsonObject> Mods { get; set; } = [];

    public long Id => (long)Item["id"]!;

    public bool IsFree => (bool?)Item["is_free"] == true;

    public bool VipEnabled => (bool?)Item["vip_access"]?["enabled"] == true;
}

public sealed class AccessData
{
    public long UserId { get; set; }
    public long SaleItemId { get; set; }
    public long AccessId { get; set; }

    /// <summary>"purchase", "claim" or "vip".</summary>
    public string Source { get; set; } = "purchase";
}

public sealed class ModGrantData
{
    public long UserId { get; set; }
    public long ModId { get; set; }
    public string Source { get; set; } = "purchase";
}
