namespace RenriDex.Infrastructure.Api;

using System.Diagnostics.CodeAnalysis;
using Http = System.Net.Http;
using System.IO.Pipes;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Win32;
using RenriDex.Core.Contracts;
using RenriDex.Core.Models;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using Cts = System.Threading.CancellationTokenSource;

public sealed partial class LaravelCatalogLibraryService : ICatalogService, ILibraryService, ILauncherCommerceService, IDisposable
{
    private sealed record OptionFileDto(bool Enabled, string FolderName);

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
