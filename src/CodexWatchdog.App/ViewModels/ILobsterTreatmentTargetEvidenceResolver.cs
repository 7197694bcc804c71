/*
 * Resolves treatment target evidence asynchronously. Its only input is a cancellation token.
 */
using CodexWatchdog.Core;
using System.Threading;
using System.Threading.Tasks;

namespace CodexWatchdog.App.ViewModels
{
    public interface ILobsterTreatmentTargetEvidenceResolver
    {
        Task<LobsterTreatmentTargetEvidence> ResolveAsync(CancellationToken cancellationToken);
    }
}
