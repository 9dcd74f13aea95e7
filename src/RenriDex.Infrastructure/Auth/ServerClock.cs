namespace RenriDex.Infrastructure.Auth;

/// <summary>The server's time, from the Date header of its last answer.</summary>
public static class ServerClock
{
    /// <summary>
    /// Ticks of (server time - local time), read and written only through Interlocked so the 64-bit
    /// value is never seen half-written. Zero until the first answer with a Date header arrives.
    /// </summary>
    private static long _offsetTicks;

    public static bool IsSynchronized { get; private set; }

    /// <summary>
    /// Positive when the server is ahead. Example: server says 12:00:05 while the local clock reads
    /// 12:00:00, so the offset is +5 s.
    /// </summary>
    public static TimeSpan Offset => TimeSpan.FromTicks(Interlocked.Read(ref _offsetTicks));

    /// <summary>
    /// Equals the local UTC clock until Synchronize has run, since the offset starts at zero.
    /// </summary>
    public static DateTimeOffset UtcNow => DateTimeOffset.UtcNow + Offset;

    internal static void Synchronize(DateTimeOffset serverTime)
    {
        // The Date header has whole-second resolution and arrives after network latency, so the
        // offset is only accurate to about a second.
        Interlocked.Exchange(ref _offsetTicks, (serverTime - DateTimeOffset.UtcNow).Ticks);
        IsSynchronized = true;
    }
}

/// <summary>Sets <see cref="ServerClock"/> from every answer that carries a Date header.</summary>
public sealed class ServerClockHandler(HttpMessageHandler innerHandler) : DelegatingHandler(innerHandler)
{
    /// <summary>
    /// Every answer that carries a Date header resets the clock, error statuses included. Whichever
    /// answer is handled last wins.
    /// </summary>
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var response = await base.SendAsync(request, cancellationToken);
        if (response.Headers.Date is { } serverTime)
        {
            ServerClock.Synchronize(serverTime);
        }

        return response;
    }
}
