/*
 * Reads the download queue and acts on single entries by queue id; these per-entry actions take no
 * cancellation token.
 */
using RenriDex.Core.Models;

namespace RenriDex.Core.Contracts;

public interface IDownloadService
{
    Task<IReadOnlyList<DownloadItem>> GetQueueAsync(CancellationToken cancellationToken = default);
    Task PauseAsync(long queueId);
    Task ResumeAsync(long queueId);
    Task CancelAsync(long queueId);
    Task DismissAsync(long queueId);
}
