/*
 * Tracks downloads and installed mods for a product. A JSON sidecar beside each download stores
 * the server's strong ETag or Last-Modified value, so a resumed range request can be sent with
 * If-Range and is refused if the remote file changed. Mod packages are downloaded file by file,
 * extracted into a per-mod, per-version folder under ModPackages, and stamped with a
 * ModPackage.json marker. That marker holds a SHA-256 fingerprint of the file list and the cache
 * size. Installed mods are listed in RenriDex.Mods.json in the install directory, and a mod counts
 * as installed or enabled only when its marker fingerprint matches the current package and its
 * recorded files still exist. DisableModAsync takes the product mutation guard before it removes
 * files and rewrites that list.
 */
using System.IO.Compression;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Tracing;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Buffers;
using System.Buffers.Binary;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Win32;
using RenriDex.Core.Contracts;
using RenriDex.Core.Models;

namespace RenriDex.Infrastructure.Runtime;

public sealed partial class LaravelProductOperationService : IProductOperationService, IProductUpdateService, IDownloadService, IDisposable
{
    /// <summary>
    /// TryReadDownloadSourceState ignores any sidecar whose Version differs, so raising this value
    /// makes every existing sidecar count as absent.
    /// </summary>
    private const int DownloadSourceStateVersion = 1;
    /// <summary>
    /// Appended to the full destination path, so each download has its own sidecar next to it, plus
    /// a ".tmp" sibling while it is being saved.
    /// </summary>
    private const string DownloadSourceStateSuffix = ".mwsource.json";
    private const long OneGib = 1024L * 1024 * 1024;
    private const int ChunkStateVersion = 1;
    private const long MinimumMultiChunkFileSize = 128L * 1024 * 1024;
    private const long FourChunkFileSize = 128L * 1024 * 1024;
    private const long EightChunkFileSize = 512L * 1024 * 1024;
    private const string ChunkStateSuffix = ".mwchunks.json";
    private const int RangeRejectionsBeforeDemotion = 6;

    private const int MaximumConcurrentDownloadFiles = 2;
    private const int MaximumConcurrentDownloadConnections = 10;
    private const long MaximumRuntimeLogBytes = 2L * 1024 * 1024;

    private readonly HttpClient _api;
    private readonly IAuthenticationService _authentication;
    private readonly Api.LaravelCatalogLibraryService _catalog;
    private readonly string _stateFile;
    private readonly string _updateStateFile;
    private readonly string _modStateFile;
    private readonly string _storageCacheFile;
    private readonly string _runtimeLogFile;
    private const bool EnforceSiderExe = false;
    private const string VerifiedMarkerSuffix = ".mwverified";
    private static Action<string>? ExtractHeartbeat;
    private const string FifaDocsDefaultsMarkerFileName = ".mw-defaults-v1";
    private const string FifaSetupDefaults = "AUDIO_MIX_MODE = 0\nCONFIG_APP_LOCALE = en-US\nFULLSCREEN = 1\nMSAA_LEVEL = 0\nRENDERINGQUALITY = 0\nRESOLUTIONHEIGHT = 0\nRESOLUTIONWIDTH = 0\nVOICECHAT = 1\nWAITFORVSYNC = 0\nWINDOWED_BORDERLESS = 0\nSTRAND_BASED_HAIR = 0\nUSE_GOAL_NETS_3D = -1\nDYNAMIC_RESOLUTION = 0\nWINDOWTITLE = \"FIFA 23\"\nCONTROLLER_DEFAULT = 0";
    private const string VerifyPhasePrefix = "بررسی SHA-256: ";

    private const int MaxQueuedSecurityEvents = 200;
    private int _securityFlushRunning;

    private const int DownloadBufferSize = 1024 * 1024; private const long DurableCheckpointBytes = 64L * 1024 * 1024;
    private const int MaximumConsecutiveDownloadRetries = 12;
    /// <summary>
    /// These are the HResult values an IOException carries for a Win32 sharing violation (error 32)
    /// and a lock violation (error 33).
    /// </summary>
    private const int SharingViolationHResult = unchecked((int)0x80070020);
    private const int LockViolationHResult = unchecked((int)0x80070021);
    private const int LockedFileOpenAttempts = 15;
    private const string LockedFileMessage = "فایل دانلود توسط برنامه دیگری (معمولاً آنتی‌ویروس) قفل شده است؛ چند لحظه بعد دوباره تلاش می‌شود.";
    /// <summary>
    /// SetLastError is on, so the Win32 error code of a failed call can be read with
    /// Marshal.GetLastWin32Error.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern bool CreateHardLink(string fileName, string existingFileName, IntPtr securityAttributes);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GetNamedPipeClientProcessId(SafeHandle pipe, out uint clientProcessId);
    [DllImport("kernel32.dll")] private static extern bool IsDebuggerPresent();

    /// <summary>
    /// A stored strong ETag takes precedence and Last-Modified is used only without one. With
    /// If-Range, a server whose validator no longer matches returns the whole body instead of the
    /// range. A null source leaves the request unconditional. The ETag is added without validation
    /// because it is stored in the quoted form EntityTagHeaderValue.ToString produces.
    /// </summary>
    private static void ApplyIfRange(HttpRequestMessage request, DownloadSourceState? source) { if(source is null) { return; }
        if(!string.IsNullOrWhiteSpace(source.StrongETag)) { request.Headers.TryAddWithoutValidation("If-Range", source.StrongETag); return; }
        if(source.LastModified is { } modified) { request.Headers.IfRange = new RangeConditionHeaderValue(modified); }
    }
    private static DownloadSourceState? CaptureDownloadSourceState(string destination, long expectedSize, string expectedSha256, HttpResponseMessage response) {
        // Weak ETags are dropped because If-Range accepts only a strong validator.
        string? strongEtag = response.Headers.ETag is { IsWeak: false } entityTag ? entityTag.ToString() : null;
        DateTimeOffset? modified = response.Content.Headers.LastModified;
        // If the response has neither validator, nothing is written and null is returned, so later
        // resumes of this file cannot be made conditional.
        if(string.IsNullOrWhiteSpace(strongEtag) && modified is null) { return null; }
        var source=new DownloadSourceState(DownloadSourceStateVersion,expectedSize,expectedSha256.ToUpperInvariant(),strongEtag,modified);
        SaveDownloadSourceStateAtomic(destination,source);
        return source;
    }
    /// <summary>
    /// Does nothing when no state was recorded. It throws DownloadSourceChangedException when a
    /// validator in the response differs from the stored one. If the response lacks that header, no
    /// check is made.
    /// </summary>
    private static void EnsureDownloadSourceMatches(HttpResponseMessage response,DownloadSourceState? expected) {
        if(expected is null) { return; }
        if(!string.IsNullOrWhiteSpace(expected.StrongETag) && response.Headers.ETag is { } actualEtag && !string.Equals(expected.StrongETag,actualEtag.ToString(),StringComparison.Ordinal)) { throw new DownloadSourceChangedException("فایل روی سرور تغییر کرده است."); }
        // Last-Modified is compared only when no ETag was stored, and both sides are converted to
        // UTC so different offsets for the same instant still match.
        if(expected.StrongETag is null && expected.LastModified is { } expectedModified && response.Content.Headers.LastModified is { } actualModified && expectedModified.ToUniversalTime()!=actualModified.ToUniversalTime()) { throw new DownloadSourceChangedException("فایل روی سرور تغییر کرده است."); }
    }
    private static DownloadSourceState? TryReadDownloadSourceState(string destination,long expectedSize,string expectedSha256) {
        string path=GetDownloadSourceStatePath(destination); if(!File.Exists(path)) { return null; }
        // The sidecar is accepted only if its version, size and hash (case-insensitive) match the
        // current request and it still carries a validator. I/O, access and JSON errors give null,
        // which is handled the same as a missing sidecar.
        try{var state=JsonSerializer.Deserialize<DownloadSourceState>(File.ReadAllText(path),DownloadSourceStateJson);return state is not null&&state.Version==DownloadSourceStateVersion&&state.ExpectedSize==expectedSize&&state.Sha256.Equals(expectedSha256,StringComparison.OrdinalIgnoreCase)&&(!string.IsNullOrWhiteSpace(state.StrongETag)||state.LastModified is not null)?state:null;}catch(Exception exception) when(exception is IOException or UnauthorizedAccessException or JsonException) { return null; } }
    private static void SaveDownloadSourceStateAtomic(string destination,DownloadSourceState state) {
        string path=GetDownloadSourceStatePath(destination),tmp=path+".tmp"; byte[] bytes=JsonSerializer.SerializeToUtf8Bytes(state,DownloadSourceStateJson);
        // The state is written to a .tmp file with write-through and a flush to disk, then moved
        // over the real path, so a crash leaves either the old sidecar or the new one, never a
        // partial file. Attempts 1 to 7 sleep 150, 300 and so on up to 1050 ms (4.2 s in total);
        // an eighth failure propagates.
        for(int attempt=1;;attempt++) { try{using(var output=new FileStream(tmp,FileMode.Create,FileAccess.Write,FileShare.None,4096,FileOptions.WriteThrough)){output.Write(bytes);output.Flush(true);}File.Move(tmp,path,true);break;}catch(Exception exception) when((exception is IOException or UnauthorizedAccessException) && attempt<8) { Thread.Sleep(150*attempt); } }
    }
    private static string GetDownloadSourceStatePath(string destination)=>destination+DownloadSourceStateSuffix;
    /// <summary>
    /// Removes the sidecar and any leftover .tmp from an interrupted save.
    /// </summary>
    private static void DeleteDownloadSourceState(string destination) { string path=GetDownloadSourceStatePath(destination); if(File.Exists(path)) { File.Delete(path); } string tmp=path+".tmp"; if(File.Exists(tmp)) { File.Delete(tmp); } }public bool IsModInstalled(ProductDetails product, ModSummary mod)
    {
        if (!HasInstallLocation(product))
        {
            return false;
        }
        var marker = ReadModMarkers(product).FirstOrDefault(item => item.ModId == mod.Id);
        if (marker is null || !AreInstalledModFilesPresent(product, marker))
        {
            return false;
        }

        // A FIFA mod directory may contain local user files.  Requiring this immutable version
        // marker lets an outdated directory expose the new version's Update action without
        // pretending that unknown payload files belong to that historical install.
        if (!IsCurrentModPackage(marker, mod))
        {
            return false;
        }
        // An enabled marker counts as installed. A disabled one counts only while the extracted
        // package cache for this version is still valid, so it can be enabled again without a
        // download.
        return marker.Enabled || IsModPackageCacheValid(product, mod);
    }

    public bool IsModEnabled(ProductDetails product, ModSummary mod)
    {
        var marker = ReadModMarkers(product).FirstOrDefault(item => item.ModId == mod.Id);
        // The install-location check happens inside AreInstalledModFilesPresent, which returns
        // false when there is no location.
        return marker is { Enabled: true } && AreInstalledModFilesPresent(product, marker) && IsCurrentModPackage(marker, mod);
    }

    private async Task<string> EnsureModPackageAsync(ProductDetails product, ModSummary mod, IProgress<ProductOperationProgress> progress, CancellationToken cancellationToken)
    {
        var packageRoot = GetModPackageRoot(product, mod);
        // A package extracted before (a mod enabled again) is used as it is; only a missing or stale one is fetched.
        if (IsModPackageCacheValid(packageRoot, mod))
        {
            return packageRoot;
        }

        var manifest = RequireManifest(product);
        var downloadRoot = GetModDownloadRoot(product, mod);
        // Clamped to at least 1 so the percentage divisions below never divide by zero when the
        // file sizes sum to zero.
        var totalBytes = Math.Max(1, mod.Files.Sum(x => x.SizeBytes));
        // Seeds the stored state with bytes already on disk from an earlier interrupted run, so
        // the reported progress does not restart at zero.
        var downloadedBefore = CalculateExistingModDownloadBytes(product, mod);
        UpdateModState(product, mod, ModOperationLocalState.Running, downloadedBefore, totalBytes);
        var completedBytes = 0L;
        var archives = new List<string>();
        foreach (var file in mod.Files.OrderBy(x => x.Order))
        {
            var destination = SafeCombine(downloadRoot, GetSafePackageFileName(file.FileName, file.FileId));
            var integrityRepairs = 0;
            // The download is retried until it reports success. integrityRepairs++ passes the
            // current repair count and then increments it, so each retry sees a higher count.
            while (!await DownloadFileResilientAsync(
                destination,
                file.SizeBytes,
                file.Sha256,
                ct => PrepareMarketModDownloadAsync(manifest, mod.Id, file, destination, ct),
                download =>
                {
                    // The current file's bytes are capped at its size and the sum at the total.
                    // For example, with total 300, a finished first file of 100 and 50 bytes of a
                    // 200-byte second file, done is 150 and progress is 150*70/300 = 35%.
                    // Downloading covers 0 to 70% and installation starts at 75%.
                    var done = Math.Min(totalBytes, completedBytes + Math.Min(file.SizeBytes, download.CompletedBytes));
                    UpdateModState(product, mod, ModOperationLocalState.Running, done, totalBytes, file.FileName, download.BytesPerSecond);
                    progress.Report(new ProductOperationProgress(ProductOperationStage.Downloading, done * 70d / totalBytes, done, totalBytes, download.BytesPerSecond, currentFile: file.FileName));
                },
                null,
                cancellationToken,
                integrityRepairs++))
            {
            }

            // The full declared size is added only after the file is complete, so the progress of
            // earlier files never double-counts.
            completedBytes += file.SizeBytes;
            archives.Add(destination);
        }

        UpdateModState(product, mod, ModOperationLocalState.Installing, totalBytes, totalBytes, mod.Title);
        progress.Report(new ProductOperationProgress(ProductOperationStage.Installing, 75, currentFile: mod.Title));
        await ExtractModPackageAsync(archives, packageRoot, mod.ArchivePassword, cancellationToken);
        // The marker is written only after extraction succeeds, so a half-extracted folder never
        // passes IsModPackageCacheValid and is fetched again.
        WriteModPackageCacheMarker(packageRoot, mod);
        DeleteDirectoryIfExists(downloadRoot);
        // Runs last, after the new version is ready, so a failure earlier leaves the older cached
        // versions in place.
        RemoveOldModCaches(product, mod);
        return packageRoot;
    }

    private string GetModDownloadRoot(ProductDetails product, ModSummary mod)
        => GetModDownloadRoot(GetDownloadRoot(product), mod.Id, mod.Version);

    private long CalculateExistingModDownloadBytes(ProductDetails product, ModSummary mod)
    {
        var root = GetModDownloadRoot(product, mod);
        long total = 0;
        foreach (var file in mod.Files)
        {
            var path = SafeCombine(root, GetSafePackageFileName(file.FileName, file.FileId));
            var possible = GetResumableDownloadedBytes(path, file.SizeBytes,file.Sha256);
            // Saturates at long.MaxValue instead of overflowing when the declared sizes are
            // absurdly large.
            if (total > long.MaxValue - possible) return long.MaxValue;
            total += possible;
        }
        return total;
    }

    private ModStorageSnapshot CaptureModStorageSnapshot(ProductDetails product, ModSummary mod)
    {
        // Points at the mod's root, so the snapshot covers every cached version of the mod, not
        // only the current one.
        var modRoot=Path.Combine(GetInstallDirectory(product),"ModPackages",mod.Id.ToString());
        return new(GetKnownModCacheSize(modRoot));
    }
    private long GetKnownModCacheSize(string modRoot) {
        if(!Directory.Exists(modRoot)) { return 0; }
        long bytes = 0;
        // Loose files directly under the mod root are counted file by file. A file that vanishes
        // or cannot be read is skipped and does not fail the sum.
        foreach(var file in SafeEnumerateFiles(modRoot)) { try{bytes+=new FileInfo(file).Length;}catch(IOException){}catch(UnauthorizedAccessException){} }
        foreach(var versionRoot in SafeEnumerateDirectories(modRoot)) { bytes+=GetKnownModVersionCacheSize(versionRoot); }
        return bytes;
    }
    private long GetKnownModVersionCacheSize(string versionRoot) {
        var marker=Path.Combine(versionRoot,"ModPackage.json");
        try
    {
        // A positive CacheSizeBytes in the marker is trusted without walking the directory.
        // Otherwise the folder is measured, and the marker is rewritten with the payload size (the
        // total minus the marker's current length) and read back so later calls use the cached
        // value. If that still gives no positive size, the measured total is returned.
        if(File.Exists(marker)) { var parsed=JsonSerializer.Deserialize<ModPackageCacheMarker>(File.ReadAllText(marker),_json); if(parsed is not null&&parsed.CacheSizeBytes>0) { return parsed.CacheSizeBytes; } var total=CalculateDirectorySize(versionRoot,CancellationToken.None); if(parsed is not null) { var markerSize=new FileInfo(marker).Length;WriteModPackageCacheMarkerFile(versionRoot,parsed,Math.Max(0,total-markerSize));var refreshed=JsonSerializer.Deserialize<ModPackageCacheMarker>(File.ReadAllText(marker),_json);if(refreshed is not null&&refreshed.CacheSizeBytes>0) return refreshed.CacheSizeBytes;} return total; }
    }
    catch(IOException) { }
    catch(UnauthorizedAccessException) { }
        catch(JsonException) { }
        // Reached when the marker is missing, unreadable or malformed; the size then comes only
        // from a full directory walk.
        return CalculateDirectorySize(versionRoot,CancellationToken.None);
    }
    private void RemoveOldModCaches(ProductDetails product, ModSummary mod) {
        var modRoot=Path.Combine(GetInstallDirectory(product),"ModPackages",mod.Id.ToString());
        if(!Directory.Exists(modRoot)) { return; }
        var current=Path.GetFullPath(GetModPackageRoot(product,mod));
        string[] versionRoots;
        try { versionRoots=Directory.GetDirectories(modRoot); } catch(IOException) { return; } catch(UnauthorizedAccessException) { return; }
        // Every version folder except the current one is deleted, with paths compared
        // case-insensitively. A locked or protected old folder is left behind silently rather than
        // failing the install.
        foreach(var dir in versionRoots) { if(!string.Equals(Path.GetFullPath(dir),current,StringComparison.OrdinalIgnoreCase)) { try{ DeleteDirectoryIfExists(dir); }catch(IOException){}catch(UnauthorizedAccessException){} } }
    }
    public async Task DisableModAsync(ProductDetails product, ModSummary mod, IProgress<ProductOperationProgress> progress, CancellationToken cancellationToken = default)
    {
        progress.Report(new ProductOperationProgress(ProductOperationStage.Disabling, 15));
        using var guard = await AcquireProductMutationAsync(product, "غیرفعال‌سازی ماد", cancellationToken);
        var marker = ReadModMarkers(product).FirstOrDefault(item => item.ModId == mod.Id);
        // A missing or already-disabled marker ends the call as completed, without touching any
        // files.
        if (marker is not { Enabled: true })
        {
            progress.Report(new ProductOperationProgress(ProductOperationStage.Completed, 100, message: "مود فعال نیست"));
            return;
        }

        if (!IsCurrentModPackage(marker, mod))
        {
            // A superseding package/version may reuse paths from this marker.  Removing its
            // files/directories, or rewriting install.txt against stale local state, could
            // therefore undo the newer install.  Leave that package untouched.
            progress.Report(new ProductOperationProgress(ProductOperationStage.Completed, 100, message: "نسخه دیگری از این مود هم‌اکنون نصب شده است و غیرفعال‌سازی موردی اجرا نشد."));
            return;
        }

        if (!HasInstallLocation(product))
        {
            progress.Report(new ProductOperationProgress(ProductOperationStage.Completed, 100, message: "فیفا شناسایی نشده است"));
            return;
        }

        RemoveModInstall(product, mod, marker);
        var updated = marker with { Enabled = false };
        // A marker that lists files is kept in the disabled state, so IsModInstalled can still
        // report the cached package. A marker with no files is dropped from the list.
        if (updated.Files.Count > 0) SaveModMarker(product, updated);
        else RemoveMarker(product, mod.Id);
        progress.Report(new ProductOperationProgress(ProductOperationStage.Completed, 100));
    }

    private string GetModPackageRoot(ProductDetails product, ModSummary mod)
        => Path.Combine(GetInstallDirectory(product), "ModPackages", mod.Id.ToString(), GetSafePathSegment(mod.Version, "v"));

    private bool IsModPackageCacheValid(ProductDetails product, ModSummary mod)
        => HasInstallLocation(product) && IsModPackageCacheValid(GetModPackageRoot(product, mod), mod);

    private bool IsModPackageCacheValid(string packageRoot, ModSummary mod)
    {
        if (!Directory.Exists(packageRoot)) return false;
        try
        {
            // FindPayloadDirectory throws when the folder is missing or ambiguous, and the catch
            // below turns that into false. Non-permanent mods also need the Enable payload folder.
            _ = FindPayloadDirectory(packageRoot, ModPackageFolders.ModPayloadDirectory);
            if (!mod.IsPermanent) _ = FindPayloadDirectory(packageRoot, ModPackageFolders.EnablePayloadDirectory);
            var markerPath = Path.Combine(packageRoot, "ModPackage.json");
            if (!File.Exists(markerPath)) return false;
            var marker = JsonSerializer.Deserialize<ModPackageCacheMarker>(File.ReadAllText(markerPath), _json);
            // The cache is reused only when the id, the version and the fingerprint of the file
            // list all match. A republished package with different files under the same version is
            // therefore fetched again.
            return marker is not null
                && marker.ModId == mod.Id
                && string.Equals(marker.Version, mod.Version, StringComparison.OrdinalIgnoreCase)
                && string.Equals(marker.Fingerprint, GetModPackageFingerprint(mod), StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    private void WriteModPackageCacheMarker(string packageRoot, ModSummary mod)
    {
        var markerPath=Path.Combine(packageRoot,"ModPackage.json");
        // The old marker is deleted first, so the size measured next covers the payload only and
        // not a stale marker.
        if(File.Exists(markerPath)) { File.Delete(markerPath); }
        var payloadSize=CalculateDirectorySize(packageRoot,CancellationToken.None);
        var marker=new ModPackageCacheMarker(mod.Id,mod.Version,GetModPackageFingerprint(mod),payloadSize);
        WriteModPackageCacheMarkerFile(packageRoot,marker,payloadSize);
    }
    private void WriteModPackageCacheMarkerFile(string packageRoot,ModPackageCacheMarker marker,long payloadBytes) {
        var markerPath=Path.Combine(packageRoot,"ModPackage.json");
        var text=JsonSerializer.Serialize(marker,_json);
        // The JSON file belongs to the cache and the directory walk finds it, so the recorded
        // size must account for its own final bytes.  Three passes are ample for digit growth.
        for(var attempt=0;attempt<3;attempt++) { var next=payloadBytes+Encoding.UTF8.GetByteCount(text); if(marker.CacheSizeBytes==next) { break; } marker=marker with{CacheSizeBytes=next}; text=JsonSerializer.Serialize(marker,_json); }
        File.WriteAllText(markerPath,text);
    }

    private static string GetModPackageFingerprint(ModSummary mod)
    {
        // Files are ordered by Order and then FileId so the text is stable however the server
        // lists them. Any change to an id, size, hash or stored file name changes the fingerprint.
        var canonical = string.Join("\n", mod.Files
            .OrderBy(file => file.Order)
            .ThenBy(file => file.FileId)
            .Select(file => $"{file.FileId}:{file.SizeBytes}:{file.Sha256.ToLowerInvariant()}:{GetSafePackageFileName(file.FileName,file.FileId)}"));
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(canonical))).ToLowerInvariant();
    }

    private static bool IsCurrentModPackage(InstalledModMarker marker, ModSummary mod)
        => !string.IsNullOrWhiteSpace(marker.PackageFingerprint)
            && string.Equals(marker.PackageFingerprint, GetModPackageFingerprint(mod), StringComparison.OrdinalIgnoreCase);

    private static string GetSafePathSegment(string value, string fallback)
    {
        var safe = (value ?? string.Empty).Trim();
        foreach (var character in Path.GetInvalidFileNameChars())
        {
            safe = safe.Replace(character, '_');
        }
        // For example, " 1.2/beta " becomes "1.2_beta". A value such as ".." trims down to nothing
        // and gets the fallback.
        safe = safe.Replace('/', '_').Replace('\\', '_').Trim('.', ' ');
        return string.IsNullOrWhiteSpace(safe) ? fallback : safe;
    }

    // A save reads the file it rewrites, so it fails on an unreadable file instead of writing over the other mods' records.
    private IReadOnlyList<InstalledModMarker> ReadModMarkers(ProductDetails product, bool forSave = false)
    {
        if (!HasInstallLocation(product)) return Array.Empty<InstalledModMarker>();
        var file = Path.Combine(GetInstallDirectory(product), "RenriDex.Mods.json");
        if (!File.Exists(file)) return Array.Empty<InstalledModMarker>();
        try { return JsonSerializer.Deserialize<InstalledModMarker[]>(File.ReadAllText(file), _json) ?? Array.Empty<InstalledModMarker>(); }
        catch (Exception exception) when (!forSave || exception is JsonException) { return Array.Empty<InstalledModMarker>(); }
    }

    private void SaveModMarker(ProductDetails product, InstalledModMarker marker)
    {
        var file = Path.Combine(GetInstallDirectory(product), "RenriDex.Mods.json");
        // Any earlier entry for the same mod is replaced, and the new entry goes at the end. The
        // whole file is rewritten each time.
        var markers = ReadModMarkers(product, forSave: true).Where(item => item.ModId != marker.ModId).Append(marker).ToArray();
        File.WriteAllText(file, JsonSerializer.Serialize(markers, _json));
    }

    private long GetModMarkerFileSize(ProductDetails product)
    {
        var markerPath=Path.Combine(GetInstallDirectory(product),"RenriDex.Mods.json");
        // Read errors are reported as zero bytes, not thrown.
        try{return File.Exists(markerPath)?new FileInfo(markerPath).Length:0L;}catch(IOException){return 0L;}catch(UnauthorizedAccessException){return 0L;}
    }

    private bool AreInstalledModFilesPresent(ProductDetails product, InstalledModMarker marker)
    {
        if (!HasInstallLocation(product) || marker.Files.Count == 0)
        {
            return false;
        }
        var targetRoot = GetModTargetRoot(product, marker.TargetKind);
        // Each recorded path must resolve inside the target root, so an entry containing ".." that
        // escapes it makes the whole check false. Each entry must exist as a file, or as a
        // directory that is not empty.
        return marker.Files.All(relative =>
        {
            var path = Path.GetFullPath(Path.Combine(targetRoot, relative));
            if (!path.StartsWith(AppendTrailingSeparator(Path.GetFullPath(targetRoot)), StringComparison.OrdinalIgnoreCase)) return false;
            return IsLocalFileDescriptorAvailable(path) || (Directory.Exists(path) && Directory.EnumerateFileSystemEntries(path).Any());
        });
    }

    private static string FindPayloadDirectory(string packageRoot, string name)
    {
        var exact = Path.Combine(packageRoot, name);
        if (Directory.Exists(exact))
        {
            return exact;
        }
        // A uniquely named folder nested anywhere in the package is accepted. Paths containing a
        // segment that starts with a dot are skipped, and zero or several matches throw.
        var candidates = Directory.EnumerateDirectories(packageRoot, name, SearchOption.AllDirectories)
            .Where(path => !path.Contains($"{Path.DirectorySeparatorChar}.")).ToArray();
        if (candidates.Length == 1)
        {
            return candidates[0];
        }
        throw new InvalidDataException($"پوشه {name} در پکیج مود یافت نشد یا نامشخص است.");
    }

    private static string ResolveTargetKind(ModSummary mod, string enableRoot)
    {
        var explicitTarget = (mod.InstallTarget ?? "Game").Trim().ToLowerInvariant();
        if (explicitTarget is "documents" or "document" or "mydocuments") return "documents";
        if (explicitTarget is "sider" or "game") return "sider";
        // A missing InstallTarget is read as "Game" and maps to "sider". Only an unrecognized
        // value falls back to checking for a Sider folder inside the enable payload.
        return Directory.Exists(Path.Combine(enableRoot, "Sider")) ? "documents" : "sider";
    }

    private string GetModTargetRoot(ProductDetails product, string targetKind)
        => string.Equals(targetKind, "documents", StringComparison.OrdinalIgnoreCase)
            ? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
            : GetInstallDirectory(product);

    private static PayloadCopyResult CopyPayload(string payloadRoot, string targetRoot, CancellationToken token, IProgress<ProductOperationProgress> progress, ProductOperationStage stage, double progressStart = 0d, double progressEnd = 100d)
    {
        var files = Directory.EnumerateFiles(payloadRoot, "*", SearchOption.AllDirectories).ToArray();
        if (files.Length == 0)
        {
            throw new InvalidDataException("پوشه Install مود خالی است.");
        }

        var copiedFiles = new List<string>(files.Length);
        long addedBytes = 0L;

        for (var index = 0; index < files.Length; index++)
        {
            // Cancellation is checked before each file, so files copied before it stay in the
            // target.
            token.ThrowIfCancellationRequested();
            var source = files[index];
            var relative = Path.GetRelativePath(payloadRoot, source);
            var target = SafeCombineRelativePath(targetRoot, relative);
            // Counting the size of the existing target first makes addedBytes the net growth, so
            // overwriting a 10-byte file with a 15-byte one adds 5.
            var previous = File.Exists(target) ? new FileInfo(target).Length : 0L;
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            PlacePayloadFile(source, target);
            addedBytes += new FileInfo(target).Length - previous;
            copiedFiles.Add(relative);
            // Progress moves linearly between the bounds. For example, start 80, end 100 and 4
            // files report 85, 90, 95 and 100.
            var update = progressStart + (index + 1) * (progressEnd - progressStart) / files.Length;
            progress.Report(new ProductOperationProgress(stage, update, currentFile: relative));
        }

        return new PayloadCopyResult(copiedFiles, addedBytes);
    }
}
