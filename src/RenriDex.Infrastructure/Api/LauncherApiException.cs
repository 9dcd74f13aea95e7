using System.Net;

namespace RenriDex.Infrastructure.Api;

/// <summary>An error answer from the launcher's API: the server's code, a message for the user and the HTTP status.</summary>
public sealed class LauncherApiException(string? code, string message, HttpStatusCode? statusCode = null) : Exception(message)
{
    /// <summary>
    /// This is null when the failure carried no code.
    /// </summary>
    public string? Code { get; } = code;

    /// <summary>
    /// This is null when no HTTP response came back, as with transport failures and timeouts.
    /// </summary>
    public HttpStatusCode? StatusCode { get; } = statusCode;
}
