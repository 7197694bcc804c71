/*
 * Carries a two-stage treatment. First, send an adjudication request and receive its result by
 * target and round id. Then send a step authorization and receive the step result, which also
 * requires the authorization id.
 */
using CodexWatchdog.Core;
using System.Threading;
using System.Threading.Tasks;

namespace CodexWatchdog.App.ViewModels
{
    public interface ILobsterTreatmentTransport
    {
        Task<LobsterTransportSendResult> SendAdjudicationRequestAsync(LobsterAdjudicationRequest request, CancellationToken cancellationToken);

        Task<LobsterTransportReceiveResult> ReceiveAdjudicationResultAsync(string targetId, string roundId, CancellationToken cancellationToken);

        Task<LobsterTransportSendResult> SendStepAuthorizationAsync(LobsterStepAuthorization authorization, CancellationToken cancellationToken);

        Task<LobsterTransportReceiveResult> ReceiveStepResultAsync(string targetId, string roundId, string authorizationId, CancellationToken cancellationToken);
    }
}
