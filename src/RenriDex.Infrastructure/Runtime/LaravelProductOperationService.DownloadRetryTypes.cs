/*
 * Private records and exceptions for the service's download work: a tally of file validation
 * states, a progress snapshot that also carries retry details, and two IOException types that
 * separate a retryable failure from retries being used up.
 */
using System.IO;
using RenriDex.Core.Contracts;

namespace RenriDex.Infrastructure.Runtime;

public sealed partial class LaravelProductOperationService : IProductOperationService, IProductUpdateService, IDownloadService, IDisposable
{
    private sealed record DownloadValidationSummary(
        int Total,
        int Verified,
        int NeedsHash,
        int Partial,
        int Missing,
        long ReadyBytes);

    private sealed record ResilientDownloadProgress(
        long FileBytes,
        double BytesPerSecond,
        int RetryAttempt,
        TimeSpan RetryDelay,
        string? RetryReason = null,
        long? FileBytesOnDisk = null)
    {
        /// <summary>
        /// Prefers the on-disk size when one is given. For example, with FileBytes 500 and
        /// FileBytesOnDisk 2000, CompletedBytes is 2000 while ReceivedBytes stays 500.
        /// </summary>
        public long DisplayFileBytes => FileBytesOnDisk ?? FileBytes;

        public long CompletedBytes => DisplayFileBytes;

        public long ReceivedBytes => FileBytes;

        public string? Message => RetryReason;

        public string? ProviderName => null;

        public string? CurrentFile => null;
    }

    /// <summary>
    /// Because it derives from IOException, any handler that catches IOException also catches this.
    /// RetryAfter is null when no delay is passed in.
    /// </summary>
    private sealed class RetryableDownloadException : IOException
    {
        public RetryableDownloadException(string message, TimeSpan? retryAfter = null, Exception? cause = null)
            : base(message, cause)
        {
            RetryAfter = retryAfter;
        }

        public TimeSpan? RetryAfter { get; }
    }

    private sealed class DownloadRetryExhaustedException : IOException
    {
        public DownloadRetryExhaustedException(string message)
            : base(message)
        {
        }
    }
}
