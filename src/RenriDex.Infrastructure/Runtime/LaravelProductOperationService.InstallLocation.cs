/*
 * Works out where a product's install folder and temporary download folder live, and reconciles
 * each license's saved runtime state with what is actually on disk. Setting a drive or a download
 * folder checks the path, may adopt an installation already present by writing a marker, saves the
 * new state, and drops that license's cached storage usage so it is measured again. The
 * GetLocalState overloads read the state kept in _states, keyed by access id and guarded by
 * _stateLock, then correct it against evidence on disk or in the active download queue before
 * returning it. Most corrections are saved; some are only reported.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using RenriDex.Core.Contracts;
using RenriDex.Core.Models;

namespace RenriDex.Infrastructure.Runtime;

public sealed partial class LaravelProductOperationService : IProductOperationService, IProductUpdateService, IDownloadService, IDisposable
{
    /// <summary>
    /// Uses the override when it is not blank; otherwise the folder is InternalFolder under
    /// InstallDirectory. For example, with install directory "D:\RenriDex\App" and no override, the
    /// result is "D:\RenriDex\App" combined with InternalFolder.
    /// </summary>
    private static string GetDownloadRoot(ProductRuntimeState state)
        => string.IsNullOrWhiteSpace(state.DownloadDirectoryOverride) ? Path.Combine(state.InstallDirectory, InternalFolder) : state.DownloadDirectoryOverride!;

    /// <summary>
    /// The install directory is resolved before the lock is taken. If a state exists, the `with`
    /// copy puts that directory into it so the override rule applies to the current path without
    /// changing the stored state. With no state, the default internal folder is returned.
    /// </summary>
    public string GetDownloadRoot(ProductDetails product)
    {
        var installDirectory = GetInstallDirectory(product);
        lock (_stateLock)
        {
            if (_states.TryGetValue(RequireManifest(product).AccessId, out var state))
            {
                return GetDownloadRoot(state with { InstallDirectory = installDirectory });
            }
        }

        return Path.Combine(installDirectory, InternalFolder);
    }

    /// <summary>
    /// Returns null when there is no manifest, where RequireManifest would be used elsewhere to
    /// demand one.
    /// </summary>
    public string? GetDownloadDirectoryOverride(ProductDetails product)
    {
        var manifest = product.Manifest;
        if (manifest is null)
        {
            return null;
        }

        lock (_stateLock)
        {
            return _states.TryGetValue(manifest.AccessId, out var state) ? state.DownloadDirectoryOverride : null;
        }
    }

    /// <summary>
    /// A null or blank directory leaves normalized null, which clears the override and goes back to
    /// the default folder under the install directory.
    /// </summary>
    public void SetDownloadDirectory(ProductDetails product, string? directory)
    {
        var state = GetOrCreateState(product);
        string? normalized = null;
        if (!string.IsNullOrWhiteSpace(directory))
        {
            // Trims the input and makes it absolute so later containment checks compare full
            // paths.
            normalized = Path.GetFullPath(directory.Trim());
            var root = Path.GetPathRoot(normalized);
            if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
            {
                throw new DirectoryNotFoundException("پوشهٔ انتخاب‌شده برای فایل‌های موقت در دسترس نیست.");
            }

            // Rejects any folder at or inside the install directory except the default internal
            // folder itself. For example, "<install>\Data" fails, but "<install>" combined with
            // InternalFolder is accepted.
            if (!string.IsNullOrWhiteSpace(state.InstallDirectory)
                && IsSameOrInside(normalized, state.InstallDirectory)
                && !string.Equals(normalized, Path.Combine(state.InstallDirectory, InternalFolder), StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("پوشه‌ای بیرون از پوشهٔ نصب این محصول انتخاب کنید.");
            }

            // The folder is created before the state is saved, so the stored override points to a
            // folder that exists.
            Directory.CreateDirectory(normalized);
        }

        SaveState(state with { DownloadDirectoryOverride = normalized, UpdatedAt = DateTimeOffset.UtcNow });
        LogRuntime($"Pasta temporária da licença {state.AccessId} definida para {normalized ?? "padrão da instalação"}.");
        // The cached usage for this license describes the old folder, so it is removed and the
        // cache is saved again while the lock is held.
        lock (_stateLock)
        {
            _storageUsageCache.Remove(state.AccessId);
            SaveStorageUsageCacheUnsafe();
        }
    }

    public Task<IReadOnlyList<DirectDownloadLink>> GetDirectDownloadLinksAsync(ProductDetails product, CancellationToken cancellationToken = default)
        => PlanProductDownloadLinksAsync(product, cancellationToken);

    /// <summary>
    /// Both paths get exactly one trailing separator before the prefix test, so "D:\Games2" is not
    /// treated as inside "D:\Games": "D:\Games2\" does not start with "D:\Games\". A path equal to
    /// the directory counts as inside. The comparison ignores case.
    /// </summary>
    private static bool IsSameOrInside(string candidate, string directory)
    {
        var fullPath = Path.GetFullPath(candidate).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var root = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// True only with a valid entitlement, a manifest, a stored install directory and an existing
    /// drive root. The install folder itself does not need to exist.
    /// </summary>
    public bool HasInstallLocation(ProductDetails product)
    {
        if (!HasValidEntitlement(product))
        {
            return false;
        }

        var manifest = product.Manifest;
        if (manifest is null)
        {
            return false;
        }

        lock (_stateLock)
        {
            if (!_states.TryGetValue(manifest.AccessId, out var state) || string.IsNullOrWhiteSpace(state.InstallDirectory))
            {
                return false;
            }

            var root = Path.GetPathRoot(state.InstallDirectory);
            return !string.IsNullOrWhiteSpace(root) && Directory.Exists(root);
        }
    }

    /// <summary>
    /// On Windows only the drive root of the chosen path is kept. For example, "E:\Some\Folder"
    /// becomes "E:\". On other systems the full path is used as the base.
    /// </summary>
    public void SetInstallDrive(ProductDetails product, string driveRoot)
    {
        var manifest = RequireManifest(product);
        ValidateInstallFolder(manifest.InstallFolderName);
        var normalizedRoot = OperatingSystem.IsWindows() ? Path.GetPathRoot(Path.GetFullPath(driveRoot)) : Path.GetFullPath(driveRoot);
        if (string.IsNullOrWhiteSpace(normalizedRoot) || !Directory.Exists(normalizedRoot))
        {
            throw new DirectoryNotFoundException("درایو انتخاب‌شده در دسترس نیست.");
        }

        // The install directory is always base/RenriDexFolder/InstallFolderName, so two drives
        // give two different folders for the same product.
        var installDirectory = Path.Combine(normalizedRoot, RenriDexFolder, manifest.InstallFolderName);
        var state = GetOrCreateState(product);
        // Counts as a change only when an earlier directory was set and differs, ignoring case.
        // The first selection does not reset progress.
        var installDirectoryChanged = !string.IsNullOrWhiteSpace(state.InstallDirectory)
            && !string.Equals(state.InstallDirectory, installDirectory, StringComparison.OrdinalIgnoreCase);
        var downloadDirectoryOverride = state.DownloadDirectoryOverride;
        // When the product moves and no override is set, the old default download folder would be
        // left behind. If it holds top-level files and is not inside the new install directory, it
        // becomes the override so pending downloads keep their location.
        if (installDirectoryChanged && string.IsNullOrWhiteSpace(downloadDirectoryOverride))
        {
            try
            {
                var currentDownloadRoot = GetDownloadRoot(state);
                if (Directory.Exists(currentDownloadRoot)
                    && Directory.EnumerateFiles(currentDownloadRoot, "*", SearchOption.TopDirectoryOnly).Any()
                    && !IsSameOrInside(currentDownloadRoot, installDirectory))
                {
                    downloadDirectoryOverride = currentDownloadRoot;
                    LogRuntime($"Produto {manifest.InstallFolderName}: o diretório de instalação foi alterado para {installDirectory} e os downloads pendentes serão preservados em {currentDownloadRoot}.");
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
            {
            }
        }

        // Adoption is checked before saving, so the new state can go straight to Installed.
        // Otherwise a move resets the product to Available with zero downloaded bytes. Without a
        // move the previous state and bytes are kept.
        var adopted = TryAdoptExistingInstallation(product, manifest, installDirectory);
        var updated = state with
        {
            InstallDrive = normalizedRoot,
            InstallDirectory = installDirectory,
            DownloadDirectoryOverride = downloadDirectoryOverride,
            State = adopted ? ProductLocalState.Installed : (installDirectoryChanged ? ProductLocalState.Available : state.State),
            DownloadedBytes = installDirectoryChanged && !adopted ? 0 : state.DownloadedBytes,
            CurrentFile = installDirectoryChanged || adopted ? "Aguardando instalação." : state.CurrentFile,
            Error = adopted ? null : state.Error,
            UpdatedAt = DateTimeOffset.UtcNow
        };
        SaveState(updated);
        if (adopted)
        {
            LogRuntime($"Produto {manifest.InstallFolderName} reconhecido na pasta existente {installDirectory}.");
        }

        // Storage usage is only recomputed when the install directory really changed.
        if (installDirectoryChanged)
        {
            lock (_stateLock)
            {
                _storageUsageCache.Remove(manifest.AccessId);
                SaveStorageUsageCacheUnsafe();
            }
        }
    }

    /// <summary>
    /// Returns true when the folder already has an installed payload. Otherwise it looks for the
    /// manifest's main executable under the folder and, if found and no marker exists yet, writes a
    /// marker with source "local" and treats the folder as installed. A marker that is present
    /// while the payload check failed yields false.
    /// </summary>
    private bool TryAdoptExistingInstallation(ProductDetails product, ProductManifest manifest, string installDirectory)
    {
        try
        {
            if (!Directory.Exists(installDirectory))
            {
                return false;
            }

            if (HasInstalledPayload(installDirectory))
            {
                return true;
            }

            var relativeExecutable = manifest.Launch.MainExecutablePath;
            if (string.IsNullOrWhiteSpace(relativeExecutable))
            {
                return false;
            }

            // The resolved executable must stay under the root with a trailing separator. A
            // relative path that climbs out with ".." therefore fails the check.
            var rootFullPath = Path.GetFullPath(installDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var locatedExecutable = Path.GetFullPath(Path.Combine(rootFullPath, relativeExecutable));
            if (!locatedExecutable.StartsWith(rootFullPath, StringComparison.OrdinalIgnoreCase) || !File.Exists(locatedExecutable))
            {
                return false;
            }

            if (File.Exists(Path.Combine(installDirectory, InstallMarkerFileName)))
            {
                return false;
            }

            var marker = new InstallMarker(manifest.ManifestId, "local", DateTimeOffset.UtcNow);
            File.WriteAllText(Path.Combine(installDirectory, InstallMarkerFileName), JsonSerializer.Serialize(marker, _json));
            LogRuntime($"Produto {manifest.InstallFolderName}: executável {relativeExecutable} detectado. Instalação existente reconhecida em {installDirectory}.");
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            LogRuntime($"Falha ao verificar instalação existente em {installDirectory}: {exception.Message}.");
            return false;
        }
    }

    /// <summary>
    /// Needs an install directory. It resets to Downloaded with the full manifest size when the
    /// complete package is still present, otherwise to Available with zero bytes, and clears any
    /// error.
    /// </summary>
    public void PrepareReinstall(ProductDetails product)
    {
        var manifest = RequireManifest(product);
        var state = GetOrCreateState(product);
        if (string.IsNullOrWhiteSpace(state.InstallDirectory)) throw new InvalidOperationException("ابتدا درایو نصب را انتخاب کنید.");
        var hasCompletePackage = HasCompleteDownloadedPackage(manifest, state);
        SaveState(state with
        {
            State = hasCompletePackage ? ProductLocalState.Downloaded : ProductLocalState.Available,
            DownloadedBytes = hasCompletePackage ? manifest.TotalSizeBytes : 0,
            TotalBytes = manifest.TotalSizeBytes,
            CurrentFile = "Aguardando download.",
            Error = null,
            UpdatedAt = DateTimeOffset.UtcNow
        });
    }

    /// <summary>
    /// Both checks below require an install location before testing the payload, so a product with
    /// no chosen drive is never reported as installed.
    /// </summary>
    public bool IsInstalled(ProductDetails product)
    {
        if (!HasValidEntitlement(product) || product.Manifest is null || !HasInstallLocation(product))
        {
            return false;
        }

        return HasInstalledPayload(product, GetInstallDirectory(product));
    }

    public bool HasBaseInstallation(ProductDetails product)
    {
        if (!HasValidEntitlement(product) || product.Manifest is null || !HasInstallLocation(product))
        {
            return false;
        }

        var installDirectory = GetInstallDirectory(product);
        return HasInstalledPayload(product, installDirectory);
    }

    /// <summary>
    /// The checks run in order and the first match decides the result. Most of them save a
    /// corrected state before returning.
    /// </summary>
    public ProductLocalState GetLocalState(ProductDetails product)
    {
        if (!HasValidEntitlement(product))
        {
            return ProductLocalState.Blocked;
        }

        var manifest = product.Manifest;
        if (manifest is null)
        {
            return product.Summary.State;
        }

        ProductRuntimeState? state;
        lock (_stateLock)
        {
            _states.TryGetValue(manifest.AccessId, out state);
        }

        if (state is null)
        {
            return ProductLocalState.Available;
        }

        // Installed is listed here so that a leftover complete package never demotes an installed
        // product to Downloaded.
        var interruptedStates = new[] { ProductLocalState.Downloading, ProductLocalState.Processing, ProductLocalState.Installed };
        if (!interruptedStates.Contains(state.State) && HasCompleteDownloadedPackage(manifest, state))
        {
            SaveState(state with
            {
                State = ProductLocalState.Downloaded,
                DownloadedBytes = manifest.TotalSizeBytes,
                TotalBytes = manifest.TotalSizeBytes,
                CurrentFile = "Aguardando download.",
                BytesPerSecond = 0,
                Error = null,
                UpdatedAt = DateTimeOffset.UtcNow
            });
            return ProductLocalState.Downloaded;
        }

        var activeStates = new[] { ProductLocalState.Downloading, ProductLocalState.Processing };
        // An installed payload on disk wins over any stored state other than an active download or
        // processing step.
        if (!activeStates.Contains(state.State) && HasInstallLocation(product) && HasInstalledPayload(GetInstallDirectory(product)))
        {
            if (state.State != ProductLocalState.Installed)
            {
                SaveState(state with
                {
                    State = ProductLocalState.Installed,
                    CurrentFile = "Aguardando download.",
                    BytesPerSecond = 0,
                    Error = null,
                    UpdatedAt = DateTimeOffset.UtcNow
                });
            }

            return ProductLocalState.Installed;
        }

        // Stored as Installed but failing IsInstalled. If the drive is missing the state is kept
        // as Installed, because it cannot be checked; otherwise the product falls back to
        // Downloaded or Available.
        if (state.State == ProductLocalState.Installed
            && !IsInstalled(product))
        {
            var installRoot = state.InstallDirectory ?? "não definido";
            var driveRoot = string.IsNullOrWhiteSpace(installRoot) ? null : Path.GetPathRoot(installRoot);
            if (!string.IsNullOrWhiteSpace(driveRoot) && !Directory.Exists(driveRoot))
            {
                LogRuntimeThrottled("install-marker-drive-unavailable", $"A instalação não pôde ser validada porque a unidade não está disponível: {installRoot}.");
                return ProductLocalState.Installed;
            }

            if (Directory.Exists(installRoot) && File.Exists(Path.Combine(installRoot, InstallMarkerFileName)))
            {
                LogRuntimeThrottled("install-marker-incomplete", $"A instalação está marcada como concluída, mas os arquivos principais ainda não foram encontrados em {installRoot}.");
            }

            LogRuntime($"Instalação de {installRoot} não encontrada: pasta existe={Directory.Exists(installRoot)}, marcador existe={File.Exists(Path.Combine(installRoot, InstallMarkerFileName))}");

            var localState = HasCompleteDownloadedPackage(manifest, state)
                ? ProductLocalState.Downloaded
                : ProductLocalState.Available;
            SaveState(state with
            {
                State = localState,
                DownloadedBytes = localState == ProductLocalState.Downloaded ? manifest.TotalSizeBytes : 0,
                CurrentFile = "Aguardando instalação.",
                Error = "A pasta selecionada precisa ter o nome do diretório definido no produto.",
                UpdatedAt = DateTimeOffset.UtcNow
            });
            return localState;
        }

        // A Downloaded state whose package files are no longer complete returns to Available with
        // zero bytes.
        if (state.State == ProductLocalState.Downloaded
            && !HasCompleteDownloadedPackage(manifest, state))
        {
            SaveState(state with
            {
                State = ProductLocalState.Available,
                DownloadedBytes = 0,
                CurrentFile = "Aguardando download.",
                UpdatedAt = DateTimeOffset.UtcNow
            });
            return ProductLocalState.Available;
        }

        // Available with bytes already in the download folder becomes Paused, so the download can
        // resume. With zero bytes the method falls through and returns Available.
        if (state.State == ProductLocalState.Available)
        {
            var partialBytes = string.IsNullOrWhiteSpace(state.InstallDirectory)
                ? 0L
                : CalculateExistingDownloadBytes(GetDownloadRoot(state), manifest.Files);
            if (partialBytes > 0)
            {
                SaveState(state with
                {
                    State = ProductLocalState.Paused,
                    DownloadedBytes = partialBytes,
                    TotalBytes = manifest.TotalSizeBytes,
                    BytesPerSecond = 0,
                    UpdatedAt = DateTimeOffset.UtcNow
                });
                return ProductLocalState.Paused;
            }
        }

        // For Downloading or Paused, progress is measured again from disk when an install
        // directory exists. An active queue operation keeps the Downloading status, updated only
        // in memory; otherwise the state is saved as Paused only if the status, bytes or speed
        // differ.
        var resumableStates = new[] { ProductLocalState.Downloading, ProductLocalState.Paused };
        if (resumableStates.Contains(state.State))
        {
            var resumableBytes = string.IsNullOrWhiteSpace(state.InstallDirectory)
                ? state.DownloadedBytes
                : CalculateExistingDownloadBytes(GetDownloadRoot(state), manifest.Files);
            lock (_stateLock)
            {
                if (_activeQueueOperations.ContainsKey(state.AccessId))
                {
                    if (resumableBytes != state.DownloadedBytes)
                    {
                        UpdateStateInMemory(state.AccessId, ProductLocalState.Downloading, resumableBytes, manifest.TotalSizeBytes, state.CurrentFile, state.BytesPerSecond, state.Error);
                    }

                    return ProductLocalState.Downloading;
                }
            }

            if (state.State != ProductLocalState.Paused
                || resumableBytes != state.DownloadedBytes
                || state.BytesPerSecond != 0)
            {
                SaveState(state with
                {
                    State = ProductLocalState.Paused,
                    DownloadedBytes = resumableBytes,
                    BytesPerSecond = 0,
                    UpdatedAt = DateTimeOffset.UtcNow
                });
            }
            return ProductLocalState.Paused;
        }
        return state.State;
    }

    /// <summary>
    /// Works only from stored state while the lock is held, so it uses SaveStateUnsafe. It picks
    /// the most recently updated state for the access id and reports Blocked when there is no
    /// positive id.
    /// </summary>
    public ProductLocalState GetLocalState(ProductSummary product)
    {
        if (product.AccessId is not > 0 || product.State == ProductLocalState.Blocked)
        {
            return ProductLocalState.Blocked;
        }

        lock (_stateLock)
        {
            var state = _states.Values
                .Where(candidate => candidate.AccessId == product.AccessId)
                .OrderByDescending(candidate => candidate.UpdatedAt)
                .FirstOrDefault();
            if (state is null)
            {
                return ProductLocalState.Available;
            }

            // Unlike the other overload, Installed is not excluded here, so a found payload always
            // confirms Installed.
            var interruptedStates = new[] { ProductLocalState.Downloading, ProductLocalState.Processing };
            if (!interruptedStates.Contains(state.State) && HasInstalledPayload(state.InstallDirectory))
            {
                if (state.State != ProductLocalState.Installed)
                {
                    SaveStateUnsafe(state with
                    {
                        State = ProductLocalState.Installed,
                        CurrentFile = "Aguardando download.",
                        BytesPerSecond = 0,
                        Error = null,
                        UpdatedAt = DateTimeOffset.UtcNow
                    });
                }

                return ProductLocalState.Installed;
            }

            if (state.State == ProductLocalState.Installed && !HasInstalledPayload(state.InstallDirectory))
            {
                // Falls back to Downloaded only when the recorded total is positive and fully
                // reached. For example, 500 of 500 bytes gives Downloaded with 500 bytes, while a
                // total of 0 gives Available with 0 bytes.
                var fallbackState = state.TotalBytes > 0 && state.DownloadedBytes >= state.TotalBytes
                    ? ProductLocalState.Downloaded
                    : ProductLocalState.Available;
                SaveStateUnsafe(state with
                {
                    State = fallbackState,
                    DownloadedBytes = fallbackState == ProductLocalState.Downloaded ? state.TotalBytes : 0,
                    CurrentFile = "Aguardando download.",
                    BytesPerSecond = 0,
                    UpdatedAt = DateTimeOffset.UtcNow
                });
                return fallbackState;
            }

            // A Downloading state with no active queue operation is reported as Paused but is not
            // saved.
            if (state.State == ProductLocalState.Downloading && !_activeQueueOperations.ContainsKey(state.AccessId))
            {
                return ProductLocalState.Paused;
            }
            return state.State;
        }
    }
}
