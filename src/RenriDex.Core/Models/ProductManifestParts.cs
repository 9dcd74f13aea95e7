/*
 * Immutable records that describe a product's package files, its install options and its launch
 * settings. They only carry values and do no checking, and they compare by value across every
 * field.
 */
namespace RenriDex.Core.Models;


/// <summary>
/// The signature, key id and mirror fields default to null, so callers can omit them when building
/// a file entry.
/// </summary>
public sealed record ProductPackageFile(
    long FileId,
    string Title,
    string FileName,
    long SizeBytes,
    string Sha256,
    int PartNumber,
    int Order,
    string? Sha256Signature = null,
    string? SignatureKeyId  = null,
    string? MirrorUrl       = null);

/// <summary>
/// Every parameter is required. OptionFileFolderName is nullable regardless of HasOptionFile, so
/// the two can disagree.
/// </summary>
public sealed record ProductInstallation(
    bool ExtractEnabled,
    bool RequiresAdministrator,
    bool DeleteArchivesAfterInstall,
    bool AskBeforeDeleteArchives,
    bool CleanTempAfterInstall,
    bool HasOptionFile,
    string? OptionFileFolderName);

/// <summary>
/// The parameters from ContentKeyId on have defaults. Any new required parameter must go before
/// them, because C# needs optional parameters last.
/// </summary>
public sealed record ProductLaunch(
    string? MainExecutablePath,
    string? WorkingDirectory,
    string? Arguments,
    bool RequiresSider,
    string? SiderExecutablePath,
    string? SiderWorkingDirectory,
    string? SiderArguments,
    bool RunSiderAsAdministrator,
    CpuCompatibility CpuCompatibility,
    string? ContentKeyId = null,
    ContentProtectionPolicy? ContentProtection = null,
    bool RequiresInjection = false,
    string? InjectDllPath = null,
    string? MonitorProcessName = null,
    bool ContentGate = false,
    string? ContentProtectionJson = null,
    string? ContentProtectionSignature = null,
    string? ContentProtectionKeyId = null);
