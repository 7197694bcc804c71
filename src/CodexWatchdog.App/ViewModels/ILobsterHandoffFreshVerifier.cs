/*
 * Verifies a handoff from two inputs: a successor-create authorization, which is the type
 * ILobsterHandoffTransport.SendCreateAsync sends, and a successor acknowledgement.
 */
using CodexWatchdog.Core;
using System.Threading;
using System.Threading.Tasks;

namespace CodexWatchdog.App.ViewModels
{
    public interface ILobsterHandoffFreshVerifier
    {
        Task<LobsterHandoffFreshVerification> VerifyAsync(
            LobsterHandoffSuccessorCreateAuthorization authorization,
            LobsterHandoffSuccessorAcknowledgement acknowledgement,
            CancellationToken cancellationToken);
    }
}
