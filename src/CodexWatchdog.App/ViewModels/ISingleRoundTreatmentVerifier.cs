/*
 * Verifies a read-only list of finding ids in a single round and returns a
 * SingleRoundTreatmentVerification.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace CodexWatchdog.App.ViewModels
{
    public interface ISingleRoundTreatmentVerifier
    {
        Task<SingleRoundTreatmentVerification> VerifyAsync(IReadOnlyList<string> findingIds, CancellationToken cancellationToken);
    }
}
