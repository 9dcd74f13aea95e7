/*
 * Names the files, DPAPI entropy strings, version tags, registry locations and SMBIOS placeholder
 * values used for the device identity and the protected stores. ProtectedJsonFile mixes its
 * entropy string into DPAPI protection, so changing one of those values makes every file written
 * under the old value fail to decrypt.
 */
namespace RenriDex.Infrastructure.Auth;

/// <summary>File names, entropy, version tags and registry/SMBIOS names of the device identity and the protected stores.</summary>
public static class PrivateCryptoStrings
{
    public const string DeviceIdFileName = "device.json";
    public const string DeviceKeyFileName = "device_key.bin";
    public const string DeviceKeyEntropy = "RenriDex-Device-Key-v1";
    public const string DeviceProofVersion = "renridex-device-proof-v1";
    public const string DeviceFingerprintVersion = "windows-fingerprint-v1";
    public const string HardwareFingerprintVersion = "hardware-fingerprint-v1";
    public const string SessionFileName = "session.bin";
    /// <summary>
    /// If this value changes, an existing session file no longer decrypts, and SecureTokenStore
    /// then returns no session.
    /// </summary>
    public const string SessionEntropy = "RenriDex-Session-v1";
    public const string OfflineLicenseFileName = "offline_license.bin";
    /// <summary>
    /// If this value changes, OfflineLicenseStore.RestoreAsync throws CryptographicException on the
    /// old file, because it does not catch read failures.
    /// </summary>
    public const string OfflineLicenseEntropy = "RenriDex-Offline-License-v1";

    /// <summary>
    /// Registry key paths relative to a hive; the verbatim string keeps the backslashes literal.
    /// </summary>
    public const string CryptographyRegistryPath = @"SOFTWARE\Microsoft\Cryptography";
    public const string MachineGuidValue = "MachineGuid";
    public const string ProcessorRegistryPath = @"HARDWARE\DESCRIPTION\System\CentralProcessor\0";
    public const string ProcessorRegistryValue = "ProcessorNameString";

    // SMBIOS values that vendors leave as placeholders (compared in lower case).
    public const string DefaultString = "default string";
    public const string NotApplicable = "n/a";
    public const string NotPresent = "not present";
    public const string NotSpecified = "not specified";
    public const string ToBeFilled = "to be filled";
    public const string ToBeFilledUpper = "to be filled by o.e.m";
    public const string ToBeFilledByOem = "to be filled by o.e.m.";
    public const string OemToBeFilled = "o.e.m.";
    public const string OemToBeFilledUpper = "oem";
    public const string Empty = "";
    public const string Chassis = "chassis";
    public const string ChassisManufacturer = "chassis manufacture";
    public const string ChassisVersion = "chassis version";
    public const string ChassisSerial = "chassis serial number";
    public const string ChassisAssetTag = "asset tag";

    /// <summary>
    /// Labels for hardware fields. SystemUuidPrefix already ends in the "=" that
    /// HardwareMaterialSeparator holds.
    /// </summary>
    public const string SystemManufacturer = "system-manufacturer";
    public const string SystemProduct = "system-product";
    public const string SystemSerial = "system-serial";
    public const string SystemUuidPrefix = "system-uuid=";
    public const string BoardManufacturer = "board-manufacturer";
    public const string BoardProduct = "board-product";
    public const string BoardSerial = "board-serial";
    public const string HardwareMaterialSeparator = "=";
}
