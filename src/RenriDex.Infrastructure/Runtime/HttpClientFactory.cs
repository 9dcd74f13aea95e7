namespace RenriDex.Infrastructure.Runtime;

/// <summary>One shared HttpClient for the runtime's plain file downloads.</summary>
internal static class HttpClientFactory
{
    /// <summary>
    /// One instance shared by all callers, so its settings apply to every download. No Timeout is
    /// set, so the HttpClient default of 100 seconds applies to each request.
    /// </summary>
    public static HttpClient Default { get; } = new();
}
