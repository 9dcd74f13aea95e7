namespace RenriDex.Core.Models;

/// <summary>
/// The text-and-bytes constructor gives a percentage of 0 unless both counts are known and the
/// total is positive; 250 of 1000 bytes gives 25. The other constructor uses currentFile, then
/// message, then providerName, then an empty text.
/// </summary>
public sealed record ProductOperationProgress(
    ProductOperationStage Stage,
    double Percentage,
    long ProcessedBytes,
    long TotalBytes,
    double BytesPerSecond,
    string CurrentFile)
{
    /// <summary>A progress report that names only what it knows; a message stands for the current file.</summary>
    public ProductOperationProgress(
        ProductOperationStage stage,
        double percentage,
        long processedBytes = 0,
        long totalBytes = 0,
        double bytesPerSecond = 0,
        string? providerName = null,
        string? currentFile = null,
        string? message = null)
        : this(stage, percentage, processedBytes, totalBytes, bytesPerSecond, currentFile ?? message ?? providerName ?? "")
    {
    }

    /// <summary>A download report by text and byte counts, either of which may be unknown.</summary>
    public ProductOperationProgress(string currentFile, long? processedBytes, long? totalBytes, double bytesPerSecond = 0, double estimatedSeconds = 0)
        : this(
            ProductOperationStage.Downloading,
            processedBytes is { } processed && totalBytes is > 0 ? processed * 100d / totalBytes.Value : 0,
            processedBytes ?? 0,
            totalBytes ?? 0,
            bytesPerSecond,
            currentFile)
    {
    }
}
