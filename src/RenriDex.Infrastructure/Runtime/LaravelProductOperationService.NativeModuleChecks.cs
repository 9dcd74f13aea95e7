/*
 * Hashes and vets the files a launch would load, and keeps the accepted ones open. CheckNativeDlls
 * hashes the game folder's DLLs and JARs, then the sider's Lua and DLL modules, against the
 * policy, and returns the first failing relative path or null. CheckGateHostFiles checks the
 * gate's config and deps manifest in the same way. Each accepted file's read-only stream goes into
 * the caller's locks list, so the caller owns and must dispose those handles.
 * BuildContentProtectionPolicy writes the policy as newline-delimited text, and the launch-marker
 * methods remember a sider file's identity between launches.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RenriDex.Core.Contracts;
using RenriDex.Core.Models;

namespace RenriDex.Infrastructure.Runtime;

public sealed partial class LaravelProductOperationService : IProductOperationService, IProductUpdateService, IDownloadService, IDisposable
{
    /// <summary>
    /// Runs the game-folder check, then the sider check when a sider path is given. The game result
    /// wins when both fail. The result is returned only if at least one of the two flags is on.
    /// With a null policy, DLL enforcement is off but strict modules default to on, so Lua
    /// mismatches can still fail the launch.
    /// </summary>
    private string? CheckNativeDlls(string root, string mainExecutablePath, string? siderExecutablePath, string contentKeyId, ContentProtectionPolicy? policy, List<FileStream> locks)
    {
        bool enforceNativeDlls = policy?.EnforceNativeDlls ?? false;
        bool strictModules = policy?.StrictModules ?? true;
        string? mismatch = null;
        try
        {
            string? gameMismatch = CheckGameFolderDlls(root, mainExecutablePath, contentKeyId, policy, enforceNativeDlls, locks, reportUnlisted: true);
            string? siderMismatch = string.IsNullOrWhiteSpace(siderExecutablePath)
                ? null
                : CheckSiderModules(root, siderExecutablePath, contentKeyId, policy, enforceNativeDlls, strictModules, locks);
            // Both checks run before this choice, so handles accepted by either are already in
            // locks even when the other one fails.
            mismatch = gameMismatch ?? siderMismatch;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            LogRuntime($"【{contentKeyId} 模块】本地模块校验失败：{exception.Message}。");
            // An IO, access or argument exception does not pass silently while enforcement is on:
            // it becomes a generic failure reason rather than a pass.
            if ((enforceNativeDlls || strictModules) && mismatch is null)
            {
                mismatch = "校验过程异常";
            }
        }

        // With both flags off, failures found above are ignored, although the handles the checks
        // added to locks stay there.
        if (!enforceNativeDlls && !strictModules)
        {
            return null;
        }

        if (mismatch is not null)
        {
            LogRuntime($"【{contentKeyId} 模块】本机模块校验未通过：{mismatch}。");
        }
        return mismatch;
    }

    // Open first, then hash the exact opened stream so the verdict cannot be swapped between check and load.
    private static (FileStream? Handle, string? Hash) OpenAndHash(string path)
    {
        FileStream? stream = null;
        try
        {
            // FileShare.Read lets other readers in but blocks writers for as long as this handle
            // lives. That is why accepted handles are kept in locks rather than closed.
            stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            // HashData reads the stream to its end, so the position is left at the end. Callers
            // use only the handle and its Length afterwards. Lowercase hex matches the lowercased
            // policy hashes under ordinal comparison.
            string hash = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
            return (stream, hash);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A failure in either the open or the hash releases the handle, so a (null, null)
            // result never leaks a file.
            stream?.Dispose();
            return (null, null);
        }
    }

    private static string? FindRuntimeInjectionVariable()
    {
        // Each entry is a variable name with an optional expected value. A null expected value
        // matches any non-blank value; otherwise the trimmed value must equal it exactly,
        // including case.
        foreach ((string name, string? expected) in RuntimeInjectionVariables)
        {
            string? value = Environment.GetEnvironmentVariable(name)?.Trim();
            if (!string.IsNullOrEmpty(value) && (expected is null || string.Equals(value, expected, StringComparison.Ordinal)))
            {
                // Returns only the first matching name in table order, not every match.
                return name;
            }
        }

        return null;
    }

    // Rejects the gate folder when a forbidden host file is present, and holds the gate's
    // config and deps manifest open once they have been read and accepted.
    private string? CheckGateHostFiles(string gateExePath, string contentKeyId, List<FileStream> locks)
    {
        string? gateDirectory = Path.GetDirectoryName(gateExePath);
        if (gateDirectory is null)
        {
            // A path with no directory part cannot be checked, so it is treated as a failure
            // rather than a pass.
            return "校验过程异常";
        }

        string gateName = Path.GetFileNameWithoutExtension(gateExePath);
        // The first forbidden file present, in table order, is the failure reason and stops the
        // check before any config is read.
        foreach (string fileName in ForbiddenGateHostFiles)
        {
            if (File.Exists(Path.Combine(gateDirectory, fileName)))
            {
                LogRuntime($"【{contentKeyId} 模块】检测到游戏目录中存在 {fileName}，无法加载。");
                RecordSecurityEvent("content.module.host_dirty", fileName);
                return fileName;
            }
        }

        string configName = gateName + ".config";
        (FileStream? configHandle, string? config) = OpenAndReadText(Path.Combine(gateDirectory, configName));
        // When the read fails there is no handle to release; the failure is returned as the file
        // name.
        if (configHandle is null || config is null)
        {
            LogRuntime($"【{contentKeyId} 模块】缺少或无法读取 {configName}，无法加载。");
            return configName;
        }
        string? configViolation = InspectGateRuntimeConfig(config);
        if (configViolation is not null)
        {
            // A rejected file's handle is closed here so that only accepted files stay locked.
            configHandle.Dispose();
            LogRuntime($"【{contentKeyId} 模块】{configName} 含非法条目（{configViolation}），无法加载。");
            RecordSecurityEvent("content.module.config_violation", $"{configName}:{configViolation}");
            return configName;
        }
        // The config stays locked even if the deps check below fails; the caller's locks list
        // holds it either way.
        locks.Add(configHandle);

        string depsName = gateName + ".deps.json";
        (FileStream? depsHandle, string? deps) = OpenAndReadText(Path.Combine(gateDirectory, depsName));
        if (depsHandle is null || deps is null)
        {
            LogRuntime($"【{contentKeyId} 模块】缺少或无法读取 {depsName}，无法加载。");
            return depsName;
        }
        // Example: gate "Launcher.exe" gives gateName "Launcher", so the files read are
        // "Launcher.config" and "Launcher.deps.json".
        string? violation = InspectGateDeps(deps, gateName);
        if (violation is not null)
        {
            depsHandle.Dispose();
            LogRuntime($"【{contentKeyId} 模块】{depsName} 含非法条目（{violation}），无法加载。");
            RecordSecurityEvent("content.module.config_violation", $"{depsName}:{violation}");
            return depsName;
        }
        locks.Add(depsHandle);

        LogRuntime($"【{contentKeyId} 模块】游戏目录引导装置已核对。");
        return null;
    }

    // The returned stream stays open so the file cannot be changed after it was read.
    private static (FileStream? Handle, string? Text) OpenAndReadText(string path)
    {
        try
        {
            // No using on the stream: it is returned open for the caller to lock. The reader is
            // created with leaveOpen so that disposing it does not close the stream.
            FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            using StreamReader reader = new(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true, bufferSize: 4096, leaveOpen: true);
            string text = reader.ReadToEnd();
            return (stream, text);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return (null, null);
        }
    }

    // The config must carry configProperties with the expected proxy setting; the returned value
    // names the violation for the log only.
    private static string? InspectGateRuntimeConfig(string json)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(json);
            // A config without a configProperties object fails, so an empty JSON object "{}" is
            // rejected.
            if (!document.RootElement.TryGetProperty("configProperties", out JsonElement properties) ||
                properties.ValueKind != JsonValueKind.Object)
            {
                return "配置缺少 configProperties";
            }

            // TieredPGO counts as a violation only when it is a non-empty array. A boolean or an
            // empty array passes.
            if (properties.TryGetProperty("System.Runtime.TieredPGO", out JsonElement pgo) &&
                pgo.ValueKind == JsonValueKind.Array && pgo.GetArrayLength() > 0)
            {
                return "System.Runtime.TieredPGO";
            }
            // Any System.GC.Server entry is rejected, whatever its value.
            if (properties.TryGetProperty("System.GC.Server", out _))
            {
                return "System.GC.Server";
            }
            // At least one of the two WinHttp proxy keys must be present; neither key's value is
            // checked.
            if (!properties.TryGetProperty("System.Net.Http.WinHttpHandler.UseProxy", out _) &&
                !properties.TryGetProperty("System.Net.Http.WinHttpHandler.ProxyUsePolicy", out _))
            {
                return "WinHttp 代理配置";
            }
            return null;
        }
        catch (JsonException)
        {
            // Malformed JSON is reported as a violation, so a corrupt file blocks loading instead
            // of passing.
            return "格式无效";
        }
    }

    // Every library in the deps manifest must be the gate itself; native or satellite payloads are rejected.
    private static string? InspectGateDeps(string json, string gateName)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(json);
            JsonElement root = document.RootElement;

            // If targets or libraries is missing or is not an object, that section is skipped, so
            // "{}" passes this check.
            if (root.TryGetProperty("targets", out JsonElement targets) && targets.ValueKind == JsonValueKind.Object)
            {
                foreach (JsonProperty target in targets.EnumerateObject())
                {
                    if (target.Value.ValueKind != JsonValueKind.Object)
                    {
                        continue;
                    }

                    foreach (JsonProperty library in target.Value.EnumerateObject())
                    {
                        // Example: with gateName "Launcher", the key "Launcher/1.0.0" passes,
                        // while "Newtonsoft.Json/13.0.1" is returned as the violation.
                        if (!IsGateLibraryName(library.Name, gateName))
                        {
                            return $"非引导装置依赖条目 {library.Name}";
                        }

                        if (library.Value.TryGetProperty("dependencies", out JsonElement dependencies) && dependencies.ValueKind == JsonValueKind.Object)
                        {
                            foreach (JsonProperty probe in dependencies.EnumerateObject())
                            {
                                // The only dependency allowed is the gate's own DLL;
                                // "Launcher.dll" passes for gate "Launcher", and any other name
                                // fails.
                                if (!string.Equals(probe.Name, gateName + ".dll", StringComparison.OrdinalIgnoreCase))
                                {
                                    return $"非自身 native 依赖声明 {probe.Name}";
                                }
                            }
                        }

                        // A native section fails only when it has at least one entry; an empty
                        // object is allowed.
                        if (library.Value.TryGetProperty("native", out JsonElement nativeLibraries) &&
                            nativeLibraries.ValueKind == JsonValueKind.Object &&
                            nativeLibraries.EnumerateObject().Any())
                        {
                            return "引用 DLL 日志映射依赖";
                        }

                        // The same rule applies to resources: only a non-empty object is a
                        // violation.
                        if (library.Value.TryGetProperty("resources", out JsonElement resources) &&
                            resources.ValueKind == JsonValueKind.Object &&
                            resources.EnumerateObject().Any())
                        {
                            return "指定卫星资源程序集";
                        }
                    }
                }
            }

            // The top-level list names the host libraries; dependency edges are under targets.
            if (root.TryGetProperty("libraries", out JsonElement libraries) && libraries.ValueKind == JsonValueKind.Object)
            {
                foreach (JsonProperty library in libraries.EnumerateObject())
                {
                    if (!IsGateLibraryName(library.Name, gateName))
                    {
                        return $"非引导装置库条目 {library.Name}";
                    }
                }
            }

            return null;
        }
        catch (JsonException)
        {
            return "格式无效";
        }
    }

    // The library name may carry a version suffix.
    private static bool IsGateLibraryName(string key, string gateName)
    {
        int slash = key.IndexOf('/');
        // Cuts at the first slash only, so "Launcher/1.0/x" compares "Launcher". A key without a
        // slash is compared whole, ignoring case.
        string name = slash < 0 ? key : key[..slash];
        return string.Equals(name, gateName, StringComparison.OrdinalIgnoreCase);
    }

    // Game folder DLLs and JARs are checked against the policy's SHA-256 list. Unlisted files are
    // reported, and refused only when enforcement is on.
    private string? CheckGameFolderDlls(string root, string mainExecutablePath, string contentKeyId, ContentProtectionPolicy? policy, bool enforce, List<FileStream> locks, bool reportUnlisted = true)
    {
        // A missing game directory returns null, which means pass, whatever the enforcement
        // setting.
        string? gameDirectory = Path.GetDirectoryName(Path.GetFullPath(Path.Combine(root, mainExecutablePath)));
        if (gameDirectory is null || !Directory.Exists(gameDirectory))
        {
            return null;
        }

        // A null policy or list gives an empty set, so every hash that is not on the trusted sider
        // list counts as unlisted.
        HashSet<string> allowedHashes = new(policy?.AllowedGameDlls ?? [], StringComparer.OrdinalIgnoreCase);

        List<string> inspected = [];
        inspected.AddRange(Directory.EnumerateFiles(gameDirectory, "*.dll", SearchOption.TopDirectoryOnly));
        inspected.AddRange(Directory.EnumerateFiles(gameDirectory, "*.jar", SearchOption.TopDirectoryOnly));
        // Only these two subfolders are searched recursively; other subfolders of the game
        // directory are not inspected.
        foreach (string subDir in new[] { "AndroidAppImpl", "AndroidApp" })
        {
            string subPath = Path.Combine(gameDirectory, subDir);
            if (Directory.Exists(subPath))
            {
                inspected.AddRange(Directory.EnumerateFiles(subPath, "*.dll", SearchOption.AllDirectories));
                inspected.AddRange(Directory.EnumerateFiles(subPath, "*.jar", SearchOption.AllDirectories));
            }
        }

        string? firstFailure = null;
        foreach (string dllPath in inspected)
        {
            string relative = Path.GetRelativePath(gameDirectory, dllPath);
            (FileStream? dllHandle, string? sha256) = OpenAndHash(dllPath);
            if (dllHandle is null || sha256 is null)
            {
                LogRuntime($"【{contentKeyId} 模块】{relative} 无法打开，完整性未知。");
                if (enforce)
                {
                    // ??= keeps the first failing path while the loop still logs and reports every
                    // later file.
                    firstFailure ??= relative;
                }
                continue;
            }

            // Files on the trusted sider list are skipped with no log or event, and their handles
            // are released rather than locked.
            if (TrustedSiderDllSha256Hex.Contains(sha256))
            {
                dllHandle.Dispose();
                continue;
            }

            bool allowed = allowedHashes.Contains(sha256);
            bool hijackShape = SearchOrderHijackDllNames.Contains(Path.GetFileName(dllPath));
            // Logs every non-trusted file with its size, hash, hijack-name flag and listed flag,
            // whatever the enforcement setting.
            LogRuntime($"【{contentKeyId} 模块】{relative}（{dllHandle.Length} 字节）。SHA-256：{sha256}；劫持形态：{(hijackShape ? "是" : "否")}；已登记：{(allowed ? "是" : "否")}");
            if (!allowed)
            {
                // A file with a hijack-prone name is always reported when it is unlisted. Other
                // unlisted files are reported only when reportUnlisted is set, and the shown
                // caller always sets it.
                if (hijackShape || reportUnlisted)
                {
                    RecordSecurityEvent(hijackShape ? "content.module.search_order_hijack" : "content.module.dll_unlisted", relative, sha256);
                }
                if (enforce)
                {
                    firstFailure ??= relative;
                }
            }
            // Listed files are locked only under enforcement. Otherwise the handle is closed,
            // since nothing depends on the file staying the same.
            if (enforce && allowed)
            {
                locks.Add(dllHandle);
            }
            else
            {
                dllHandle.Dispose();
            }
        }
        return firstFailure;
    }

    private string? CheckSiderModules(string root, string siderExecutablePath, string contentKeyId, ContentProtectionPolicy? policy, bool enforceDll, bool enforceLua, List<FileStream> locks)
    {
        // Example: "Scripts/Main.LUA" becomes "scripts\main.lua", so policy paths and on-disk
        // paths compare the same whatever their separator or case.
        static string Normalize(string path) => path.Replace('/', '\\').TrimStart('\\').ToLowerInvariant();
        string? siderDirectory = Path.GetDirectoryName(Path.GetFullPath(Path.Combine(root, siderExecutablePath)));
        if (siderDirectory is null)
        {
            return null;
        }

        // Without the fixed module subfolder there is nothing to check and the result is a pass.
        string siderFolder = Path.Combine(siderDirectory, "正版模组");
        if (!Directory.Exists(siderFolder))
        {
            return null;
        }

        Dictionary<string, string> expectedModules = new(StringComparer.OrdinalIgnoreCase);
        foreach (ContentProtectionModule module in policy?.Modules ?? [])
        {
            // Entries with a blank path or a hash not exactly 64 characters long are dropped. If
            // two entries normalize to the same path, the later one wins.
            if (!string.IsNullOrWhiteSpace(module.Path) && module.Sha256 is { Length: 64 })
            {
                expectedModules[Normalize(module.Path)] = module.Sha256.ToLowerInvariant();
            }
        }

        IEnumerable<string> files = Directory.EnumerateFiles(siderFolder, "*.lua", SearchOption.AllDirectories)
            .Concat(Directory.EnumerateFiles(siderFolder, "*.dll", SearchOption.AllDirectories));
        int passed = 0;
        int undeclared = 0;
        int mismatch = 0;
        string? firstFailure = null;
        foreach (string file in files)
        {
            string relative = Normalize(Path.GetRelativePath(siderFolder, file));
            bool dll = relative.EndsWith(".dll", StringComparison.Ordinal);
            (FileStream? handle, string? sha256) = OpenAndHash(file);
            if (handle is null || sha256 is null)
            {
                // An unreadable DLL fails under DLL enforcement. An unreadable Lua file fails only
                // when the policy declares it and Lua enforcement is on.
                if (((dll && enforceDll) || (!dll && enforceLua && expectedModules.ContainsKey(relative))) && firstFailure is null)
                {
                    firstFailure = relative;
                }
                continue;
            }

            bool moduleAccepted = false;
            bool moduleUnknown = false;
            // An undeclared file leaves both flags false. It still blocks a DLL under enforcement,
            // but it never blocks a Lua script.
            if (!expectedModules.TryGetValue(relative, out string? expected))
            {
                undeclared++;
                string mode = dll ? (enforceDll ? " / DLL 模块，已阻断" : " / DLL 模块，本次继续运行") : " / 脚本模块，本次继续运行";
                LogRuntime($"【{contentKeyId} 模块】{relative} 系统完整性 {sha256}{mode}。");
                RecordSecurityEvent(dll ? "content.module.unknown_dll" : "content.module.unknown_lua", relative, sha256);
            }
            else if (!string.Equals(expected, sha256, StringComparison.Ordinal))
            {
                mismatch++;
                // moduleUnknown is set only on a hash mismatch, so declared-but-changed Lua
                // scripts are the only Lua files that fail the check.
                moduleUnknown = true;
                LogRuntime($"【{contentKeyId} 模块】{relative} 系统完整性 {sha256}，与已知完整性不一致：{expected}");
                RecordSecurityEvent("content.module.hash_mismatch", relative, sha256);
            }
            else
            {
                passed++;
                moduleAccepted = true;
            }

            // Example: with enforceDll on and enforceLua off, an undeclared "x.dll" becomes the
            // failure and a mismatched "y.lua" does not.
            if (((dll && enforceDll && !moduleAccepted) || (!dll && enforceLua && moduleUnknown)) && firstFailure is null)
            {
                firstFailure = relative;
            }
            // Matching modules are locked only when their kind is enforced; every other handle is
            // closed here.
            if (((dll && enforceDll) || (!dll && enforceLua)) && moduleAccepted)
            {
                locks.Add(handle);
            }
            else
            {
                handle.Dispose();
            }
        }

        // Strict is read from the policy, not from enforceLua, so a null policy logs 1 through the
        // same default as the caller.
        LogRuntime($"【{contentKeyId} 模块】本地模块校验完成。Strict：{((policy?.StrictModules ?? true) ? 1 : 0)}；DLL 阻断：{(enforceDll ? 1 : 0)}；Lua 阻断：{(enforceLua ? 1 : 0)}；已知完整性 {expectedModules.Count}；匹配 {passed}；未登记 {undeclared}；不一致 {mismatch}");
        return firstFailure;
    }

    private string BuildContentProtectionPolicy(string contentKeyId, ContentProtectionPolicy? policy)
    {
        StringBuilder builder = new();
        // Lines are "keyword value" pairs terminated by "end". The header and content key id come
        // first, so any change here changes the format the consumer parses.
        builder.Append("RenriDex content protection v3\n").Append(contentKeyId).Append('\n');

        if (policy is null)
        {
            LogRuntime("【台账】运行时没有收到内容策略：" + contentKeyId + "。");
            // A null policy still produces a valid block: the header, "legacy false" and the
            // terminator.
            builder.Append("legacy false\n");
            AppendPolicyTerminator(builder);
            return builder.ToString();
        }

        builder.Append("strictModules ").Append(policy.StrictModules ? '1' : '0').Append('\n');
        foreach (string marker in policy.FolderMarkers)
        {
            // Values that are blank or contain CR or LF are dropped silently, so one value can
            // never break into extra lines of the block.
            if (IsPolicyLineSafe(marker))
            {
                builder.Append("folderMarker ").Append(marker).Append('\n');
            }
        }

        foreach (string exactPath in policy.ExactPaths)
        {
            if (IsPolicyLineSafe(exactPath))
            {
                builder.Append("exactPath ").Append(exactPath).Append('\n');
            }
        }

        foreach (string excludedPath in policy.ExcludedPaths)
        {
            if (IsPolicyLineSafe(excludedPath))
            {
                builder.Append("excludedPath ").Append(excludedPath).Append('\n');
            }
        }

        if (policy.GateFiles is not null)
        {
            foreach (string gateFile in policy.GateFiles)
            {
                if (IsPolicyLineSafe(gateFile))
                {
                    builder.Append("gateFile ").Append(gateFile).Append('\n');
                }
            }
        }

        foreach (ContentProtectionModule module in policy.Modules)
        {
            string? tier = module.Tier?.Trim().ToLowerInvariant();
            // Only the tiers integrity and guaranteed, after trimming and lowercasing, are kept. A
            // null or any other tier is logged and dropped.
            if (tier is not ("integrity" or "guaranteed"))
            {
                LogRuntime($"【{contentKeyId} 台账】丢弃无效或不信任的内容模块引用：{module.Path}（策略值：{module.Tier}）。");
            }
            else if (module.Sha256 is not { Length: 64 } || !module.Sha256.All(Uri.IsHexDigit))
            {
                LogRuntime($"【{contentKeyId} 台账】丢弃完整性值无效的内容模块引用：{module.Path}。");
            }
            else if (!IsPolicyLineSafe(module.Path))
            {
                LogRuntime($"【{contentKeyId} 台账】丢弃路径无效的内容模块引用：{module.Path}。");
            }
            else
            {
                builder.Append("module ").Append(tier).Append(' ').Append(module.Sha256.ToLowerInvariant()).Append(' ').Append(module.Path).Append('\n');
            }
        }

        if (policy.Watermark is ContentWatermark watermark)
        {
            int writes = 0;
            foreach (string site in watermark.Sites)
            {
                // Splits into at most three parts, so "128 8 label text" gives offset 128, length
                // 8 and "label text".
                string[] parts = site.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
                // The offset must be zero or more and the length between 1 and 64; "128 65 x" is
                // logged and dropped.
                if (parts.Length == 3 &&
                    long.TryParse(parts[0], out long offset) && offset >= 0 &&
                    int.TryParse(parts[1], out int length) && length is >= 1 and <= 64 &&
                    IsPolicyLineSafe(parts[2]))
                {
                    builder.Append("watermark ").Append(offset).Append(' ').Append(length).Append(' ').Append(parts[2]).Append('\n');
                    writes++;
                }
                else
                {
                    LogRuntime($"【{contentKeyId} 端证】丢弃非法默认印记位置：{site}。");
                }
            }

            // The code line is written only if at least one site was accepted, so a code never
            // appears without a site.
            if (writes > 0)
            {
                builder.Append("watermarkCode ").Append(watermark.Code).Append('\n');
            }
        }

        AppendPolicyTerminator(builder);
        return builder.ToString();
    }

    private static void AppendPolicyTerminator(StringBuilder builder) => builder.Append("end\n");

    /// <summary>
    /// Whitespace-only values count as unsafe, as well as values containing CR or LF.
    /// </summary>
    private static bool IsPolicyLineSafe(string value) => !string.IsNullOrWhiteSpace(value) && !value.Contains('\n') && !value.Contains('\r');

    // Whether the file identity differs from the one remembered at the last launch.
    private bool IsFirstLaunchAfterSiderChange(FileStream integrityHandle, IntegrityTarget integrity)
    {
        // The identity is artifact, size and last write time read through the open handle. The
        // time is formatted with the current culture, so a culture change also counts as a change.
        string identity = $"{integrity.Artifact}:{integrityHandle.Length}:{File.GetLastWriteTimeUtc(integrityHandle.SafeFileHandle)}";
        string markerPath = SiderLaunchMarkerPath(integrity.Artifact);
        try
        {
            // Only an exact ordinal match with the stored marker counts as an earlier launch; a
            // missing or different marker returns true.
            if (File.Exists(markerPath) && string.Equals(File.ReadAllText(markerPath).Trim(), identity, StringComparison.Ordinal))
            {
                return false;
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // An unreadable marker is not evidence of a prior launch; ask again.
        }

        return true;
    }

    private void RememberSiderLaunch(FileStream integrityHandle, IntegrityTarget integrity)
    {
        try
        {
            // Must build the identity string exactly as IsFirstLaunchAfterSiderChange does, or the
            // saved marker would never match.
            string identity = $"{integrity.Artifact}:{integrityHandle.Length}:{File.GetLastWriteTimeUtc(integrityHandle.SafeFileHandle)}";
            string markerPath = SiderLaunchMarkerPath(integrity.Artifact);
            // The directory is created first so that writing the first marker does not fail on a
            // fresh profile.
            Directory.CreateDirectory(Path.GetDirectoryName(markerPath)!);
            File.WriteAllText(markerPath, identity);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Not remembering only means the notice is shown again.
        }
    }

    private static string SiderLaunchMarkerPath(string artifact)
    {
        // Every character that is not a letter or digit becomes '_', so "sider.dll" becomes
        // "sider_dll". Names that differ only in such characters share one marker.
        string safeName = string.Concat(artifact.Select(ch => char.IsLetterOrDigit(ch) ? ch : '_'));
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Auth.AppIdentity.Manufacturer, "SiderDll_" + safeName + ".launch");
    }
}
