/*
 * Resolves a LobsterHandoffCapabilityObservation asynchronously. Its only input is the
 * cancellation token.
 */
using CodexWatchdog.Core;
using System.Threading;
using System.Threading.Tasks;

namespace CodexWatchdog.App.ViewModels
{
    public interface ILobsterHandoffCapabilityObservationResolver
    {
        Task<LobsterHandoffCapabilityObservation> ResolveAsync(CancellationToken cancellationToken);
    }
}
