/*
 * Stores treatment audit records and tracks their lifecycle. An authorization is reserved together
 * with the reviews behind it, and verification is then claimed. The claim ends either by release
 * or by completion with a terminal record, and both take the execution lease.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CodexWatchdog.Core;

public interface ILobsterTreatmentAuditStore
{
    bool TryAppend(LobsterTreatmentAuditRecord record);

    IReadOnlyList<LobsterTreatmentAuditRecord> ReadAll();

    bool TryReadAll(out IReadOnlyList<LobsterTreatmentAuditRecord> records);

    bool HasAcceptedStepResult(string? authorizationId);

    LobsterAuthorizationReservationResult ReserveAuthorization(
        LobsterStepAuthorization authorization,
        IReadOnlyList<LobsterAdjudicationReview> reviews,
        DateTimeOffset reservedAt);

    LobsterVerificationClaimResult ClaimVerification(
        LobsterStepAuthorization authorization,
        DateTimeOffset claimedAt);

    bool ReleaseVerificationClaim(
        LobsterTreatmentAuditRecord claim,
        ILobsterVerificationExecutionLease executionLease,
        DateTimeOffset releasedAt);

    bool CompleteVerification(
        LobsterTreatmentAuditRecord claim,
        ILobsterVerificationExecutionLease executionLease,
        LobsterTreatmentAuditRecord terminal);
}
