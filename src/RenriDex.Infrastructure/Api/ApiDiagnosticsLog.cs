using RenriDex.Infrastructure.Auth;

namespace RenriDex.Infrastructure.Api;

/// <summary>A best-effort log of the API clients' failures, in the launcher's folder under the user's local data.</summary>
public static class ApiDiagnosticsLog
{
    private static readonly object Gate = new();

    public static void Write(string message)
    {
        try
        {
            // Each line holds the time in universal sortable form, a tab, then the message.
            var path = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppIdentity.Manufacturer, "logs", "api-diagnostics.log");
            // Keeps lines from threads of this process whole. Other processes writing the file are
            // not covered.
            lock (Gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.AppendAllText(path, $"{DateTimeOffset.Now:u}\t{message}{Environment.NewLine}");
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Diagnostics never break a call.
        }
    }
}
