namespace RenriDex.Core.Models;

public sealed record ProductOperationProgress(
    ProductOperationStage Stage,
    double Percentage,
    long ProcessedBytes,
    long TotalBytes,
    double BytesPerSecond,
    string CurrentFile);
