/*
 * Builds a device identity record made of a persisted random device ID, hashed machine and
 * hardware fingerprints, and a proof signed by a persisted per-user ECDSA key. GetAsync drives
 * everything: it loads or creates the ID file and the key file in one folder under local
 * application data, hashes machine facts, then signs a newline-joined payload that binds the ID,
 * fingerprint, public key hash, timestamp and a fresh nonce. The hardware fingerprint comes from
 * parsing the raw SMBIOS firmware table and is computed once per process and cached. An unreadable
 * ID or key file is replaced with a new random value instead of failing the call.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace RenriDex.Infrastructure.Auth;

public sealed class DeviceIdentityService
{
    /// <summary>
    /// Extra entropy for DPAPI protection of the key file; unprotecting needs the same bytes, so
    /// changing them makes existing key files unreadable and forces a new key to be generated.
    /// </summary>
    private static readonly byte[] KeyEntropy = Encoding.UTF8.GetBytes(PrivateCryptoStrings.DeviceKeyEntropy);
    private readonly string _storagePath;
    private readonly string _keyStoragePath;
    private readonly string _appVersion;

    public static string FingerprintVersion => PrivateCryptoStrings.DeviceFingerprintVersion;

    /// <summary>
    /// Both files share one folder, so the directory creation in either loader serves the other.
    /// </summary>
    public DeviceIdentityService(string appVersion)
    {
        _appVersion = appVersion;
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppIdentity.Manufacturer);
        _storagePath = Path.Combine(root, PrivateCryptoStrings.DeviceIdFileName);
        _keyStoragePath = Path.Combine(root, PrivateCryptoStrings.DeviceKeyFileName);
    }

    public async Task<DeviceIdentity> GetAsync(CancellationToken cancellationToken = default)
    {
        // The ID is resolved before the key; each loader creates its own file independently if
        // missing.
        var deviceId = await LoadOrCreateDeviceIdAsync(cancellationToken);
        var fingerprint = CreateFingerprintHash();
        // The key is disposed when the method returns; only its exported public part and signature
        // leave this method.
        using var key = await LoadOrCreateDeviceKeyAsync(cancellationToken);
        var publicKeySpki = key.ExportSubjectPublicKeyInfo();
        var publicKey = Convert.ToBase64String(publicKeySpki);
        // Lowercase hex of a SHA-256 digest, always 64 characters, computed over the same SPKI
        // bytes that are sent Base64-encoded.
        var publicKeyFingerprintSha256 = Convert.ToHexString(SHA256.HashData(publicKeySpki)).ToLowerInvariant();
        var timestampUnix = ServerClock.UtcNow.ToUnixTimeSeconds();
        // 32 random bytes give a 44-character Base64 string, so two calls in the same second still
        // produce different payloads and signatures.
        var nonce = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        // The field order and the newline separator define exactly which bytes are signed;
        // reordering fields or changing the culture of the timestamp would change the signature.
        var proofPayload = string.Join('\n', PrivateCryptoStrings.DeviceProofVersion, deviceId, fingerprint, publicKeyFingerprintSha256,
            timestampUnix.ToString(CultureInfo.InvariantCulture), nonce);
        // DER-encoded signature, which varies in length, rather than the fixed-size IEEE P1363
        // form.
        var proofSignature = Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes(proofPayload), HashAlgorithmName.SHA256,
            DSASignatureFormat.Rfc3279DerSequence));

        return new DeviceIdentity(deviceId, Environment.MachineName, fingerprint, PrivateCryptoStrings.DeviceFingerprintVersion, _appVersion, publicKey, publicKeyFingerprintSha256,
            timestampUnix, nonce, proofSignature, HardwareFingerprint.Value);
    }

    /// <summary>
    /// The hash stays stable only while the registry value, OS architecture, processor count and
    /// system directory stay unchanged; for example, a machine whose visible core count changes
    /// from 8 to 16 gets a different hash.
    /// </summary>
    private static string CreateFingerprintHash()
    {
        var machineGuid = ReadMachineGuid();
        var material = string.Join('|', machineGuid, RuntimeInformation.OSArchitecture, Environment.ProcessorCount, Environment.SystemDirectory);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(material))).ToLowerInvariant();
    }

    /// <summary>
    /// Lazy runs the SMBIOS read at most once per process; a null result is cached too and not
    /// retried.
    /// </summary>
    private static readonly Lazy<string?> HardwareFingerprint = new(ComputeHardwareFingerprint);

    /// <summary>
    /// Returns null when no usable SMBIOS values were found or when any exception occurs, so
    /// callers must accept a missing hardware fingerprint.
    /// </summary>
    private static string? ComputeHardwareFingerprint()
    {
        try
        {
            // Copied into a new list so the version tag can be put first and the processor name
            // last, fixing the order of the hashed material.
            var material = new List<string>(SmBios.Read());
            if (material.Count == 0)
                return null;

            material.Insert(0, PrivateCryptoStrings.HardwareFingerprintVersion);
            material.Add(ReadProcessorName());
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join('|', material))))
                .ToLowerInvariant();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Falls back to the same localized placeholder on a missing key, missing value or exception,
    /// so the processor entry is never null.
    /// </summary>
    private static string ReadProcessorName()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(PrivateCryptoStrings.ProcessorRegistryPath);
            return key?.GetValue(PrivateCryptoStrings.ProcessorRegistryValue)?.ToString()?.Trim() ?? LocalizedStrings.Unknown;
        }
        catch
        {
            return LocalizedStrings.Unknown;
        }
    }

    /// <summary>
    /// Walks the raw SMBIOS table and collects labeled system and baseboard strings plus the system
    /// UUID.
    /// </summary>
    private static class SmBios
    {
        private const uint Rsmb = 0x52534D42;
        /// <summary>
        /// Values equal to any of these after trimming and lowercasing are treated as absent and
        /// left out of the material.
        /// </summary>
        private static readonly string[] Placeholders =
        [
            LocalizedStrings.Unknown,
            PrivateCryptoStrings.DefaultString,
            PrivateCryptoStrings.NotApplicable,
            LocalizedStrings.None,
            PrivateCryptoStrings.NotPresent,
            PrivateCryptoStrings.NotSpecified,
            PrivateCryptoStrings.ToBeFilled,
            PrivateCryptoStrings.ToBeFilledUpper,
            PrivateCryptoStrings.ToBeFilledByOem,
            PrivateCryptoStrings.OemToBeFilled,
            PrivateCryptoStrings.OemToBeFilledUpper,
            PrivateCryptoStrings.Empty,
            PrivateCryptoStrings.Chassis,
            PrivateCryptoStrings.ChassisManufacturer,
            PrivateCryptoStrings.ChassisVersion,
            PrivateCryptoStrings.ChassisSerial,
            PrivateCryptoStrings.ChassisAssetTag
        ];

        public static List<string> Read()
        {
            var values = new List<string>();
            // A first call with no buffer and size 0 returns the size required for the table.
            var size = GetSystemFirmwareTable(Rsmb, 0, null!, 0);
            // Zero means the call failed; tables above 1 MiB are refused instead of allocated.
            if (size == 0 || size > 1024 * 1024)
                return values;

            var buffer = new byte[size];
            // A second call that reports a different size than the first means the table cannot be
            // trusted as read, so nothing is returned.
            if (GetSystemFirmwareTable(Rsmb, 0, buffer, size) != size)
                return values;

            if (buffer.Length < 8)
                return values;
            // Bytes 4 to 7 of the raw header hold the table length; structures begin at offset 8.
            var tableLength = BitConverter.ToUInt32(buffer, 4);
            var offset = 8;
            // The walk is clamped to the buffer even if the header claims a longer table.
            var end = Math.Min(buffer.Length, 8 + (int)tableLength);
            while (offset + 4 <= end)
            {
                var type = buffer[offset];
                var length = buffer[offset + 1];
                // Each formatted structure is at least 4 bytes (type, length, handle); a shorter
                // or overrunning structure ends the walk.
                if (length < 4 || offset + length > end)
                    break;

                var stringsStart = offset + length;
                var strings = ReadStrings(buffer, stringsStart, end, out var nextOffset);
                // Type 127 marks the end of the table.
                if (type == 127)
                    break;

                // Requiring length 25 keeps the UUID bytes at offsets 8 to 23 inside the formatted
                // area.
                if (type == 1 && length >= 25)
                {
                    Add(values, PrivateCryptoStrings.SystemManufacturer, StringAt(strings, buffer[offset + 4]));
                    Add(values, PrivateCryptoStrings.SystemProduct, StringAt(strings, buffer[offset + 5]));
                    Add(values, PrivateCryptoStrings.SystemSerial, StringAt(strings, buffer[offset + 7]));
                    var uuid = new byte[16];
                    Array.Copy(buffer, offset + 8, uuid, 0, 16);
                    // The UUID is kept only when not every byte is 0x00 and not every byte is
                    // 0xFF.
                    if (uuid.Any(b => b != 0) && uuid.Any(b => b != 0xFF))
                        values.Add(PrivateCryptoStrings.SystemUuidPrefix + Convert.ToHexString(uuid));
                }
                else if (type == 2 && length >= 8)
                {
                    Add(values, PrivateCryptoStrings.BoardManufacturer, StringAt(strings, buffer[offset + 4]));
                    Add(values, PrivateCryptoStrings.BoardProduct, StringAt(strings, buffer[offset + 5]));
                    Add(values, PrivateCryptoStrings.BoardSerial, StringAt(strings, buffer[offset + 7]));
                }

                // Stops the walk if the string reader made no forward progress.
                if (nextOffset <= offset)
                    break;
                offset = nextOffset;
            }

            return values;
        }

        private static void Add(List<string> values, string name, string? value)
        {
            var trimmed = value?.Trim() ?? LocalizedStrings.Unknown;
            if (Placeholders.Contains(trimmed.ToLowerInvariant()))
                return;
            values.Add(name + PrivateCryptoStrings.HardwareMaterialSeparator + trimmed);
        }

        /// <summary>
        /// String indices are 1-based and 0 means no string; with 3 strings, index 2 returns
        /// strings[1] and index 4 returns null.
        /// </summary>
        private static string? StringAt(List<string> strings, byte index) =>
            index == 0 || index > strings.Count ? null : strings[index - 1];

        /// <summary>
        /// Reads NUL-terminated ASCII strings until a double NUL; for bytes "ACME\0X1\0\0" starting
        /// at s it returns ["ACME","X1"] and sets next to s+9, the next structure.
        /// </summary>
        private static List<string> ReadStrings(byte[] buffer, int start, int end, out int next)
        {
            var strings = new List<string>();
            var cursor = start;
            while (cursor < end)
            {
                var terminator = Array.IndexOf(buffer, (byte)0, cursor, end - cursor);
                if (terminator < 0)
                {
                    cursor = end;
                    break;
                }
                if (terminator == cursor)
                {
                    cursor++;
                    break;
                }
                strings.Add(Encoding.ASCII.GetString(buffer, cursor, terminator - cursor));
                cursor = terminator + 1;
                if (cursor < end && buffer[cursor] == 0)
                {
                    cursor++;
                    break;
                }
            }

            next = cursor;
            return strings;
        }

        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        private static extern uint GetSystemFirmwareTable(uint providerSignature, uint tableId, byte[] buffer, uint bufferSize);
    }

    /// <summary>
    /// Falls back to the machine name when the registry value is missing or reading it throws.
    /// </summary>
    private static string ReadMachineGuid()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(PrivateCryptoStrings.CryptographyRegistryPath);
            return key?.GetValue(PrivateCryptoStrings.MachineGuidValue)?.ToString() ?? Environment.MachineName;
        }
        catch
        {
            return Environment.MachineName;
        }
    }

    /// <summary>
    /// Only I/O and JSON errors lead to a new ID; other exception types are not caught here.
    /// </summary>
    private async Task<string> LoadOrCreateDeviceIdAsync(CancellationToken cancellationToken)
    {
        try
        {
            if (File.Exists(_storagePath))
            {
                var json = await File.ReadAllTextAsync(_storagePath, cancellationToken);
                var existing = JsonSerializer.Deserialize<StoredDevice>(json);
                // A file that parses but holds a non-GUID ID is treated like a damaged one and
                // overwritten.
                if (existing is not null && Guid.TryParse(existing.Id, out _))
                    return existing.Id;
            }
        }
        catch (IOException)
        {
            // Recreate a clean random value if the local identity file is damaged.
        }
        catch (JsonException)
        {
            // Recreate a clean random value if the local identity file is damaged.
        }

        // Format "N" gives 32 hex digits without hyphens, which Guid.TryParse accepts on the next
        // load.
        var id = Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(Path.GetDirectoryName(_storagePath)!);
        var payload = JsonSerializer.Serialize(new StoredDevice(id));
        await File.WriteAllTextAsync(_storagePath, payload, cancellationToken);
        return id;
    }

    /// <summary>
    /// The private key is stored only as PKCS#8 bytes wrapped by DPAPI for the current Windows
    /// user, so another user account cannot unwrap it.
    /// </summary>
    private async Task<ECDsa> LoadOrCreateDeviceKeyAsync(CancellationToken cancellationToken)
    {
        try
        {
            if (File.Exists(_keyStoragePath))
            {
                var protectedKey = await File.ReadAllBytesAsync(_keyStoragePath, cancellationToken);
                // Throws CryptographicException for another user, other entropy or corrupted
                // bytes, which falls through to generating a fresh key.
                var privateKey = ProtectedData.Unprotect(protectedKey, KeyEntropy, DataProtectionScope.CurrentUser);
                var key = ECDsa.Create();
                key.ImportPkcs8PrivateKey(privateKey, out _);
                // The plaintext key bytes are wiped as soon as they are imported.
                CryptographicOperations.ZeroMemory(privateKey);
                return key;
            }
        }
        catch (CryptographicException)
        {
            // Recreate the device key if the local key cannot be unprotected.
        }
        catch (IOException)
        {
            // Recreate the device key if the local key file is damaged.
        }

        // New keys use P-256, matching the SHA-256 signing in GetAsync.
        var generated = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var exported = generated.ExportPkcs8PrivateKey();
        var protectedExport = ProtectedData.Protect(exported, KeyEntropy, DataProtectionScope.CurrentUser);
        // The plaintext export is wiped once the protected copy exists, before the file write.
        CryptographicOperations.ZeroMemory(exported);
        Directory.CreateDirectory(Path.GetDirectoryName(_keyStoragePath)!);
        await File.WriteAllBytesAsync(_keyStoragePath, protectedExport, cancellationToken);
        return generated;
    }

    private sealed record StoredDevice(string Id);
}
