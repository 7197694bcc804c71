/*
 * Immutable records carry the handoff data: a transport receive outcome, prepare and create
 * commands tied to a step authorization, handoff id and expiry, and a result that pairs state and
 * reason code with optional artifacts.
 */
using CodexWatchdog.Core;

namespace CodexWatchdog.App.ViewModels;

public sealed record LobsterHandoffTransportReceiveResult(bool Received, bool Pending, string Body, string ReasonCode);

public sealed record LobsterHandoffPrepareCommand(
  LobsterStepAuthorization StepAuthorization,
  string HandoffId,
  DateTimeOffset ExpiresAt);

/// <summary>
/// Unlike the prepare command, this one also carries a creation authorization id.
/// </summary>
public sealed record LobsterHandoffCreateCommand(
  LobsterStepAuthorization StepAuthorization,
  string HandoffId,
  string CreationAuthorizationId,
  DateTimeOffset ExpiresAt);

/// <summary>
/// Each artifact defaults to null, so a result may hold only a state and a reason code.
/// </summary>
public sealed record LobsterLightweightHandoffResult(
  LobsterLightweightHandoffState State,
  string ReasonCode,
  LobsterHandoffPrepareRequest? PrepareRequest = null,
  LobsterHandoffPrepared? Prepared = null,
  LobsterHandoffSuccessorCreateAuthorization? CreationAuthorization = null,
  LobsterHandoffSuccessorAcknowledgement? Acknowledgement = null,
  LobsterHandoffFreshVerification? Verification = null);
