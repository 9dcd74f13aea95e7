using System.Text.Json;
using System.Text.Json.Serialization;
using RenriDex.Core.Models;

namespace RenriDex.Infrastructure.Runtime;

// The records and small types the parts of the class use.
public sealed partial class LaravelProductOperationService
{
    private sealed record ApiEnvelope<T>(T Data);

    /// <summary>The server's answer to a prepare-download request: a signed URL for one package file.</summary>
    private sealed record PreparedDownloadDto(Uri? Url, string FileName, long SizeBytes, string Sha256, DateTimeOffset? ExpiresAt = null);

    private sealed record ApiErrorDetails(string? Code, string? Message, object? Details);

    /// <summary>Written as <see cref="InstallMarkerFileName"/> into an install folder once its payload is in place.</summary>
    private sealed record InstallMarker(string ManifestId, string Source, DateTimeOffset InstalledAt);

    /// <summary>One installed update, kept in the install folder's ".renridex-updates.json".</summary>
    private sealed record InstalledUpdateMarker(long Id, string Version, string Sha256, DateTimeOffset InstalledAt);

    private sealed record QueuedSecurityEvent(string Type, string? Subject, string? Sha256, int Count);

    private sealed record BackupEntry(string Target, string Backup);

    /// <summary>What a copy over an installed tree changed: rolling back restores the backups and removes the new files.</summary>
    private sealed class UpdateTransaction
    {
        public List<BackupEntry> Backups { get; } = [];

        public List<string> CreatedFiles { get; } = [];

        public void Rollback()
        {
            // Created files go first, newest first, then backups are copied back. A path in both
            // lists ends up with its backup. Reversing the backups makes the earliest backup of a
            // repeated target the one left in place.
            foreach (var created in Enumerable.Reverse(CreatedFiles).Where(File.Exists))
            {
                File.Delete(created);
            }

            foreach (var entry in Enumerable.Reverse(Backups).Where(entry => File.Exists(entry.Backup)))
            {
                // The target's folder may have been removed since the backup was taken.
                Directory.CreateDirectory(Path.GetDirectoryName(entry.Target)!);
                File.Copy(entry.Backup, entry.Target, overwrite: true);
            }
        }
    }

    /// <summary>The entry being read from a 7-Zip listing and the smallest one seen so far.</summary>
    private struct SevenZipListingScan
    {
        public string? path;
        public bool isDirectory;
        public long size;
        public long bestSize;
        public string? bestPath;
    }

    /// <summary>An error body of the API, as <c>{"code","message"}</c> or wrapped in <c>{"error":{...}}</c>.</summary>
    private static class ContractEnvelope
    {
        public static T Unwrap<T>(JsonElement element)
        {
            // The "error" member is used only when it is a JSON object. Otherwise the element
            // itself is read as the error.
            var body = element.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.Object ? error : element;
            try
            {
                // A JSON null body and malformed JSON both surface as ConsumerContractException
                // with a null Code.
                return body.Deserialize<T>(ErrorJson) ?? throw new ConsumerContractException(null, "پاسخ خطای سرور خالی بود.");
            }
            catch (JsonException exception)
            {
                throw new ConsumerContractException(null, exception.Message);
            }
        }

        /// <summary>
        /// AllowReadingFromString accepts numbers sent as strings, e.g. "42".
        /// </summary>
        private static readonly JsonSerializerOptions ErrorJson = new(JsonSerializerDefaults.Web)
        {
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
            NumberHandling = JsonNumberHandling.AllowReadingFromString,
        };
    }

    private sealed class ConsumerContractException(string? code, string message) : Exception(message)
    {
        public string? Code { get; } = code;
    }

    /// <summary>The server's manifest no longer matches the installed one: the product must be updated first.</summary>
    private sealed class ProductUpdateRequiredException()
        : InvalidOperationException("نسخهٔ تازه‌ای از این محصول منتشر شده است؛ ابتدا آن را به‌روزرسانی کنید.");

    private sealed class InvalidLicenseException(string message) : Exception(message);
}
