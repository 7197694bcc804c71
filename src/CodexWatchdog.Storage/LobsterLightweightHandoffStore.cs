/*
 * Keeps an append-only, one-JSON-object-per-line audit log of a handoff's lifecycle: prepare
 * reservation, prepared acceptance, creation reservation, successor acknowledgement, verification
 * claims (claimed, released, recovered) and one verification terminal. Each public mutator first
 * builds and validates its record outside any lock. It then runs a matching *Locked method under
 * the cross-process "handoff-audit" path mutex. That method re-reads the whole file and checks the
 * handoff's chain, then returns an identical existing entry, refuses, or appends exactly one line.
 * Verification also takes a per-handoff file lease before the mutex and passes it to the caller
 * with a fresh claim; the caller must hand it back to release or complete that claim. A single
 * unreadable or invalid line makes the entire log read as invalid, so operations then report
 * unavailable or false instead of acting on partial data.
 */
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;
using CodexWatchdog.Core;

namespace CodexWatchdog.Storage;

public sealed class LobsterLightweightHandoffStore : ILobsterLightweightHandoffStore
{
    /// <summary>
    /// Out value handed back whenever no real snapshot can be produced, so callers of
    /// TryReadSnapshot never receive null even on failure.
    /// </summary>
    private static readonly LobsterHandoffSnapshot EmptySnapshot = new(
        null,
        null,
        null,
        null,
        null,
        null);
    /// <summary>
    /// Normalized full path of the audit file; it also keys the cross-process mutex, lease
    /// ownership checks and the lease-key hash.
    /// </summary>
    private readonly string _path;
    /// <summary>
    /// Used only for reading. Disallowing unmapped members means a line with an unknown property
    /// fails deserialization, and ReadRecordsCore then treats the whole log as invalid. Writes use
    /// the plain WatchdogJson.Options.
    /// </summary>
    private static readonly JsonSerializerOptions StrictJsonOptions = new(WatchdogJson.Options)
    {
        UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow
    };
    /// <summary>
    /// Shared fixed results carrying no record: Unavailable means the mutex could not be taken or
    /// the log is unreadable, and Conflict means existing entries disagree with the request.
    /// </summary>
    private static readonly LobsterHandoffReservationResult UnavailableReservation = new(
        LobsterHandoffReservationDisposition.Unavailable,
        null);
    private static readonly LobsterHandoffReservationResult ConflictReservation = new(
        LobsterHandoffReservationDisposition.Conflict,
        null);
    /// <summary>
    /// Invalid is for a claim whose inputs or stored history do not line up; Unavailable is for a
    /// lock or read failure. Neither carries a claim, terminal or lease.
    /// </summary>
    private static readonly LobsterHandoffVerificationClaimResult InvalidClaim = new(
        LobsterHandoffVerificationClaimDisposition.Invalid,
        null,
        null,
        null);
    private static readonly LobsterHandoffVerificationClaimResult UnavailableClaim = new(
        LobsterHandoffVerificationClaimDisposition.Unavailable,
        null,
        null,
        null);

    public LobsterLightweightHandoffStore(string path)
    {
        // Normalizing once makes relative and absolute spellings of the same file share one mutex,
        // one lease directory and one lease key.
        _path = Path.GetFullPath(path);
    }

    /// <summary>
    /// Exposes the mutex name for this path under the same "handoff-audit" scope that every locked
    /// operation here uses, so other code can coordinate on the same lock.
    /// </summary>
    public static string GetCrossProcessMutexName(string path) =>
        LobsterPathMutex.GetName(path, "handoff-audit");

    /// <summary>
    /// Idempotent first step. The result is Reserved when a new prepare line is appended, Existing
    /// when an identical request is already logged, Conflict when a different request holds the
    /// same task and handoff ids, and Unavailable when the lock or log fails.
    /// </summary>
    public LobsterHandoffReservationResult ReservePrepare(
        LobsterHandoffPrepareRequest request,
        DateTimeOffset reservedAt)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The serialized result is discarded, so this call matters only for any exception it
        // raises on a malformed request, and that happens before the lock is taken.
        LobsterLightweightHandoffProtocol.SerializePrepareRequest(request);
        var record = new LobsterHandoffAuditRecord
        {
            CreatedAt = reservedAt,
            Phase = "prepare",
            State = "PrepareReserved",
            Outcome = "reserved",
            PrepareRequest = request
        };
        // Throws ArgumentException for a record this store would itself reject on read, before any
        // lock or file access.
        ValidateRecord(record);
        // A false return from TryExecute means the locked body never ran, which maps to
        // Unavailable rather than Conflict.
        return LobsterPathMutex.TryExecute(
            _path,
            "handoff-audit",
            () => ReservePrepareLocked(record),
            out var result)
            ? result
            : UnavailableReservation;
    }

    /// <summary>
    /// Returns true both when the prepared line is newly appended and when an identical one already
    /// exists. It returns false on lock failure, an unreadable log, a missing or mismatched prepare
    /// line, or a differing prepared line.
    /// </summary>
    public bool AcceptPrepared(
        LobsterHandoffPrepareRequest request,
        LobsterHandoffPrepared prepared,
        DateTimeOffset acceptedAt)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(prepared);
        LobsterLightweightHandoffProtocol.SerializePrepared(prepared, request, acceptedAt);
        var record = new LobsterHandoffAuditRecord
        {
            CreatedAt = acceptedAt,
            Phase = "prepared",
            State = "Prepared",
            Outcome = "accepted",
            PrepareRequest = request,
            Prepared = prepared
        };
        ValidateRecord(record);
        // Short-circuiting means a lock failure returns false without looking at the default
        // result.
        return LobsterPathMutex.TryExecute(_path, "handoff-audit", () => AcceptPreparedLocked(record), out var result) &&
            result;
    }

    public LobsterHandoffReservationResult ReserveCreation(
        LobsterHandoffSuccessorCreateAuthorization authorization,
        LobsterHandoffOneClickAuthorizationEvidence oneClickAuthorizationEvidence,
        DateTimeOffset reservedAt)
    {
        ArgumentNullException.ThrowIfNull(authorization);
        ArgumentNullException.ThrowIfNull(oneClickAuthorizationEvidence);
        // RecordIsValid requires a create record's CreatedAt to equal the authorization's
        // CreatedAt, so a mismatch is reported here as Conflict instead of surfacing as an
        // exception from ValidateRecord.
        if (reservedAt != authorization.CreatedAt)
            return ConflictReservation;
        LobsterLightweightHandoffProtocol.SerializeSuccessorCreateAuthorization(authorization);
        var record = new LobsterHandoffAuditRecord
        {
            CreatedAt = reservedAt,
            Phase = "create",
            State = "CreateReserved",
            Outcome = "reserved",
            CreationAuthorization = authorization,
            OneClickAuthorizationEvidence = oneClickAuthorizationEvidence
        };
        ValidateRecord(record);
        return LobsterPathMutex.TryExecute(
            _path,
            "handoff-audit",
            () => ReserveCreationLocked(record),
            out var result)
            ? result
            : UnavailableReservation;
    }

    /// <summary>
    /// Same idempotent pattern as AcceptPrepared, one step later: it needs the logged creation for
    /// this handoff and appends or confirms a single acknowledgement line.
    /// </summary>
    public bool AcceptAcknowledgement(
        LobsterHandoffSuccessorCreateAuthorization authorization,
        LobsterHandoffSuccessorAcknowledgement acknowledgement,
        DateTimeOffset acceptedAt)
    {
        ArgumentNullException.ThrowIfNull(authorization);
        ArgumentNullException.ThrowIfNull(acknowledgement);
        LobsterLightweightHandoffProtocol.SerializeAcknowledgement(
            acknowledgement,
            authorization,
            acceptedAt);
        var record = new LobsterHandoffAuditRecord
        {
            CreatedAt = acceptedAt,
            Phase = "acknowledgement",
            State = "Acknowledged",
            Outcome = "accepted",
            CreationAuthorization = authorization,
            Acknowledgement = acknowledgement
        };
        ValidateRecord(record);
        return LobsterPathMutex.TryExecute(
            _path,
            "handoff-audit",
            () => AcceptAcknowledgementLocked(record),
            out var result) &&
            result;
    }

    /// <summary>
    /// Returns true with a snapshot whose fields may be null. For example, a handoff with no lines
    /// at all yields true and an all-null snapshot. It returns false for non-canonical ids, a lock
    /// failure, an unreadable log or an inconsistent chain.
    /// </summary>
    public bool TryReadSnapshot(
        string originalTaskId,
        string handoffId,
        out LobsterHandoffSnapshot snapshot)
    {
        // Assigned first so every early return leaves the out parameter set to the shared empty
        // value.
        snapshot = EmptySnapshot;
        if (!LobsterLightweightHandoffProtocol.IsCanonicalTaskId(originalTaskId) ||
            !CwdTreatmentBoxProtocol.IsValidCorrelationId(handoffId))
            return false;
        // AssignSnapshot runs only after the mutex was obtained; on lock failure the snapshot
        // stays empty.
        return LobsterPathMutex.TryExecute(
                   _path,
                   "handoff-audit",
                   () => ReadSnapshotLocked(originalTaskId, handoffId),
                   out var result) &&
               AssignSnapshot(result, out snapshot);
    }

    /// <summary>
    /// Records come back in file order, which is append order.
    /// </summary>
    public IReadOnlyList<LobsterHandoffAuditRecord> ReadAll()
    {
        // This ambiguous public read intentionally folds lock timeout and
        // invalid evidence into the same empty result.
        return LobsterPathMutex.TryExecute(_path, "handoff-audit", ReadRecordsCore, out var result) && result.IsValid
            ? result.Records
            : Array.Empty<LobsterHandoffAuditRecord>();
    }

    /// <summary>
    /// The order of steps matters. The acknowledgement is checked first, then the per-handoff lease
    /// is acquired, and only then is the audit mutex taken. The lease leaves this method only
    /// inside a Claimed result, and every other outcome releases it here.
    /// </summary>
    public LobsterHandoffVerificationClaimResult ClaimVerification(LobsterHandoffSuccessorCreateAuthorization authorization, LobsterHandoffSuccessorAcknowledgement acknowledgement, DateTimeOffset claimedAt)
    {
        ArgumentNullException.ThrowIfNull(authorization);
        ArgumentNullException.ThrowIfNull(acknowledgement);
        // The acknowledgement is validated against its own AcknowledgedAt, so this check needs no
        // stored history and no lock.
        if (!LobsterLightweightHandoffProtocol.IsValidAcknowledgement(acknowledgement, authorization, acknowledgement.AcknowledgedAt))
            return InvalidClaim;
        // Busy means another holder already has this handoff's lease file open, and that is only
        // detected on Windows. Unavailable means the lease file could not be opened for any other
        // reason.
        var acquireDisposition = TryAcquireVerificationLease(authorization, out var lease);
        if (acquireDisposition != VerificationLeaseAcquireDisposition.Acquired || lease is null)
            return new(acquireDisposition == VerificationLeaseAcquireDisposition.Busy
                    ? LobsterHandoffVerificationClaimDisposition.Busy
                    : LobsterHandoffVerificationClaimDisposition.Unavailable,
                null, null, null);
        // Starts false so the finally block disposes the lease on every exit except the single
        // successful return. That includes a lock failure, an Invalid or Terminal status, and any
        // exception thrown by the locked body.
        var published = false;
        try
        {
            if (!LobsterPathMutex.TryExecute(
                _path,
                "handoff-audit",
                () => ClaimVerificationLocked(authorization, acknowledgement, claimedAt),
                out var status))
                return UnavailableClaim;
            if (status.Disposition != LobsterHandoffVerificationClaimDisposition.Claimed)
                return status;
            // The locked body builds the claim without a lease, and the lease is attached
            // afterwards so the caller receives both together.
            var leasedStatus = status with { ExecutionLease = lease };
            published = true;
            return leasedStatus;
        }
        finally
        {
            if (!published) lease.Dispose();
        }
    }

    /// <summary>
    /// The lease is always disposed before returning once it is recognized as this store's, even
    /// when the release is refused. A lease from another store, or one already disposed, returns
    /// false and is left untouched.
    /// </summary>
    public bool ReleaseVerificationClaim(LobsterHandoffVerificationClaim claim, ILobsterHandoffVerificationExecutionLease executionLease, DateTimeOffset releasedAt)
    {
        ArgumentNullException.ThrowIfNull(executionLease);
        var lease = TryGetOwnedLease(executionLease);
        if (lease is null)
            return false;
        try
        {
            // Checked inside the try block so a null claim still releases the lease through the
            // finally block.
            ArgumentNullException.ThrowIfNull(claim);
            // The lease key is recomputed from the claim's own ids, so a lease taken for one
            // handoff cannot release a claim belonging to another. Only a line with outcome
            // "claimed" can be released.
            if (!ClaimIsValid(claim) || claim.Outcome != "claimed" ||
                !lease.Matches(_path, ComputeLeaseKey(_path, claim)))
                return false;
            return LobsterPathMutex.TryExecute(
                _path,
                "handoff-audit",
                () => ReleaseVerificationClaimLocked(claim, releasedAt),
                out var result) &&
                result;
        }
        finally
        {
            lease.Dispose();
        }
    }

    /// <summary>
    /// Writes the verification terminal for an open claim. Like release, it consumes the lease in
    /// every case once the lease is recognized, so a caller cannot complete twice with the same
    /// lease.
    /// </summary>
    public bool CompleteVerification(LobsterHandoffVerificationClaim claim, ILobsterHandoffVerificationExecutionLease executionLease, LobsterHandoffVerificationTerminal terminal)
    {
        ArgumentNullException.ThrowIfNull(executionLease);
        var lease = TryGetOwnedLease(executionLease);
        if (lease is null)
            return false;
        try
        {
            ArgumentNullException.ThrowIfNull(claim);
            ArgumentNullException.ThrowIfNull(terminal);
            // The terminal must carry the same ids as the claim, including VerificationClaimId.
            // The terminal also has to pass its own timing and outcome checks before any lock is
            // taken.
            if (!ClaimIsValid(claim) || claim.Outcome != "claimed" || !TerminalIsValid(terminal) ||
                !TerminalMatchesClaim(terminal, claim) ||
                !lease.Matches(_path, ComputeLeaseKey(_path, claim)))
                return false;
            return LobsterPathMutex.TryExecute(
                _path,
                "handoff-audit",
                () => CompleteVerificationLocked(claim, terminal),
                out var result) &&
                result;
        }
        finally
        {
            lease.Dispose();
        }
    }

    /// <summary>
    /// Runs under the audit mutex with a fresh read of the file, so the duplicate check and the
    /// append cannot interleave with another writer using the same mutex.
    /// </summary>
    private LobsterHandoffReservationResult ReservePrepareLocked(
        LobsterHandoffAuditRecord record)
    {
        var read = ReadRecordsCore();
        if (!read.IsValid)
            return UnavailableReservation;
        var request = record.PrepareRequest!;
        // When a line has no PrepareRequest, the null-conditional comparison is false, so the
        // unguarded HandoffId access after && is never reached for that line.
        var existing = read.Records.Where(item =>
            item.Phase == "prepare" &&
            item.PrepareRequest?.OriginalTaskId == request.OriginalTaskId &&
            item.PrepareRequest.HandoffId == request.HandoffId).ToArray();
        // Two or more matching lines are treated as a conflict rather than choosing one of them.
        if (existing.Length > 1)
            return ConflictReservation;
        if (existing.Length == 1)
        {
            // Sameness means identical serialized JSON, so any differing field, not just the ids,
            // turns a repeat call into Conflict.
            return SameMetadata(existing[0].PrepareRequest!, request)
                ? new(LobsterHandoffReservationDisposition.Existing, existing[0])
                : ConflictReservation;
        }
        AppendCore(record);
        return new(LobsterHandoffReservationDisposition.Reserved, record);
    }

    /// <summary>
    /// Requires exactly one prepare line whose request is identical to the caller's. An existing
    /// prepared line must be identical to count as success, and otherwise one new line is appended.
    /// </summary>
    private bool AcceptPreparedLocked(LobsterHandoffAuditRecord record)
    {
        var read = ReadRecordsCore();
        if (!read.IsValid)
            return false;
        var request = record.PrepareRequest!;
        var prepares = read.Records.Where(item =>
            item.Phase == "prepare" &&
            item.PrepareRequest?.OriginalTaskId == request.OriginalTaskId &&
            item.PrepareRequest.HandoffId == request.HandoffId).ToArray();
        var prepared = read.Records.Where(item =>
            item.Phase == "prepared" &&
            item.Prepared?.OriginalTaskId == request.OriginalTaskId &&
            item.Prepared.HandoffId == request.HandoffId).ToArray();
        // The prepare line must already exist: accepting a prepared result without a logged
        // reservation returns false rather than creating both.
        if (prepares.Length != 1 || !SameMetadata(prepares[0].PrepareRequest!, request) ||
            prepared.Length > 1)
            return false;
        if (prepared.Length == 1)
            return SameMetadata(prepared[0].Prepared!, record.Prepared!);
        AppendCore(record);
        return true;
    }

    private LobsterHandoffReservationResult ReserveCreationLocked(
        LobsterHandoffAuditRecord record)
    {
        var read = ReadRecordsCore();
        if (!read.IsValid)
            return UnavailableReservation;
        var authorization = record.CreationAuthorization!;
        // The chain up to this point must be complete and consistent before creation is
        // considered; a missing prepared line leaves snapshot.Value.Prepared null and yields
        // Conflict.
        var snapshot = BuildSnapshot(
            read.Records,
            authorization.OriginalTaskId,
            authorization.HandoffId);
        // Without a complete prepared-handoff snapshot, this lightweight
        // authority log must not become a second authority for
        // production successor creation.
        if (!snapshot.IsValid || snapshot.Value.PrepareRequest is null ||
            snapshot.Value.Prepared is null ||
            !LobsterLightweightHandoffProtocol.CreationMatchesPrepared(
                authorization,
                snapshot.Value.PrepareRequest,
                snapshot.Value.Prepared) ||
            !LobsterLightweightHandoffProtocol.IsValidOneClickAuthorization(
                record.OneClickAuthorizationEvidence!,
                snapshot.Value.PrepareRequest,
                snapshot.Value.Prepared,
                authorization.CreatedAt) ||
            authorization.UserAuthorizationEvidenceId !=
                record.OneClickAuthorizationEvidence!.EvidenceId)
            return ConflictReservation;
        // After the chain checks pass, this is the same idempotency rule as prepare, except that
        // an existing create line must match both the authorization and the one-click evidence
        // exactly.
        var existing = read.Records.Where(item =>
            item.Phase == "create" &&
            item.CreationAuthorization?.OriginalTaskId == authorization.OriginalTaskId &&
            item.CreationAuthorization.HandoffId == authorization.HandoffId).ToArray();
        if (existing.Length > 1)
            return ConflictReservation;
        if (existing.Length == 1)
        {
            return SameMetadata(existing[0].CreationAuthorization!, authorization) &&
                SameMetadata(
                    existing[0].OneClickAuthorizationEvidence!,
                    record.OneClickAuthorizationEvidence!)
                ? new(LobsterHandoffReservationDisposition.Existing, existing[0])
                : ConflictReservation;
        }
        AppendCore(record);
        return new(LobsterHandoffReservationDisposition.Reserved, record);
    }

    /// <summary>
    /// Confirms that the stored creation equals the caller's authorization, then appends or
    /// confirms a single acknowledgement for the handoff.
    /// </summary>
    private bool AcceptAcknowledgementLocked(LobsterHandoffAuditRecord record)
    {
        var read = ReadRecordsCore();
        if (!read.IsValid)
            return false;
        var authorization = record.CreationAuthorization!;
        var snapshot = BuildSnapshot(
            read.Records,
            authorization.OriginalTaskId,
            authorization.HandoffId);
        // A valid snapshot already limits each phase to one line. The explicit counts below repeat
        // that check directly against the records before anything is appended.
        if (!snapshot.IsValid || snapshot.Value.CreationAuthorization is null ||
            !SameMetadata(snapshot.Value.CreationAuthorization, authorization))
            return false;
        var creations = read.Records.Where(item =>
            item.Phase == "create" &&
            item.CreationAuthorization?.OriginalTaskId == authorization.OriginalTaskId &&
            item.CreationAuthorization.HandoffId == authorization.HandoffId).ToArray();
        var acknowledgements = read.Records.Where(item =>
            item.Phase == "acknowledgement" &&
            item.Acknowledgement?.OriginalTaskId == authorization.OriginalTaskId &&
            item.Acknowledgement.HandoffId == authorization.HandoffId).ToArray();
        if (creations.Length != 1 ||
            !SameMetadata(creations[0].CreationAuthorization!, authorization) ||
            acknowledgements.Length > 1)
            return false;
        if (acknowledgements.Length == 1)
            return SameMetadata(acknowledgements[0].Acknowledgement!, record.Acknowledgement!);
        AppendCore(record);
        return true;
    }

    /// <summary>
    /// Expects the caller to hold this handoff's lease. It closes every claim still open from
    /// earlier runs with a "recovered" line, then appends one new "claimed" line and returns it.
    /// </summary>
    private LobsterHandoffVerificationClaimResult ClaimVerificationLocked(
        LobsterHandoffSuccessorCreateAuthorization authorization,
        LobsterHandoffSuccessorAcknowledgement acknowledgement,
        DateTimeOffset claimedAt)
    {
        var read = ReadRecordsCore();
        if (!read.IsValid)
            return UnavailableClaim;
        var snapshot = BuildSnapshot(read.Records, authorization.OriginalTaskId, authorization.HandoffId);
        // All prior entries for the handoff must be consistent, and the caller's authorization and
        // acknowledgement must equal the stored ones. Otherwise the result is Invalid and
        // nothing is appended.
        if (!snapshot.IsValid || snapshot.Value.CreationAuthorization is null || snapshot.Value.Acknowledgement is null ||
            !SameMetadata(snapshot.Value.CreationAuthorization, authorization) ||
            !SameMetadata(snapshot.Value.Acknowledgement, acknowledgement))
            return InvalidClaim;
        // Once a terminal exists the handoff is finished, so the existing terminal is returned and
        // nothing is appended.
        if (snapshot.Value.VerificationTerminal is not null)
            return new(LobsterHandoffVerificationClaimDisposition.Terminal, null, snapshot.Value.VerificationTerminal, null);
        var prior = read.Records.Where(item => item.Phase == "verification_claim" &&
            item.VerificationClaim?.OriginalTaskId == authorization.OriginalTaskId &&
            item.VerificationClaim.HandoffId == authorization.HandoffId).ToArray();
        // Every earlier claim for this handoff must carry the same authorization and
        // acknowledgement ids; a single mismatch yields Invalid and nothing is written.
        if (prior.Any(item => item.VerificationClaim is null ||
            !ClaimMatchesAuthorizationAndAcknowledgement(item.VerificationClaim, authorization, acknowledgement)))
            return InvalidClaim;
        // Ids of claims that already have a closing line. For example, with lines A claimed, A
        // released and B claimed, the set is {A}, so only B is recovered below, and then claim C
        // is appended, adding two lines in total.
        var closedIds = prior.Where(item => item.VerificationClaim!.Outcome is "released" or "recovered").Select(item => item.VerificationClaim!.VerificationClaimId).ToHashSet(StringComparer.Ordinal);
        // Prior-process crash evidence is recovered only after the current process
        // proves it owns the durable verification lease.
        foreach (var inProgress in prior.Where(item => item.VerificationClaim!.Outcome == "claimed" && !closedIds.Contains(item.VerificationClaim.VerificationClaimId)))
        {
            // The recovered line keeps the open claim's ids but takes the new claim time, so it
            // satisfies ClaimIsValid and SameClaim matches it against the original claimed line.
            var recoveredClaim = inProgress.VerificationClaim! with { CreatedAt = claimedAt, Outcome = "recovered" };
            var recovered = VerificationClaimRecord(authorization, acknowledgement, recoveredClaim, "VerificationPending");
            ValidateRecord(recovered); AppendCore(recovered);
        }
        // Every identifying field is copied from the stored-equal authorization and
        // acknowledgement. The id is "verification-" followed by a 32-hex-digit Guid, so each call
        // produces a new claim id.
        var claim = new LobsterHandoffVerificationClaim
        {
            CreatedAt = claimedAt, OriginalTaskId = authorization.OriginalTaskId, RepairTaskId = authorization.RepairTaskId,
            SuccessorTaskId = acknowledgement.SuccessorTaskId, HandoffId = authorization.HandoffId, ArtifactId = authorization.ArtifactId,
            ArtifactSha256 = authorization.ArtifactSha256, PreparationId = authorization.PreparationId,
            CreationAuthorizationId = authorization.CreationAuthorizationId,
            CreationAuthorizationSha256 = authorization.CreationAuthorizationSha256,
            AcknowledgementId = acknowledgement.AcknowledgementId,
            VerificationClaimId = $"verification-{Guid.NewGuid():N}", Outcome = "claimed"
        };
        // The state stays VerificationPending for both claimed and recovered lines; only a release
        // moves the recorded state back to Acknowledged.
        var record = VerificationClaimRecord(authorization, acknowledgement, claim, "VerificationPending");
        ValidateRecord(record); AppendCore(record);
        return new(LobsterHandoffVerificationClaimDisposition.Claimed, claim, null, null);
    }
    /// <summary>
    /// Appends a "released" line for an open claim. It refuses when the claim line is missing, when
    /// the claim was already released or recovered, or when a terminal already names this claim id.
    /// </summary>
    private bool ReleaseVerificationClaimLocked(LobsterHandoffVerificationClaim claim, DateTimeOffset releasedAt)
    {
        var read = ReadRecordsCore();
        if (!read.IsValid)
            return false;
        // Matches on identity fields through SameClaim, not on timestamps, so the caller's copy of
        // the claim finds its stored "claimed" line.
        var initial = read.Records.SingleOrDefault(item => item.Phase == "verification_claim" && item.VerificationClaim?.Outcome == "claimed" && SameClaim(item.VerificationClaim, claim));
        if (initial is null || read.Records.Any(item => item.Phase == "verification_claim" && item.VerificationClaim?.Outcome is "released" or "recovered" && SameClaim(item.VerificationClaim, claim)) ||
            read.Records.Any(item => item.Phase == "verification" && item.VerificationTerminal?.VerificationClaimId == claim.VerificationClaimId))
            return false;
        var released = claim with { CreatedAt = releasedAt, Outcome = "released" };
        // The authorization and acknowledgement come from the stored claim line, not from the
        // caller, so the release line repeats exactly what was logged.
        var audit = VerificationClaimRecord(initial.CreationAuthorization!, initial.Acknowledgement!, released, "Acknowledged");
        ValidateRecord(audit); AppendCore(audit);
        return true;
    }
    /// <summary>
    /// Writes the single terminal for the handoff. It needs exactly one matching open claim with no
    /// closing line, and no terminal for this handoff under any claim id.
    /// </summary>
    private bool CompleteVerificationLocked(LobsterHandoffVerificationClaim claim, LobsterHandoffVerificationTerminal terminal)
    {
        var read = ReadRecordsCore();
        if (!read.IsValid)
            return false;
        var claims = read.Records.Where(item => item.Phase == "verification_claim" && item.VerificationClaim?.Outcome == "claimed" && SameClaim(item.VerificationClaim, claim)).ToArray();
        // The terminal check is per handoff rather than per claim, which keeps at most one
        // verification line per task and handoff pair.
        if (claims.Length != 1 || read.Records.Any(item => item.Phase == "verification_claim" &&
            item.VerificationClaim?.Outcome is "released" or "recovered" && SameClaim(item.VerificationClaim, claim)) ||
            read.Records.Any(item => item.Phase == "verification" &&
            item.VerificationTerminal?.OriginalTaskId == terminal.OriginalTaskId &&
            item.VerificationTerminal.HandoffId == terminal.HandoffId))
            return false;
        var initial = claims[0];
        // Re-checks the caller's claim against the authorization and acknowledgement stored with
        // it before they are copied into the terminal record.
        if (!ClaimMatchesAuthorizationAndAcknowledgement(
            claim,
            initial.CreationAuthorization!,
            initial.Acknowledgement!))
            return false;
        var record = new LobsterHandoffAuditRecord
        {
            CreatedAt = terminal.CreatedAt,
            Phase = "verification",
            State = terminal.Outcome == "verified" ?
                "Verified" : "VerificationFailed",
            Outcome = terminal.Outcome,
            CreationAuthorization = initial.CreationAuthorization,
            Acknowledgement = initial.Acknowledgement,
            VerificationTerminal = terminal
        };
        ValidateRecord(record);
        AppendCore(record);
        return true;
    }

    /// <summary>
    /// An unreadable log and an inconsistent chain both come back as an invalid result with the
    /// empty snapshot.
    /// </summary>
    private SnapshotReadResult ReadSnapshotLocked(
        string originalTaskId,
        string handoffId)
    {
        var read = ReadRecordsCore();
        return read.IsValid
            ? BuildSnapshot(read.Records, originalTaskId, handoffId)
            : new(false, EmptySnapshot);
    }

    /// <summary>
    /// Enforces the chain rule: each phase may appear at most once, and each later phase needs
    /// exactly one line of the phase before it. For example, a create line without a prepared line
    /// makes the snapshot invalid. Claim lines are not part of the snapshot.
    /// </summary>
    private static SnapshotReadResult BuildSnapshot(
        IReadOnlyList<LobsterHandoffAuditRecord> records,
        string originalTaskId,
        string handoffId)
    {
        var prepares = records.Where(item => item.Phase == "prepare" &&
            item.PrepareRequest?.OriginalTaskId == originalTaskId &&
            item.PrepareRequest.HandoffId == handoffId).ToArray();
        var prepared = records.Where(item => item.Phase == "prepared" &&
            item.Prepared?.OriginalTaskId == originalTaskId &&
            item.Prepared.HandoffId == handoffId).ToArray();
        var creations = records.Where(item => item.Phase == "create" &&
            item.CreationAuthorization?.OriginalTaskId == originalTaskId &&
            item.CreationAuthorization.HandoffId == handoffId).ToArray();
        var acknowledgements = records.Where(item => item.Phase == "acknowledgement" &&
            item.Acknowledgement?.OriginalTaskId == originalTaskId &&
            item.Acknowledgement.HandoffId == handoffId).ToArray();
        var terminals = records.Where(item => item.Phase == "verification" &&
            item.VerificationTerminal?.OriginalTaskId == originalTaskId &&
            item.VerificationTerminal.HandoffId == handoffId).ToArray();
        if (prepares.Length > 1 || prepared.Length > 1 || creations.Length > 1 ||
            acknowledgements.Length > 1 || terminals.Length > 1 ||
            (prepared.Length == 1 && prepares.Length != 1) ||
            (creations.Length == 1 && prepared.Length != 1) ||
            (acknowledgements.Length == 1 && creations.Length != 1) ||
            (terminals.Length == 1 && acknowledgements.Length != 1))
        {
            return new(false, EmptySnapshot);
        }
        var snapshot = new LobsterHandoffSnapshot(
            prepares.SingleOrDefault()?.PrepareRequest,
            prepared.SingleOrDefault()?.Prepared,
            creations.SingleOrDefault()?.CreationAuthorization,
            creations.SingleOrDefault()?.OneClickAuthorizationEvidence,
            acknowledgements.SingleOrDefault()?.Acknowledgement,
            terminals.SingleOrDefault()?.VerificationTerminal);
        // prepared[0] is present whenever snapshot.Prepared is non-null. The prepared result is
        // judged against the separate prepare line's request and the time the prepared line was
        // written.
        var prepareValid = snapshot.Prepared is null ||
            LobsterLightweightHandoffProtocol.IsValidPrepared(
                snapshot.Prepared,
                snapshot.PrepareRequest,
                prepared[0].CreatedAt);
        // The stored creation is rechecked against the prepared data and one-click evidence with
        // the full protocol rules, which are stricter than the basic evidence checks RecordIsValid
        // applies to a single create line.
        var creationValid = snapshot.CreationAuthorization is null ||
            (snapshot.PrepareRequest is not null && snapshot.Prepared is not null &&
            snapshot.OneClickAuthorizationEvidence is not null &&
            LobsterLightweightHandoffProtocol.CreationMatchesPrepared(
                snapshot.CreationAuthorization,
                snapshot.PrepareRequest,
                snapshot.Prepared) &&
            LobsterLightweightHandoffProtocol.IsValidOneClickAuthorization(
                snapshot.OneClickAuthorizationEvidence,
                snapshot.PrepareRequest,
                snapshot.Prepared,
                snapshot.CreationAuthorization.CreatedAt) &&
            snapshot.CreationAuthorization.UserAuthorizationEvidenceId ==
                snapshot.OneClickAuthorizationEvidence.EvidenceId);
        // The acknowledgement is validated with the time its line was written, not with its own
        // AcknowledgedAt.
        var ackValid = snapshot.Acknowledgement is null ||
            (snapshot.CreationAuthorization is not null &&
            LobsterLightweightHandoffProtocol.IsValidAcknowledgement(
                snapshot.Acknowledgement,
                snapshot.CreationAuthorization,
                acknowledgements[0].CreatedAt));
        // A terminal also needs exactly one open claim line with the same ids and no released or
        // recovered line for that claim.
        var terminalValid = snapshot.VerificationTerminal is null ||
            (snapshot.CreationAuthorization is not null && snapshot.Acknowledgement is not null &&
            TerminalMatchesAuthorizationAndAcknowledgement(snapshot.VerificationTerminal, snapshot.CreationAuthorization, snapshot.Acknowledgement) &&
            TerminalHasUniqueOpenClaim(records, snapshot.VerificationTerminal));
        return prepareValid && creationValid && ackValid && terminalValid
            ? new(true, snapshot)
            : new(false, EmptySnapshot);
    }

    /// <summary>
    /// Must be called under the audit mutex. A missing file is a valid, empty log, and blank lines
    /// are skipped. A null, invalid or unparsable line makes the whole read invalid rather than
    /// skipping it. Only JsonException is caught, so file access errors propagate to the caller.
    /// </summary>
    private RecordReadResult ReadRecordsCore()
    {
        if (!File.Exists(_path))
            return new(true, Array.Empty<LobsterHandoffAuditRecord>());
        var records = new List<LobsterHandoffAuditRecord>();
        foreach (var line in File.ReadLines(_path))
        {
            if (string.IsNullOrWhiteSpace(line))
                continue;
            try
            {
                var record = JsonSerializer.Deserialize<LobsterHandoffAuditRecord>(
                    line,
                    StrictJsonOptions);
                if (record is null || !RecordIsValid(record))
                    return new(false, Array.Empty<LobsterHandoffAuditRecord>());
                records.Add(record);
            }
            catch (JsonException)
            {
                return new(false, Array.Empty<LobsterHandoffAuditRecord>());
            }
        }
        return new(true, records);
    }

    /// <summary>
    /// Applies the same rules to records before they are written that ReadRecordsCore applies when
    /// reading, so this store never appends a line it would later reject.
    /// </summary>
    private static void ValidateRecord(LobsterHandoffAuditRecord record)
    {
        if (!RecordIsValid(record))
            throw new ArgumentException(
                "Lightweight handoff audit record is invalid.",
                nameof(record));
    }

    /// <summary>
    /// Checks one line in isolation: fixed schema and protocol versions, a set CreatedAt, and per
    /// phase the expected State and Outcome, valid payloads and exactly the payloads that phase
    /// carries. State is not checked for the two verification phases.
    /// </summary>
    private static bool RecordIsValid(LobsterHandoffAuditRecord record)
    {
        if (record.SchemaVersion != 1 || record.CreatedAt == default ||
            record.ProtocolVersion != "cwd.handoff.v1")
            return false;
        return record.Phase switch
        {
            "prepare" => record.State == "PrepareReserved" &&
                record.Outcome == "reserved" &&
                record.PrepareRequest is not null &&
                LobsterLightweightHandoffProtocol.IsValidPrepareRequest(record.PrepareRequest) &&
                Only(record, prepare: true),
            "prepared" => record.State == "Prepared" &&
                record.Outcome == "accepted" &&
                record.PrepareRequest is not null && record.Prepared is not null &&
                LobsterLightweightHandoffProtocol.IsValidPrepared(
                    record.Prepared,
                    record.PrepareRequest,
                    record.CreatedAt) &&
                Only(record, prepare: true, prepared: true),
            "create" => record.State == "CreateReserved" &&
                record.Outcome == "reserved" &&
                record.CreationAuthorization is not null &&
                record.OneClickAuthorizationEvidence is not null &&
                // The audit line is only a durable bridge for the preceding same-second
                // one-click authorization. Make that same-second contract structural.
                record.CreatedAt == record.CreationAuthorization.CreatedAt &&
                LobsterLightweightHandoffProtocol.IsValidCreateAuthorization(
                    record.CreationAuthorization) &&
                BasicOneClickAuthorizationIsValid(record.OneClickAuthorizationEvidence) &&
                record.CreationAuthorization.UserAuthorizationEvidenceId ==
                    record.OneClickAuthorizationEvidence.EvidenceId &&
                Only(record, creation: true, oneClick: true),
            "acknowledgement" => record.State == "Acknowledged" &&
                record.Outcome == "accepted" &&
                record.CreationAuthorization is not null && record.Acknowledgement is not null &&
                LobsterLightweightHandoffProtocol.IsValidAcknowledgement(record.Acknowledgement, record.CreationAuthorization, record.CreatedAt) &&
                Only(record, creation: true, acknowledgement: true),
            "verification_claim" => record.Outcome is "claimed" or "released" or "recovered" &&
                record.CreationAuthorization is not null && record.Acknowledgement is not null && record.VerificationClaim is not null &&
                ClaimIsValid(record.VerificationClaim) && record.VerificationClaim.Outcome == record.Outcome &&
                ClaimMatchesAuthorizationAndAcknowledgement(record.VerificationClaim, record.CreationAuthorization, record.Acknowledgement) &&
                Only(record, creation: true, acknowledgement: true, claim: true),
            "verification" => record.Outcome is "verified" or "failed" &&
                record.CreationAuthorization is not null && record.Acknowledgement is not null && record.VerificationTerminal is not null &&
                TerminalIsValid(record.VerificationTerminal) && record.VerificationTerminal.Outcome == record.Outcome &&
                record.VerificationTerminal.ObservedAt >= record.Acknowledgement.AcknowledgedAt &&
                TerminalMatchesAuthorizationAndAcknowledgement(record.VerificationTerminal, record.CreationAuthorization, record.Acknowledgement) &&
                Only(record, creation: true, acknowledgement: true, terminal: true),
            _ => false
        };
    }

    /// <summary>
    /// Every payload's presence must equal its flag. For example, a prepare line passes only with a
    /// PrepareRequest and all six other payloads null.
    /// </summary>
    private static bool Only(LobsterHandoffAuditRecord record,
        bool prepare = false, bool prepared = false, bool creation = false,
        bool oneClick = false, bool acknowledgement = false, bool claim = false, bool terminal = false) =>
        (record.PrepareRequest is not null) == prepare &&
        (record.Prepared is not null) == prepared &&
        (record.CreationAuthorization is not null) == creation &&
        (record.OneClickAuthorizationEvidence is not null) == oneClick &&
        (record.Acknowledgement is not null) == acknowledgement &&
        (record.VerificationClaim is not null) == claim &&
        (record.VerificationTerminal is not null) == terminal;

    /// <summary>
    /// Requires three canonical and pairwise distinct task ids, valid correlation ids, SHA-256
    /// strings, and an outcome among the three claim outcomes.
    /// </summary>
    private static bool ClaimIsValid(LobsterHandoffVerificationClaim claim) =>
        claim.CreatedAt != default && LobsterLightweightHandoffProtocol.IsCanonicalTaskId(claim.OriginalTaskId) &&
        LobsterLightweightHandoffProtocol.IsCanonicalTaskId(claim.RepairTaskId) && LobsterLightweightHandoffProtocol.IsCanonicalTaskId(claim.SuccessorTaskId) &&
        claim.OriginalTaskId != claim.RepairTaskId && claim.OriginalTaskId != claim.SuccessorTaskId && claim.RepairTaskId != claim.SuccessorTaskId &&
        SafeId(claim.HandoffId) && SafeId(claim.ArtifactId) && LobsterTreatmentBoxProtocol.IsSha256(claim.ArtifactSha256) &&
        SafeId(claim.PreparationId) && SafeId(claim.CreationAuthorizationId) && LobsterTreatmentBoxProtocol.IsSha256(claim.CreationAuthorizationSha256) &&
        SafeId(claim.AcknowledgementId) && SafeId(claim.VerificationClaimId) &&
        claim.Outcome is "claimed" or "released" or "recovered";

    /// <summary>
    /// ObservedAt must not be after CreatedAt, and the gap must be within MaximumEvidenceAge. For
    /// example, observed 10:00:00 and created 10:00:05 gives a 5-second age that must not exceed
    /// that limit.
    /// </summary>
    private static bool TerminalIsValid(LobsterHandoffVerificationTerminal terminal) =>
        terminal.CreatedAt != default && terminal.ObservedAt != default && terminal.ObservedAt <= terminal.CreatedAt && terminal.CreatedAt - terminal.ObservedAt <= LobsterLightweightHandoffProtocol.MaximumEvidenceAge &&
        LobsterLightweightHandoffProtocol.IsCanonicalTaskId(terminal.OriginalTaskId) && LobsterLightweightHandoffProtocol.IsCanonicalTaskId(terminal.RepairTaskId) && LobsterLightweightHandoffProtocol.IsCanonicalTaskId(terminal.SuccessorTaskId) &&
        terminal.OriginalTaskId != terminal.RepairTaskId && terminal.OriginalTaskId != terminal.SuccessorTaskId && terminal.RepairTaskId != terminal.SuccessorTaskId &&
        SafeId(terminal.HandoffId) && SafeId(terminal.ArtifactId) && LobsterTreatmentBoxProtocol.IsSha256(terminal.ArtifactSha256) &&
        SafeId(terminal.PreparationId) && SafeId(terminal.CreationAuthorizationId) && LobsterTreatmentBoxProtocol.IsSha256(terminal.CreationAuthorizationSha256) &&
        SafeId(terminal.AcknowledgementId) && SafeId(terminal.VerificationClaimId) &&
        terminal.Outcome is "verified" or "failed" &&
        LobsterLightweightHandoffProtocol.IsValidVerificationEvidenceIds(terminal.EvidenceIds);
    /// <summary>
    /// Ids compare ordinally, while both SHA-256 values compare ignoring case, so hex strings
    /// differing only in letter case still match.
    /// </summary>
    private static bool ClaimMatchesAuthorizationAndAcknowledgement(LobsterHandoffVerificationClaim claim,
        LobsterHandoffSuccessorCreateAuthorization authorization, LobsterHandoffSuccessorAcknowledgement acknowledgement) =>
        claim.OriginalTaskId == authorization.OriginalTaskId && claim.RepairTaskId == authorization.RepairTaskId &&
        claim.SuccessorTaskId == acknowledgement.SuccessorTaskId && claim.HandoffId == authorization.HandoffId &&
        claim.ArtifactId == authorization.ArtifactId && string.Equals(claim.ArtifactSha256, authorization.ArtifactSha256, StringComparison.OrdinalIgnoreCase) &&
        claim.PreparationId == authorization.PreparationId && claim.CreationAuthorizationId == authorization.CreationAuthorizationId &&
        string.Equals(claim.CreationAuthorizationSha256, authorization.CreationAuthorizationSha256, StringComparison.OrdinalIgnoreCase) &&
        claim.AcknowledgementId == acknowledgement.AcknowledgementId;
    private static bool TerminalMatchesAuthorizationAndAcknowledgement(LobsterHandoffVerificationTerminal terminal,
        LobsterHandoffSuccessorCreateAuthorization authorization, LobsterHandoffSuccessorAcknowledgement acknowledgement) =>
        terminal.OriginalTaskId == authorization.OriginalTaskId && terminal.RepairTaskId == authorization.RepairTaskId &&
        terminal.SuccessorTaskId == acknowledgement.SuccessorTaskId && terminal.HandoffId == authorization.HandoffId &&
        terminal.ArtifactId == authorization.ArtifactId && string.Equals(terminal.ArtifactSha256, authorization.ArtifactSha256, StringComparison.OrdinalIgnoreCase) &&
        terminal.PreparationId == authorization.PreparationId && terminal.CreationAuthorizationId == authorization.CreationAuthorizationId &&
        string.Equals(terminal.CreationAuthorizationSha256, authorization.CreationAuthorizationSha256, StringComparison.OrdinalIgnoreCase) &&
        terminal.AcknowledgementId == acknowledgement.AcknowledgementId;
    /// <summary>
    /// Unlike the authorization check, this also requires the terminal to name the same
    /// VerificationClaimId.
    /// </summary>
    private static bool TerminalMatchesClaim(LobsterHandoffVerificationTerminal terminal, LobsterHandoffVerificationClaim claim) =>
        terminal.OriginalTaskId == claim.OriginalTaskId && terminal.RepairTaskId == claim.RepairTaskId && terminal.SuccessorTaskId == claim.SuccessorTaskId &&
        terminal.HandoffId == claim.HandoffId && terminal.ArtifactId == claim.ArtifactId && string.Equals(terminal.ArtifactSha256, claim.ArtifactSha256, StringComparison.OrdinalIgnoreCase) &&
        terminal.PreparationId == claim.PreparationId && terminal.CreationAuthorizationId == claim.CreationAuthorizationId &&
        string.Equals(terminal.CreationAuthorizationSha256, claim.CreationAuthorizationSha256, StringComparison.OrdinalIgnoreCase) &&
        terminal.AcknowledgementId == claim.AcknowledgementId && terminal.VerificationClaimId == claim.VerificationClaimId;
    /// <summary>
    /// Looks only at claim lines with the terminal's claim id. It passes when exactly one matching
    /// line is "claimed" and none is "released" or "recovered".
    /// </summary>
    private static bool TerminalHasUniqueOpenClaim(IReadOnlyList<LobsterHandoffAuditRecord> records, LobsterHandoffVerificationTerminal terminal)
    {
        var claims = records.Where(record => record.Phase == "verification_claim" && record.VerificationClaim?.VerificationClaimId == terminal.VerificationClaimId).ToArray();
        return claims.Count(record => record.VerificationClaim?.Outcome == "claimed" && TerminalMatchesClaim(terminal, record.VerificationClaim)) == 1 &&
            !claims.Any(record => record.VerificationClaim?.Outcome is "released" or "recovered" && TerminalMatchesClaim(terminal, record.VerificationClaim));
    }

    /// <summary>
    /// Accepts evidence only when ExpiresAt is strictly after ObservedAt and no more than
    /// MaximumLifetime later; equal timestamps fail the check.
    /// </summary>
    private static bool BasicOneClickAuthorizationIsValid(
        LobsterHandoffOneClickAuthorizationEvidence evidence) =>
        // The audit store only enforces the minimum durable invariants. The
        // exact public artifact, handoff, task, and expiry binding is checked
        // by the state transaction that reserves successor creation.
        evidence.ExplicitlyAuthorized &&
        LobsterLightweightHandoffProtocol.IsCanonicalTaskId(evidence.OriginalTaskId) &&
        CwdTreatmentBoxProtocol.IsValidCorrelationId(evidence.EvidenceId) &&
        CwdTreatmentBoxProtocol.IsValidCorrelationId(evidence.HandoffId) &&
        CwdTreatmentBoxProtocol.IsValidCorrelationId(evidence.ArtifactId) &&
        LobsterTreatmentBoxProtocol.IsSha256(evidence.ArtifactSha256) &&
        evidence.SourceId == "cwd.one_click.local_explicit" &&
        evidence.ObservedAt != default &&
        evidence.ExpiresAt > evidence.ObservedAt &&
        evidence.ExpiresAt - evidence.ObservedAt <=
            LobsterLightweightHandoffProtocol.MaximumLifetime &&
        evidence.PrivacyClassification == "metadata_only";

    /// <summary>
    /// Left may be null because callers pass item.VerificationClaim, which gives false. CreatedAt
    /// and Outcome are ignored, so a released or recovered line matches the claimed line it closes.
    /// </summary>
    private static bool SameClaim(
        LobsterHandoffVerificationClaim left,
        LobsterHandoffVerificationClaim right) =>
        left is not null &&
        left.OriginalTaskId == right.OriginalTaskId && left.RepairTaskId == right.RepairTaskId &&
        left.SuccessorTaskId == right.SuccessorTaskId && left.HandoffId == right.HandoffId &&
        left.ArtifactId == right.ArtifactId && string.Equals(left.ArtifactSha256, right.ArtifactSha256, StringComparison.OrdinalIgnoreCase) &&
        left.PreparationId == right.PreparationId && left.CreationAuthorizationId == right.CreationAuthorizationId &&
        string.Equals(left.CreationAuthorizationSha256, right.CreationAuthorizationSha256, StringComparison.OrdinalIgnoreCase) &&
        left.AcknowledgementId == right.AcknowledgementId && left.VerificationClaimId == right.VerificationClaimId;

    /// <summary>
    /// Copies CreatedAt and Outcome from the claim, which RecordIsValid requires to agree, and
    /// stores the authorization and acknowledgement alongside it.
    /// </summary>
    private static LobsterHandoffAuditRecord VerificationClaimRecord(
        LobsterHandoffSuccessorCreateAuthorization authorization,
        LobsterHandoffSuccessorAcknowledgement acknowledgement,
        LobsterHandoffVerificationClaim claim,
        string state) => new()
        {
            CreatedAt = claim.CreatedAt,
            Phase = "verification_claim",
            State = state,
            Outcome = claim.Outcome,
            CreationAuthorization = authorization,
            Acknowledgement = acknowledgement,
            VerificationClaim = claim
        };

    // The claim state itself remains in the single authoritative lightweight audit log above.
    // This process-level lease only serializes candidate execution, so an OS permission ACL
    // outage cannot change the durable authority model and cannot be mistaken for corruption.
    private VerificationLeaseAcquireDisposition TryAcquireVerificationLease(LobsterHandoffSuccessorCreateAuthorization authorization, out FileVerificationExecutionLease? lease)
    {
        // Null on every path except Acquired, so callers can rely on a non-null lease only for
        // that result.
        lease = null;
        // The file name is the lease key hash, placed in a sibling directory named after the audit
        // file, for example "<audit path>.verification-leases/<64 hex>.lock".
        var key = ComputeLeaseKey(_path, authorization);
        var leasePath = Path.Combine(_path + ".verification-leases", key + ".lock");
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(leasePath)!);
            // A retained nonblocking advisory lock owns only this audit key. Windows still
            // reports a read-sharing conflict, while POSIX advisory locks are dropped by the OS
            // if the process crashes. Unexpected filesystem faults remain unavailable.
            var stream = new FileStream(leasePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1);
            // The open stream now belongs to the lease, and disposing the lease closes it and
            // gives up the lock.
            lease = new(_path, key, stream);
            return VerificationLeaseAcquireDisposition.Acquired;
        }
        catch (IOException exception) when (IsConfirmedSharingViolation(exception))
        {
            return VerificationLeaseAcquireDisposition.Busy;
        }
        catch (Exception exception) when (
            exception is IOException or
            UnauthorizedAccessException or
            NotSupportedException or
            System.Security.SecurityException)
        {
            return VerificationLeaseAcquireDisposition.Unavailable;
        }
    }

    /// <summary>
    /// Accepts only this store's own lease type, still held and created for the same normalized
    /// audit path.
    /// </summary>
    private FileVerificationExecutionLease? TryGetOwnedLease(ILobsterHandoffVerificationExecutionLease lease) =>
        lease is FileVerificationExecutionLease owned && owned.IsOwnedBy(_path) ? owned : null;

    /// <summary>
    /// The mask keeps the low 16 bits of HResult, where the native error code sits.
    /// </summary>
    private static bool IsConfirmedSharingViolation(IOException exception) =>
        // The Windows HResult values are stable native error mappings: 32 is a
        // sharing violation and 33 is its lock violation alias.
        OperatingSystem.IsWindows() && (exception.HResult & 0xFFFF) is 32 or 33;

    /// <summary>
    /// Hashes the normalized path and three ids joined with '|', giving a 64-character lowercase
    /// hex key. The path is uppercased on Windows so case variants of the same file produce the
    /// same key.
    /// </summary>
    private static string ComputeLeaseKey(string path, string originalTaskId, string handoffId, string creationAuthorizationId)
    {
        var fullPath = Path.GetFullPath(path);
        if (OperatingSystem.IsWindows()) fullPath = fullPath.ToUpperInvariant();
        var material = Encoding.UTF8.GetBytes(string.Join('|', fullPath, originalTaskId, handoffId, creationAuthorizationId));
        return Convert.ToHexString(SHA256.HashData(material)).ToLowerInvariant();
    }

    /// <summary>
    /// Both overloads hash the same three fields, so the key computed from the authorization at
    /// claim time equals the key computed from the claim later, because the claim copies those ids.
    /// </summary>
    private static string ComputeLeaseKey(string path, LobsterHandoffSuccessorCreateAuthorization authorization) =>
        ComputeLeaseKey(path, authorization.OriginalTaskId, authorization.HandoffId, authorization.CreationAuthorizationId);

    private static string ComputeLeaseKey(string path, LobsterHandoffVerificationClaim claim) =>
        ComputeLeaseKey(path, claim.OriginalTaskId, claim.HandoffId, claim.CreationAuthorizationId);

    /// <summary>
    /// Creates the directory if needed and writes one serialized record plus a newline. The mutex
    /// held by every caller keeps appends from interleaving.
    /// </summary>
    private void AppendCore(LobsterHandoffAuditRecord record)
    {
        var directory = Path.GetDirectoryName(_path);
        if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);
        File.AppendAllText(
            _path,
            JsonSerializer.Serialize(record, WatchdogJson.Options) +
            Environment.NewLine);
    }

    /// <summary>
    /// Compares the serialized JSON under the shared options, so every serialized field counts. A
    /// null on either side is never the same.
    /// </summary>
    private static bool SameMetadata<T>(T left, T right) =>
        left is not null && right is not null &&
        JsonSerializer.Serialize(left, WatchdogJson.Options) ==
        JsonSerializer.Serialize(right, WatchdogJson.Options);

    private static bool SafeId(string? value) =>
        CwdTreatmentBoxProtocol.IsValidCorrelationId(value);

    /// <summary>
    /// Lets TryReadSnapshot set its out value and return validity in a single expression after the
    /// mutex call.
    /// </summary>
    private static bool AssignSnapshot(
        SnapshotReadResult result,
        out LobsterHandoffSnapshot snapshot)
    {
        snapshot = result.Value;
        return result.IsValid;
    }

    /// <summary>
    /// IsValid false always comes with an empty list, so callers check the flag before using
    /// Records.
    /// </summary>
    private sealed record RecordReadResult(
        bool IsValid,
        IReadOnlyList<LobsterHandoffAuditRecord> Records);

    private sealed record SnapshotReadResult(
        bool IsValid,
        LobsterHandoffSnapshot Value);

    private enum VerificationLeaseAcquireDisposition
    {
        Acquired,
        Busy,
        Unavailable
    }

    /// <summary>
    /// Holds the open lock-file stream for one handoff key; the lock lasts until Dispose closes the
    /// stream.
    /// </summary>
    private sealed class FileVerificationExecutionLease : ILobsterHandoffVerificationExecutionLease
    {
        private readonly string _auditPath;
        private FileStream? _stream;

        public FileVerificationExecutionLease(string auditPath, string correlationKey, FileStream stream)
        {
            _auditPath = auditPath;
            _stream = stream;
            CorrelationKey = correlationKey;
        }

        /// <summary>
        /// Volatile read, so a Dispose on another thread is seen as released.
        /// </summary>
        public bool IsHeld => Volatile.Read(ref _stream) is not null;
        public string CorrelationKey { get; }

        /// <summary>
        /// Compares paths ignoring case on Windows, matching how ComputeLeaseKey uppercases there.
        /// </summary>
        internal bool IsOwnedBy(string auditPath) =>
            IsHeld && string.Equals(_auditPath, auditPath, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);

        /// <summary>
        /// Requires both the same audit path and the key recomputed from the claim.
        /// </summary>
        internal bool Matches(string auditPath, string key) =>
            IsOwnedBy(auditPath) && CorrelationKey == key;

        /// <summary>
        /// The exchange hands the stream to exactly one caller, so repeated or concurrent Dispose
        /// calls close it once and IsHeld becomes false.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref _stream, null)?.Dispose();
    }
}
