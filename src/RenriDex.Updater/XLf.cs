namespace RenriDex.Updater;

// The updater's string table: XLf.t(key) gives the text of a key and gives back any other text as it is,
// so the constant holders below carry their text directly.
internal static class XLf
{
    /// <summary>
    /// Keys compare ordinally, so "dae" and "Dae" are different entries.
    /// </summary>
    private static readonly Dictionary<string, string> Texts = new(StringComparer.Ordinal)
    {
        ["HA"] = @"^[0-9]{1,9}\.[0-9]{1,9}\.[0-9]{1,9}(?:[-+][0-9A-Za-z][0-9A-Za-z.\-]{0,63})?$",
        ["KB"] = "--",
        ["XF"] = "package",
        ["bKJ"] = "install",
        // Also used for a bad base64 signature; the argument name wins.
        ["aA"] = "executable",
        ["YB"] = "version",
        ["Rpa"] = "sha256",
        ["WKd"] = "pid",
        ["aPw"] = "status",
        ["Uz"] = "signature",
        ["LM"] = "signature-key-id",
        ["eM"] = "public-key",
        ["UxwzZBC"] = "Invalid target version.",
        ["Vt"] = ".dll",
        ["Sb"] = "Launcher assembly not found.",
        ["jE"] = "Target version is not numeric.",
        ["ku"] = "Launcher assembly has no version.",
        ["bk"] = "Launcher version mismatch: found ",
        ["kd"] = ".",
        ["ck"] = ", expected ",
        ["HC"] = ".",
        ["NSM"] = "Refusing to install ",
        ["LQS"] = " over installed ",
        ["xU"] = ". ",
        ["JHCYOE"] = "Downgrades are not allowed.",
        ["aC"] = "Update package SHA-256 mismatch.",
        ["CPV"] = "Update package signature is required.",
        ["Djl"] = "Signature key id does not match the public key.",
        ["jk"] = "Update package signature is invalid.",
        ["dae"] = "Update package has too many files (",
        ["VO"] = ").",
        ["rLW"] = "Update entry is too large: ",
        ["QiY"] = ".",
        ["EC"] = "Update package is too large when extracted.",
        ["Wgc"] = "Update package contains an unsafe path.",
        ["Dae"] = "Update extraction exceeded the size limit.",
        ["GK"] = "Update entry size mismatch: ",
        ["tek"] = ".",
        ["SJy"] = "Cannot determine the drive of the update folder.",
        ["cdE"] = "Not enough free disk space for the update: ",
        ["lfc"] = " bytes required.",
        ["UTu"] = "Path escapes the target folder.",
        ["klX"] = "Rollback failed: ",
        ["Rdz"] = "Starting launcher, attempt ",
        ["GP"] = ": ",
        ["PGS"] = "--updated",
        ["NYl"] = "Launcher process could not be started.",
        ["Gyu"] = "Launcher started.",
        ["wvi"] = "Launcher handed off to a running instance.",
        ["ZBN"] = "Launcher exited early with code ",
        ["DlD"] = ".",
        ["Pm"] = "Launcher start attempt failed: ",
        ["mSz"] = "Launcher could not be started after the update.",
        ["LA"] = "Missing argument --",
        ["qAy"] = ".",
        ["bhN"] = "بروزرسانی لانچر انجام نشد:\n",
        ["Iy"] = "\n\nفایل گزارش: ",
        ["OGD"] = "RenriDex",
        ["snN"] = "backup-*",
    };

    /// <summary>
    /// An unknown key comes back unchanged, so a missing entry shows its key as the text.
    /// </summary>
    public static string t(string key) => Texts.TryGetValue(key, out var text) ? text : key;
}

internal static class XwC
{
    /// <summary>
    /// This is the folder name under LocalApplicationData, shared by the log, staging and backup
    /// paths.
    /// </summary>
    public const string s = "RenriDex";
}

internal static class TWg
{
    public const string XTY = "Updates";
    public const string dQT = "Updater started: pid=";
    public const string VAw = ", args=";
    public const string cvs = ", ";
    public const string mcI = "path=";
    public const string RGb = "";
    /// <summary>
    /// Must match the "backup-*" pattern in snN, or old backups are never removed.
    /// </summary>
    public const string gkd = "backup-";
    public const string pez = "Update package does not contain ";
    public const string Acn = ".";
    /// <summary>
    /// Matches every file name, including files without an extension.
    /// </summary>
    public const string spd = "*";
    public const string JUM = " installed.";
    public const string UmW = "); retrying.";
}

internal static class KFM
{
    public const string NGn = "updater.log";
    public const string Oas = "Fatal updater error: ";
    public const string ZIe = "staging-";
    /// <summary>
    /// This Guid format gives 32 hex digits with no hyphens.
    /// </summary>
    public const string pgD = "N";
    public const string TqR = "Applying launcher update ";
    /// <summary>
    /// Round-trip date format with the offset included.
    /// </summary>
    public const string fTT = "O";
    public const string idF = "Launcher update ";
    public const string Cgg = "Launcher update failed: ";
    public const string BJU = "File is locked: ";
    public const string wfi = " (";
    public const string ciM = "Replaced locked file by renaming it aside: ";
    /// <summary>
    /// Must match RenamedAsideMarker in Program.
    /// </summary>
    public const string ldH = "*.mwold-*";
}
