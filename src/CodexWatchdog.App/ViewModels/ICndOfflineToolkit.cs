/*
 * Runs one CndOfflineAction and returns its result. The caller states whether the user confirmed.
 */
using System.Threading;
using System.Threading.Tasks;

namespace CodexWatchdog.App.ViewModels
{
    public interface ICndOfflineToolkit
    {
        Task<CndOfflineToolkitResult> RunAsync(
            CndOfflineAction action,
            bool userConfirmed,
            CancellationToken cancellationToken);
    }
}
