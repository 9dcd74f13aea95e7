namespace RenriDex.Infrastructure.Runtime;

public sealed partial class LaravelProductOperationService
{
    /// <summary>Parallel connections per download; the start-up bootstrap sets it from the server (1-8).</summary>
    public static int DownloadMaxConnections { get; set; } = 8;
}
