/*
 * Declares asynchronous archive calls scoped to one account: paged lists of events in a
 * conversation and of assets under a source event, single-item detail reads, and two actions that
 * return a permission or an opened-folder result. Every call takes a CancellationToken.
 */
using System.Threading;
using System.Threading.Tasks;

namespace CodexWatchdog.App.Integrations
{
    public interface ILcptArchiveClient
    {
        /// <summary>
        /// Paging takes only an int offset and no limit, so page size is decided by the
        /// implementation.
        /// </summary>
        Task<LcptArchivePage<LcptArchiveEvent>> ReadEventsAsync(
            string account,
            string conversation,
            int offset,
            CancellationToken ct);

        Task<LcptArchivePage<LcptArchiveAsset>> ReadAssetsAsync(
            string account,
            string sourceEvent,
            int offset,
            CancellationToken ct);

        Task<LcptArchiveDetail<LcptArchiveEvent>> ReadEventAsync(
            string account,
            string sourceEvent,
            CancellationToken ct);

        Task<LcptArchiveDetail<LcptArchiveAsset>> ReadAssetAsync(
            string account,
            string asset,
            CancellationToken ct);

        Task<LcptArchivePermission> EnableViewAsync(
            string account,
            long revision,
            CancellationToken ct);

        Task<LcptArchiveOpened> OpenAssetFolderAsync(
            string account,
            string asset,
            CancellationToken ct);
    }
}
