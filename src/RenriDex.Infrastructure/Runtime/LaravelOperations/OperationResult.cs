namespace RenriDex.Infrastructure.Runtime.LaravelOperations;

/// <summary>Where an update's install stands: its status, speed and time left as shown, and what its extracted files ask of the folders they go to.</summary>
internal sealed record OperationResult(string Status, string BytesPerSecond, string EstimatedSeconds, IReadOnlyList<ExtractedDestination> Destinations);

/// <summary>A folder, relative to the install folder, that extracted files go to, and how much it grows with them.</summary>
internal sealed record ExtractedDestination(string RelativePath, long RequiredIncreaseBytes);
