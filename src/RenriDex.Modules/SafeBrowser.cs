using System.Diagnostics;

namespace RenriDex.Modules;

public static class SafeBrowser
{
    /// <summary>Opens an absolute https link in the user's browser; false for an empty, unsafe or failed link.</summary>
    public static bool TryOpen(string? url)
    {
        // Only absolute https links reach the shell. Relative, null, http and other schemes return
        // false.
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) || uri.Scheme != Uri.UriSchemeHttps)
        {
            return false;
        }

        try
        {
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
            return true;
        }
        catch
        {
            return false;
        }
    }
}
