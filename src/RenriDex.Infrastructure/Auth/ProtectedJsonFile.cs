/*
 * Stores one JSON-serialized value per file under the launcher's local data folder, encrypted with
 * Windows DPAPI for the current user together with an entropy string. Reading needs the same user
 * and the same entropy as writing; otherwise Unprotect throws CryptographicException.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RenriDex.Infrastructure.Auth;

/// <summary>A JSON value kept in the launcher's folder, encrypted for the current user (DPAPI).</summary>
internal sealed class ProtectedJsonFile<T>(string fileName, string entropy) where T : class
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly string _path = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppIdentity.Manufacturer, fileName);
    private readonly byte[] _entropy = Encoding.UTF8.GetBytes(entropy);

    public async Task<T?> ReadAsync(CancellationToken cancellationToken)
    {
        // A missing file reads as null, and so does a file whose JSON is the literal null.
        if (!File.Exists(_path))
        {
            return null;
        }

        var protectedBytes = await File.ReadAllBytesAsync(_path, cancellationToken);
        return JsonSerializer.Deserialize<T>(ProtectedData.Unprotect(protectedBytes, _entropy, DataProtectionScope.CurrentUser), JsonOptions);
    }

    public async Task WriteAsync(T value, CancellationToken cancellationToken)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(value, JsonOptions);
        // The launcher's folder is created first, because it may not exist yet on a fresh install.
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        await File.WriteAllBytesAsync(_path, ProtectedData.Protect(json, _entropy, DataProtectionScope.CurrentUser), cancellationToken);
    }

    public void Delete()
    {
        try
        {
            // File.Delete does not throw for a missing file, so clearing twice does not fail.
            File.Delete(_path);
        }
        catch (IOException)
        {
            // A file left behind is overwritten by the next save.
        }
    }
}
