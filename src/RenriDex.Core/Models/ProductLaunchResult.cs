/*
 * Pairs a launch status with a message; IsStarted is true only for Started.
 */
namespace RenriDex.Core.Models;

public sealed record ProductLaunchResult(ProductLaunchStatus Status, string Message)
{
    public bool IsStarted => Status == ProductLaunchStatus.Started;
}
