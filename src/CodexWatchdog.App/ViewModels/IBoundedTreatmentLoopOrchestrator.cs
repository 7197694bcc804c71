/*
 * Runs a treatment loop from a request and rolls back a loop by its string id. Both calls can be
 * cancelled.
 */
using CodexWatchdog.Core;
using System.Threading;
using System.Threading.Tasks;

namespace CodexWatchdog.App.ViewModels
{
    public interface IBoundedTreatmentLoopOrchestrator
    {
        Task<TreatmentLoopResult> RunAsync(TreatmentLoopRequest request, CancellationToken cancellationToken);

        Task<TreatmentLoopRollbackResult> RollbackAsync(string loopId, CancellationToken cancellationToken);
    }
}
