/*
 * Carries a handoff in two send-and-receive rounds. First, send a prepare request, then receive
 * the prepared result by original task id and handoff id. Second, send a create authorization,
 * then receive the acknowledgement, which also requires the creation authorization id.
 */
using CodexWatchdog.Core;
using System.Threading;
using System.Threading.Tasks;

namespace CodexWatchdog.App.ViewModels
{
    public interface ILobsterHandoffTransport
    {
        Task<LobsterHandoffTransportSendResult> SendPrepareAsync(LobsterHandoffPrepareRequest request, CancellationToken cancellationToken);

        Task<LobsterHandoffTransportReceiveResult> ReceivePreparedAsync(
            string originalTaskId,
            string handoffId,
            CancellationToken cancellationToken);

        Task<LobsterHandoffTransportSendResult> SendCreateAsync(
            LobsterHandoffSuccessorCreateAuthorization authorization,
            CancellationToken cancellationToken);

        Task<LobsterHandoffTransportReceiveResult> ReceiveAcknowledgementAsync(
            string originalTaskId,
            string handoffId,
            string creationAuthorizationId,
            CancellationToken cancellationToken);
    }
}
