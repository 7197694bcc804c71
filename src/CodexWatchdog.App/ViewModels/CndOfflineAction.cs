using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using CodexWatchdog.App.Integrations;
using CodexWatchdog.Core;

namespace CodexWatchdog.App.ViewModels
{
    /// <summary>
    /// NeedsConfirmation comes back when an action needs the user's consent.
    /// </summary>
    public enum CndOfflineToolkitState
    {
        Started,
        NeedsConfirmation,
        Unavailable,
        Failed,
        // The toolkit's own outcomes: the bundle verified, an action refused, Explorer started.
        Verified,
        Blocked,
        Launched
    }

    /// <summary>
    /// Offline toolkit actions, passed to ICndOfflineToolkit.RunAsync.
    /// </summary>
    public enum CndOfflineAction
    {
        Inspect,
        Collect,
        Repair,
        Rollback,
        Speed,
        // The toolkit's own actions: check the bundle, open its Explorer or file-system expert.
        VerifyBundle,
        OpenExplorer,
        OpenFileSystemExpert
    }
}
