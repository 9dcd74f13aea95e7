namespace RenriDex.Infrastructure.Auth;

/// <summary>The launcher's name on disk: its folder under the user's local application data.</summary>
public static class AppIdentity
{
    /// <summary>
    /// Renaming this changes the folder, so stored device ids, device keys and seen guides would no
    /// longer be found.
    /// </summary>
    public const string Manufacturer = "RenriDex";
}

public static class LocalizedStrings
{
    public const string Unknown = "unknown";
    public const string None = "none";
}

public static class LocalFileNames
{
    public const string GuideSeenFileName = "guides_seen.json";
}
