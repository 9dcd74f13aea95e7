// Stand-in for the product's API server: the data it serves, read from standin-data.json.
// Areas add their own sections as further parts of StandInData.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RenriDex.ApiStandIn;

public sealed partial class StandInData
{
    /// <summary>The launcher release the bootstrap offers, in the API's own field names.</summary>
    public JsonObject Release { get; set; } = [];

    public MaintenanceData Maintenance { get; set; } = new();

    public NetworkData Network { get; set; } = new();

    public List<UserData> Users { get; set; } = [];

    public static StandInData Load(string path) =>
        JsonSerializer.Deserialize<StandInData>(File.ReadAllText(path), StandInServer.JsonOptions) ?? new();
}

public sealed class MaintenanceData
{
    public bool Enabled { get; set; }
    public string? Message { get; set; }
}

public sealed class NetworkData
{
    public bool OutsideIran { get; set; }
    public bool Blocked { get; set; }
    public string? Warning { get; set; }
}

public sealed class UserData
{
    public long Id { get; set; }
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string FirstName { get; set; } = "";
    public string LastName { get; set; } = "";
    public string Email { get; set; } = "";
    public string Mobile { get; set; } = "";
    public int DeviceLimit { get; set; } = 1;
    public string? DeviceTransferCode { get; set; }

    /// <summary>Ids of the devices signed in to the account, oldest first.</summary>
    public List<string> Devices { get; set; } = [];
}
