/*
 * Verifies a read-only list of finding ids and returns a LobsterFreshVerification. The call can be
 * cancelled.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace CodexWatchdog.App.ViewModels
{
    public interface ILobsterTreatmentFreshVerifier
    {
        Task<LobsterFreshVerification> VerifyAsync(IReadOnlyList<string> findingIds, CancellationToken cancellationToken);
    }
}
