/*
 * Checks for an update using the config, current version, platform and an explicit-feed flag. Then
 * prepares the package for a chosen asset and version into an output directory.
 */
using System.Threading;
using System.Threading.Tasks;
using CodexWatchdog.Core;

namespace CodexWatchdog.App.ViewModels
{
    public interface IUpgradeCenterUpdateService
    {
        Task<UpdateCheckResult> CheckAsync(UpdateConfig config, string currentVersion, string platform, bool explicitFeed, CancellationToken cancellationToken);
        Task<PreparedUpdatePackage> PrepareAsync(UpdateAsset asset, string version, string outputDirectory, CancellationToken cancellationToken);
    }
}
