/*
 * Declares the ledger and lease contracts for handing work from an original task to a successor.
 * Prepare is reserved and its result accepted, then creation is reserved under a successor-create
 * authorization with one-click evidence. The successor's acknowledgement is accepted, and
 * verification is claimed with that same authorization and acknowledgement. A claim ends by
 * release or by completion with a terminal record.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CodexWatchdog.Core;

public enum LobsterHandoffReservationDisposition
{
    Reserved,
    Existing,
    Conflict,
    Unavailable,
}

public enum LobsterHandoffVerificationClaimDisposition
{
    Claimed,
    Busy,
    Terminal,
    Invalid,
    Unavailable,
}

/// <summary>Durable operation ledger. The concrete store may journal prepared and terminalized operations across restart.</summary>
public interface ILobsterLightweightHandoffStore
{
    LobsterHandoffReservationResult ReservePrepare(
        LobsterHandoffPrepareRequest request,
        DateTimeOffset reservedAt);

    bool AcceptPrepared(
        LobsterHandoffPrepareRequest request,
        LobsterHandoffPrepared prepared,
        DateTimeOffset acceptedAt);

    /// <summary>
    /// Returns the same result type as ReservePrepare, so both reservation steps can be handled
    /// alike.
    /// </summary>
    LobsterHandoffReservationResult ReserveCreation(
        LobsterHandoffSuccessorCreateAuthorization authorization,
        LobsterHandoffOneClickAuthorizationEvidence oneClickAuthorizationEvidence,
        DateTimeOffset reservedAt);

    bool AcceptAcknowledgement(
        LobsterHandoffSuccessorCreateAuthorization authorization,
        LobsterHandoffSuccessorAcknowledgement acknowledgement,
        DateTimeOffset acceptedAt);

    /// <summary>
    /// A snapshot is looked up by original task id and handoff id together, and the return value
    /// says whether the out value can be used.
    /// </summary>
    bool TryReadSnapshot(
        string originalTaskId,
        string handoffId,
        out LobsterHandoffSnapshot snapshot);

    IReadOnlyList<LobsterHandoffAuditRecord> ReadAll();

    LobsterHandoffVerificationClaimResult ClaimVerification(
        LobsterHandoffSuccessorCreateAuthorization authorization,
        LobsterHandoffSuccessorAcknowledgement acknowledgement,
        DateTimeOffset claimedAt);

    /// <summary>
    /// Release and completion both take the claim together with its lease, so this interface offers
    /// no way to end a claim without presenting a lease.
    /// </summary>
    bool ReleaseVerificationClaim(
        LobsterHandoffVerificationClaim claim,
        ILobsterHandoffVerificationExecutionLease executionLease,
        DateTimeOffset releasedAt);

    bool CompleteVerification(
        LobsterHandoffVerificationClaim claim,
        ILobsterHandoffVerificationExecutionLease executionLease,
        LobsterHandoffVerificationTerminal terminal);
}

/// <summary>Uniform in-process mutual-exclusion boundary for one immutable verification identity.</summary>
public interface ILobsterHandoffVerificationExecutionLease : IDisposable
{
    bool IsHeld { get; }

    string CorrelationKey { get; }
}
