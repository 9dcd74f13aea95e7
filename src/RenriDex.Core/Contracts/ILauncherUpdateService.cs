/*
 * Downloads and starts the installer for a LauncherBootstrap release, reporting
 * LauncherUpdateProgress as it goes.
 */
using RenriDex.Core.Models;

namespace RenriDex.Core.Contracts;

public interface ILauncherUpdateService
{
    Task DownloadAndStartInstallerAsync(
        LauncherBootstrap release,
        IProgress<LauncherUpdateProgress> progress,
        CancellationToken cancellationToken = default);
}
