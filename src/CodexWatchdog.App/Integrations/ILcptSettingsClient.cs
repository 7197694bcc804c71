/*
 * Declares account settings: read accounts and select among candidates, read a per-account scope,
 * search a catalog by query, kind and offset while passing the currently selected ids, and save
 * the scope's id list. Both writes take an expected revision.
 */
using System.Threading;
using System.Threading.Tasks;

namespace CodexWatchdog.App.Integrations
{
    public interface ILcptSettingsClient
    {
        Task<LcptAccounts> ReadAccountsAsync(CancellationToken ct);

        Task<LcptAccounts> SelectAccountsAsync(
            string[] candidateIds,
            long expectedRevision,
            CancellationToken ct);

        Task<LcptScope> ReadScopeAsync(
            string accountId,
            CancellationToken ct);

        Task<LcptCatalog> SearchAsync(
            string accountId,
            string query,
            string kind,
            int offset,
            string[] selectedIds,
            CancellationToken ct);

        Task<LcptScope> SaveScopeAsync(
            string accountId,
            string[] ids,
            long expectedRevision,
            CancellationToken ct);
    }
}
