/*
 * Declares private immutable records inside the partial catalog and library service that hold a
 * title's launch settings: main executable, a companion Sider executable with its own settings and
 * elevation flag, injection and process monitoring, CPU compatibility and content protection.
 */
namespace RenriDex.Infrastructure.Api;

using RenriDex.Core.Contracts;

public sealed partial class LaravelCatalogLibraryService : ICatalogService, ILibraryService, ILauncherCommerceService, IDisposable
{
    /// <summary>
    /// Being a record, two instances with the same flag and folder name compare equal.
    /// </summary>
    private sealed record OptionFileDto(bool Enabled, string FolderName);

    /// <summary>
    /// Every parameter has a default, so omitted strings stay null and flags false; content
    /// protection may arrive both as a typed object and as raw JSON with signature and key id, so
    /// either can be null.
    /// </summary>
    private sealed record LaunchDto(
        string? MainExecutablePath = null,
        string? WorkingDirectory = null,
        string? Arguments = null,
        bool RequiresSider = false,
        string? SiderExecutablePath = null,
        string? SiderWorkingDirectory = null,
        string? SiderArguments = null,
        bool RunSiderAsAdministrator = false,
        CpuCompatibilityDto? CpuCompatibility = null,
        string? ContentKeyId = null,
        ContentProtectionDto? ContentProtection = null,
        bool RequiresInjection = false,
        string? InjectDllPath = null,
        string? MonitorProcessName = null,
        bool ContentGate = false,
        string? ContentProtectionJson = null,
        string? ContentProtectionSignature = null,
        string? ContentProtectionKeyId = null);

    private sealed partial record ContentProtectionDto(
        IReadOnlyList<string>? FolderMarkers = null,
        IReadOnlyList<string>? ExactPaths = null,
        IReadOnlyList<string>? ExcludedPaths = null,
        IReadOnlyList<ContentProtectionModuleDto>? Modules = null,
        bool? StrictModules = null,
        bool? EnforceNativeDlls = null,
        IReadOnlyList<string>? AllowedGameDlls = null,
        ContentWatermarkDto? Watermark = null,
        IReadOnlyList<string>? GateFiles = null);
}
