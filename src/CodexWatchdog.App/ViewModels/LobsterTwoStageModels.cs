/*
 * Immutable records carry transport send and receive outcomes, a fresh verification snapshot, and
 * a two-stage treatment's request and result; the request pairs an adjudication request with an
 * authorization identifier and expiry time.
 */
using CodexWatchdog.Core;

namespace CodexWatchdog.App.ViewModels;

public sealed record LobsterTransportSendResult(bool Accepted, string ReasonCode);

/// <summary>
/// Body is nullable, so a receive result can report its state through Received, Pending and
/// ReasonCode alone.
/// </summary>
public sealed record LobsterTransportReceiveResult(
    bool Received,
    bool Pending,
    string? Body,
    string ReasonCode);

public sealed record LobsterFreshVerification(
    bool EvidenceAvailable,
    bool IsFresh,
    IReadOnlyList<string> RemainingFindingIds,
    DateTimeOffset ObservedAt,
    IReadOnlyList<string> EvidenceIds);

public sealed record LobsterTwoStageTreatmentRequest(
    LobsterAdjudicationRequest AdjudicationRequest,
    string AuthorizationId,
    DateTimeOffset AuthorizationExpiresAt);

/// <summary>
/// Only State and ReasonCode are required; the adjudication, authorization, step result and
/// verification each default to null when omitted.
/// </summary>
public sealed record LobsterTwoStageTreatmentResult(
    LobsterTwoStageTreatmentState State,
    string ReasonCode,
    LobsterAdjudicationResult? Adjudication = null,
    LobsterStepAuthorization? Authorization = null,
    LobsterStepResult? StepResult = null,
    LobsterFreshVerification? Verification = null);
