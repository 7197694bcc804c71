/*
 * Separates bundle handling into two steps: downloading a release to a path, then installing from
 * a bundle root, with install success reported as a bool.
 */
using System.Threading;
using System.Threading.Tasks;

namespace CodexWatchdog.App.Integrations
{
    public interface ILcptBundleDownloader
    {
        Task DownloadAsync(LcptRelease release, string path, CancellationToken ct);
    }

    public interface ILcptBundleInstaller
    {
        Task<bool> InstallAsync(string bundleRoot, LcptRelease release, CancellationToken ct);
    }
}
