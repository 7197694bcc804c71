/*
 * Resolves trusted target evidence asynchronously. Its only input is a cancellation token.
 */
using CodexWatchdog.Core;
using System.Threading;
using System.Threading.Tasks;

namespace CodexWatchdog.App.ViewModels
{
    public interface ILobsterHandoffTrustedTargetResolver
    {
        Task<LobsterHandoffTrustedTargetEvidence> ResolveAsync(CancellationToken cancellationToken);
    }
}
