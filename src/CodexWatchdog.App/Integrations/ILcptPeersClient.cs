/*
 * Declares a peer workflow whose types set the order. Read a view by peer and profile, then
 * preview an LcptPeerAction against that current view, then apply the action with the returned
 * preview, which yields a new view.
 */
using System.Threading;
using System.Threading.Tasks;

namespace CodexWatchdog.App.Integrations
{
    public interface ILcptPeersClient
    {
        long SessionEpoch { get; }
        Task<LcptPeersOptions> OptionsAsync(CancellationToken ct);
        Task<LcptPeerView> ReadAsync(
            string peer,
            string profile,
            CancellationToken ct);
        Task<LcptPeerPreview> PreviewAsync(
            LcptPeerAction action,
            LcptPeerView current,
            CancellationToken ct);
        Task<LcptPeerView> ApplyAsync(
            LcptPeerAction action,
            LcptPeerPreview preview,
            CancellationToken ct);
    }

    /// <summary>
    /// Enable is 0, so default(LcptPeerAction) is Enable. Read is 8.
    /// </summary>
    public enum LcptPeerAction
    {
        Enable,
        Disable,
        Authorize,
        Prepare,
        Enqueue,
        Send,
        Recover,
        Status,
        Read,
    }

}
