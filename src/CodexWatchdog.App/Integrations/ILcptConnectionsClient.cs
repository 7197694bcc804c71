/*
 * Manages three kinds of connection per account: owner, pad and peer. Owner and pad each begin
 * with a discovery call. All three kinds pair a Preview call, which returns LcptConnectionPreview,
 * with an Apply call that takes only a confirmation string and a revision instead of the
 * connection details. ReadAsync returns the overall view, and SessionEpoch is exposed alongside.
 */
using System.Threading;
using System.Threading.Tasks;

namespace CodexWatchdog.App.Integrations
{
    public interface ILcptConnectionsClient
    {
        long SessionEpoch { get; }
        Task<LcptConnectionsView> ReadAsync(string account, CancellationToken ct);
        Task<LcptOwnerDiscovery> DiscoverOwnerAsync(string account, CancellationToken ct);
        Task<LcptConnectionPreview> PreviewOwnerAsync(
            string account,
            string candidate,
            string access,
            bool acknowledgeAccount,
            long revision,
            CancellationToken ct);
        Task<LcptConnectionsApply> ApplyOwnerAsync(
            string account,
            string confirmation,
            long revision,
            CancellationToken ct);
        Task<LcptPadDiscovery> DiscoverPadAsync(string account, CancellationToken ct);
        /// <summary>
        /// The pad preview carries the only nullable parameter in this interface, an optional owner
        /// instance id. Like the owner preview, it also takes an acknowledgeAccount flag.
        /// </summary>
        Task<LcptConnectionPreview> PreviewPadAsync(
            string account,
            string candidate,
            string conversation,
            string navigationLabel,
            string access,
            bool acknowledgeAccount,
            string? ownerInstanceId,
            long revision,
            CancellationToken ct);
        Task<LcptConnectionsApply> ApplyPadAsync(
            string account,
            string confirmation,
            long revision,
            CancellationToken ct);
        /// <summary>
        /// The peer preview takes endpoint, network scope, skill and credential strings. Unlike the
        /// owner and pad previews, it has no acknowledgeAccount flag.
        /// </summary>
        Task<LcptConnectionPreview> PreviewPeerAsync(
            string account,
            string peer,
            string endpoint,
            string networkScope,
            string skill,
            string credential,
            string access,
            long revision,
            CancellationToken ct);
        Task<LcptConnectionsApply> ApplyPeerAsync(
            string account,
            string confirmation,
            long revision,
            CancellationToken ct);
    }

}
