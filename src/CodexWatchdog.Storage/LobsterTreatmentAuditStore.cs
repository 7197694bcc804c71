/*
 * Keeps an append-only audit log of treatment records, one JSON object per line in a single file,
 * and enforces the order in which phases may be written: request, adjudication, authorization
 * reservation and send, step result, verification claim, and verification terminal. Each public
 * read or write runs inside LobsterPathMutex.TryExecute keyed by the file path and "audit", so a
 * write's checks and its append happen under one hold of that mutex. Reservations and verification
 * claims, releases and terminals have dedicated methods, and TryAppend refuses those record kinds.
 * Verification first takes a per-authorization lease file, which the Claimed result hands to the
 * caller and which must be passed back to release or complete that claim.
 */
using System.Security.Cryptography;
using System.Text;
using CodexWatchdog.Core;

namespace CodexWatchdog.Storage;

/// <summary>
/// Holds no in-memory copy of the log: every check rereads the whole file, so the file alone is the
/// state shared between calls and between store instances.
/// </summary>
public sealed class LobsterTreatmentAuditStore : ILobsterTreatmentAuditStore
{
    /// <summary>
    /// Absolute audit file path; it is also the input to the mutex name, the lease directory and
    /// lease keys, and the value a handed-back lease is compared against.
    /// </summary>
    private readonly string _path;

    public LobsterTreatmentAuditStore(string path)
    {
        // Normalizing here means relative and absolute spellings of the same file give the same
        // lease keys and compare equal in IsOwnedBy.
        _path = Path.GetFullPath(path);
    }

    /// <summary>
    /// Returns the name LobsterPathMutex derives for this path with the "audit" tag, the same tag
    /// every TryExecute call in this class passes.
    /// </summary>
    public static string GetCrossProcessMutexName(string path) => LobsterPathMutex.GetName(path, "audit");

    /// <summary>
    /// Lease files sit in a sibling directory named after the audit file plus
    /// ".verification-leases", one file per target, round and authorization, named by the hex key;
    /// e.g. audit path /x/a.jsonl gives /x/a.jsonl.verification-leases/&lt;64 hex chars&gt;.lock.
    /// </summary>
    public static string GetVerificationExecutionLeasePath(string path, string targetId, string roundId, string authorizationId)
    {
        var fullPath = Path.GetFullPath(path);
        var key = ComputeVerificationExecutionLeaseKey(fullPath, targetId, roundId, authorizationId);
        return Path.Combine(fullPath + ".verification-leases", key + ".lock");
    }

    /// <summary>
    /// General append for phases with no atomic API. Throws for invalid records and for kinds that
    /// have their own methods; returns false when the mutex is not obtained or when TryAppendLocked
    /// refuses the record as a duplicate or out of order.
    /// </summary>
    public bool TryAppend(LobsterTreatmentAuditRecord record)
    {
        Validate(record);
        // Reserved authorizations need the per-round conflict checks in
        // ReserveAuthorizationLocked, so only sent, failed and the other authorization outcomes
        // come through here.
        if (record.Phase == "authorization" && record.Outcome == "reserved")
        {
            throw new ArgumentException(
                "Authorization reservations must use the atomic reservation API.",
                nameof(record));
        }

        // Every verification-phase record, claim or terminal, whatever its outcome, depends on the
        // lease and claim bookkeeping of the dedicated methods.
        if (record.Phase is "verification" or "verification_claim")
        {
            throw new ArgumentException(
                "Verification claims and terminals must use their atomic APIs.",
                nameof(record));
        }

        // TryExecute's return says whether the locked delegate ran and appended is that delegate's
        // result, so both must be true for a write to be reported.
        return LobsterPathMutex.TryExecute(_path, "audit", () => TryAppendLocked(record), out var appended) && appended;
    }

    /// <summary>
    /// Reserves a step authorization for a target and round, allowing at most one reservation per
    /// round. Returns Reserved with the new record, Existing or Conflict with the first stored
    /// reservation, Conflict with null when a step result or verification already closed the round,
    /// or Unavailable when the mutex is not obtained.
    /// </summary>
    public LobsterAuthorizationReservationResult ReserveAuthorization(
        LobsterStepAuthorization authorization,
        IReadOnlyList<LobsterAdjudicationReview> reviews,
        DateTimeOffset reservedAt)
    {
        ArgumentNullException.ThrowIfNull(authorization);
        ArgumentNullException.ThrowIfNull(reviews);
        // The serialized text is discarded; the call runs the protocol's own checks on the
        // authorization before any record is built, and ReservationPayloadIsValid treats an
        // ArgumentException from the same call as an invalid record.
        _ = LobsterTreatmentBoxProtocol.SerializeStepAuthorization(authorization);
        var record = LobsterTreatmentAuditRecord.CreateAuthorizationReservation(
            authorization,
            reviews,
            reservedAt);
        // Validate throws before the mutex is taken, so a malformed reservation never reaches the
        // file.
        Validate(record);
        // A mutex failure becomes Unavailable with no record, which callers can tell apart from
        // Conflict.
        return LobsterPathMutex.TryExecute(
            _path,
            "audit",
            () => ReserveAuthorizationLocked(authorization, reviews, record),
            out var result)
            ? result
            : new LobsterAuthorizationReservationResult(
                LobsterAuthorizationReservationDisposition.Unavailable,
                null);
    }

    /// <summary>
    /// Starts verification of an accepted step by taking the per-authorization lease file first and
    /// the audit mutex second. On Claimed the lease travels out inside the result and stays held
    /// until ReleaseVerificationClaim or CompleteVerification; every other outcome disposes it in
    /// the finally block. Busy comes only from a confirmed sharing conflict on the lease file;
    /// other lease or mutex failures are Unavailable.
    /// </summary>
    public LobsterVerificationClaimResult ClaimVerification(
        LobsterStepAuthorization authorization,
        DateTimeOffset claimedAt)
    {
        ArgumentNullException.ThrowIfNull(authorization);
        _ = LobsterTreatmentBoxProtocol.SerializeStepAuthorization(authorization);

        var leaseDisposition = TryAcquireVerificationExecutionLease(
            authorization,
            out var executionLease);
        // The null test also lets the compiler treat executionLease as non-null below, so the
        // finally block disposes it without a further check.
        if (leaseDisposition != VerificationLeaseAcquireDisposition.Acquired || executionLease is null)
        {
            return new LobsterVerificationClaimResult(
                leaseDisposition == VerificationLeaseAcquireDisposition.Busy
                    ? LobsterVerificationClaimDisposition.Busy
                    : LobsterVerificationClaimDisposition.Unavailable,
                null,
                null,
                null);
        }

        // Flips only on the Claimed path; every other exit, including an exception from the locked
        // work, releases the lease file.
        var ownershipTransferred = false;
        try
        {
            // The audit mutex is entered only while the lease is held, so the claim bookkeeping
            // below runs with this authorization's lease file open.
            if (!LobsterPathMutex.TryExecute(
                _path,
                "audit",
                () => ClaimVerificationLocked(authorization, claimedAt),
                out var result))
            {
                return new LobsterVerificationClaimResult(
                    LobsterVerificationClaimDisposition.Unavailable,
                    null,
                    null,
                    null);
            }

            // Invalid and Terminal results go back exactly as the locked method built them, with
            // no lease attached.
            if (result.Disposition != LobsterVerificationClaimDisposition.Claimed)
                return result;

            // The with expression copies the result record, so the lease is set on a fresh
            // instance rather than on the one the delegate returned.
            var claimed = result with { };
            claimed.ExecutionLease = executionLease;
            ownershipTransferred = true;
            return claimed;
        }
        finally
        {
            if (!ownershipTransferred)
                executionLease.Dispose();
        }
    }

    /// <summary>
    /// Gives up an open claim without a verification result by appending a released copy of it.
    /// Returns false without writing when the lease is not a live lease of this store, when the
    /// claim is not a claimed record whose key matches the lease, when the mutex is not obtained,
    /// or when the locked checks fail; an owned lease is disposed in every one of these cases.
    /// </summary>
    public bool ReleaseVerificationClaim(
        LobsterTreatmentAuditRecord claim,
        ILobsterVerificationExecutionLease executionLease,
        DateTimeOffset releasedAt)
    {
        ArgumentNullException.ThrowIfNull(executionLease);
        // A lease of another type, from another audit file, or already disposed is refused and
        // left untouched.
        if (TryGetOwnedExecutionLease(executionLease) is not { } ownedLease)
            return false;

        using (ownedLease)
        {
            // The null check sits inside the using block, so a null claim still releases the lease
            // before the exception leaves.
            ArgumentNullException.ThrowIfNull(claim);
            // The lease key is recomputed from the claim's target, round and authorization, so a
            // lease taken for one authorization cannot release another's claim.
            if (claim.Phase != "verification_claim" ||
                claim.Outcome != "claimed" ||
                !LeaseMatchesClaim(ownedLease, claim))
            {
                return false;
            }

            return LobsterPathMutex.TryExecute(
                _path,
                "audit",
                () => ReleaseVerificationClaimLocked(claim, releasedAt),
                out var released) && released;
        }
    }

    /// <summary>
    /// Writes the verification terminal for a claim. The terminal must be a verification record
    /// carrying the claim's correlation ids and its VerificationClaimId; the owned lease is
    /// disposed after the attempt whether or not the terminal is appended.
    /// </summary>
    public bool CompleteVerification(
        LobsterTreatmentAuditRecord claim,
        ILobsterVerificationExecutionLease executionLease,
        LobsterTreatmentAuditRecord terminal)
    {
        ArgumentNullException.ThrowIfNull(executionLease);
        if (TryGetOwnedExecutionLease(executionLease) is not { } ownedLease)
            return false;

        using (ownedLease)
        {
            ArgumentNullException.ThrowIfNull(claim);
            ArgumentNullException.ThrowIfNull(terminal);
            // Validate throws inside the using block, so an invalid terminal also releases the
            // lease.
            Validate(terminal);
            if (claim.Phase != "verification_claim" ||
                claim.Outcome != "claimed" ||
                terminal.Phase != "verification" ||
                !LeaseMatchesClaim(ownedLease, claim) ||
                !TerminalMatchesClaim(terminal, claim))
            {
                return false;
            }

            return LobsterPathMutex.TryExecute(
                _path,
                "audit",
                () => CompleteVerificationLocked(claim, terminal),
                out var appended) && appended;
        }
    }

    /// <summary>
    /// A mutex failure collapses into an empty list here, so callers of ReadAll cannot tell "no
    /// records" from "not read"; TryReadAll keeps that distinction.
    /// </summary>
    public IReadOnlyList<LobsterTreatmentAuditRecord> ReadAll() =>
        TryReadAll(out var records) ? records : Array.Empty<LobsterTreatmentAuditRecord>();

    /// <summary>
    /// Reads under the same mutex the writers use, so the list reflects the file between two whole
    /// locked operations of this class.
    /// </summary>
    public bool TryReadAll(out IReadOnlyList<LobsterTreatmentAuditRecord> records) =>
        LobsterPathMutex.TryExecute(_path, "audit", ReadAllCore, out records);

    /// <summary>
    /// Returns false for an ill-formed id without reading the file, and also when the file cannot
    /// be read under the mutex; only the authorization id is matched, not the target or round.
    /// </summary>
    public bool HasAcceptedStepResult(string authorizationId)
    {
        if (!CwdTreatmentBoxProtocol.IsValidCorrelationId(authorizationId))
            return false;

        return TryReadAll(out var records) && records.Any(record =>
            record.Phase == "step_result" &&
            record.Outcome == "accepted" &&
            record.AuthorizationId == authorizationId);
    }

    /// <summary>
    /// Runs under the audit mutex and applies three refusals in order before appending; any refusal
    /// returns false and writes nothing.
    /// </summary>
    private bool TryAppendLocked(LobsterTreatmentAuditRecord record)
    {
        var records = ReadAllCore();
        // A sent or failed authorization needs a prior reservation with the same target, round,
        // adjudication, authorization and action ids; e.g. "sent" for authorization X with no
        // reserved X in the file returns false.
        if (record.Phase == "authorization" &&
            record.Outcome is "sent" or "failed" &&
            !records.Any(existing =>
                existing.Phase == "authorization" &&
                existing.Outcome == "reserved" &&
                existing.TargetId == record.TargetId &&
                existing.RoundId == record.RoundId &&
                existing.AdjudicationId == record.AdjudicationId &&
                existing.AuthorizationId == record.AuthorizationId &&
                existing.ActionId == record.ActionId))
        {
            return false;
        }
        // Only one non-pending step result may exist per target, round and authorization, even
        // when outcomes differ; e.g. a "rejected" after an "accepted" for the same ids is refused.
        if (IsTerminal(record) && records.Any(existing =>
            IsTerminal(existing) &&
            SameTerminalCorrelation(existing, record)))
        {
            return false;
        }
        // An exact repeat by correlation ids, phase and outcome is refused, so a retried append
        // returns false instead of writing a second line; e.g. a second request "sent" for the
        // same target and round.
        if (records.Any(existing => SamePhase(existing, record)))
        {
            return false;
        }

        AppendCore(record);
        return true;
    }

    /// <summary>
    /// Runs under the audit mutex; reservations are looked up by target and round only, so a round
    /// holds at most one reservation whatever its authorization id.
    /// </summary>
    private LobsterAuthorizationReservationResult ReserveAuthorizationLocked(
        LobsterStepAuthorization authorization,
        IReadOnlyList<LobsterAdjudicationReview> reviews,
        LobsterTreatmentAuditRecord record)
    {
        var records = ReadAllCore();
        var reservations = records
            .Where(item => item.TargetId == authorization.TargetId &&
                           item.RoundId == authorization.RoundId &&
                           item.Phase == "authorization" &&
                           item.Outcome == "reserved")
            .ToArray();
        // A single identical reservation is Existing (a replay), so a retry after a crash succeeds; a
        // differing reservation, or more than one, is a Conflict. Either way the first reservation
        // is returned.
        if (reservations.Length > 0)
        {
            var existing = reservations[0];
            return new LobsterAuthorizationReservationResult(
                reservations.Length == 1 &&
                    ReservationMatches(existing, authorization, reviews)
                    ? LobsterAuthorizationReservationDisposition.Existing
                    : LobsterAuthorizationReservationDisposition.Conflict,
                existing);
        }

        // With no reservation yet, a round already closed by a non-pending step result or any
        // verification terminal is a Conflict with no record to return.
        if (records.Any(item => item.TargetId == authorization.TargetId &&
                                item.RoundId == authorization.RoundId &&
                                item.Phase is "step_result" or "verification" &&
                                item.Outcome != "pending"))
        {
            return new LobsterAuthorizationReservationResult(
                LobsterAuthorizationReservationDisposition.Conflict,
                null);
        }

        // The appended record is the one built and validated by the caller before the mutex was
        // taken.
        AppendCore(record);
        return new LobsterAuthorizationReservationResult(
            LobsterAuthorizationReservationDisposition.Reserved,
            record);
    }

    /// <summary>
    /// Runs under the audit mutex while the caller holds the lease. Checks the accepted step,
    /// replays an existing terminal, closes earlier open claims as recovered, and finally appends a
    /// fresh claim with a new id.
    /// </summary>
    private LobsterVerificationClaimResult ClaimVerificationLocked(
        LobsterStepAuthorization authorization,
        DateTimeOffset claimedAt)
    {
        var records = ReadAllCore();
        var accepted = records.Where(record =>
            record.Phase == "step_result" &&
            record.Outcome == "accepted" &&
            record.TargetId == authorization.TargetId &&
            record.RoundId == authorization.RoundId &&
            record.AuthorizationId == authorization.AuthorizationId).ToArray();
        // Verification needs exactly one accepted step result for this authorization; zero or
        // several is Invalid.
        if (accepted.Length != 1 ||
            !AcceptedMatchesAuthorization(accepted[0], authorization))
        {
            return new LobsterVerificationClaimResult(
                LobsterVerificationClaimDisposition.Invalid,
                null,
                null,
                null);
        }

        var terminals = records.Where(record =>
            record.Phase == "verification" &&
            record.TargetId == authorization.TargetId &&
            record.RoundId == authorization.RoundId &&
            record.AuthorizationId == authorization.AuthorizationId).ToArray();
        // One existing terminal is replayed as Terminal only when it matches the
        // authorization and traces back to exactly one unreleased claim; anything inconsistent is
        // Invalid.
        if (terminals.Length > 1 || terminals.Length == 1 &&
            (!TerminalMatchesAuthorization(terminals[0], authorization, accepted[0]) ||
             !TerminalHasUniqueOpenClaim(records, terminals[0])))
        {
            return new LobsterVerificationClaimResult(
                LobsterVerificationClaimDisposition.Invalid,
                null,
                null,
                null);
        }

        if (terminals.Length == 1)
        {
            return new LobsterVerificationClaimResult(
                LobsterVerificationClaimDisposition.Terminal,
                null,
                terminals[0],
                null);
        }

        var claims = records.Where(record =>
            record.Phase == "verification_claim" &&
            record.TargetId == authorization.TargetId &&
            record.RoundId == authorization.RoundId &&
            record.AuthorizationId == authorization.AuthorizationId).ToArray();
        // Claim records for this authorization, in any outcome, must also match its package hash,
        // adjudication and action ids; a single mismatch makes the whole state Invalid.
        if (claims.Any(record => !ClaimMatchesAuthorization(record, authorization)))
        {
            return new LobsterVerificationClaimResult(
                LobsterVerificationClaimDisposition.Invalid,
                null,
                null,
                null);
        }

        // Ids already closed by a released or recovered record. The ! is backed by
        // PhaseCorrelationIsValid, which requires a valid VerificationClaimId on every
        // verification_claim record that ReadAllCore keeps.
        var released = claims
            .Where(record => record.Outcome is "released" or "recovered")
            .Select(record => record.VerificationClaimId!)
            .ToHashSet(StringComparer.Ordinal);
        // Because the caller now holds this authorization's lease, any claim still open is treated
        // as abandoned and closed with a recovered copy stamped claimedAt; e.g. c1 claimed, c1
        // released, c2 claimed gives one recovered record, for c2.
        foreach (var openClaim in claims.Where(record =>
                     record.Outcome == "claimed" &&
                     !released.Contains(record.VerificationClaimId!)))
        {
            // The copy keeps all ids, including VerificationClaimId, so SameClaim and
            // TerminalHasUniqueOpenClaim later match it against the original claim.
            var recovered = openClaim with
            {
                CreatedAt = claimedAt,
                Outcome = "recovered",
            };
            Validate(recovered);
            AppendCore(recovered);
        }

        // The new claim carries only the authorization's correlation ids plus a fresh
        // "verification-" id with 32 hex digits from the N format, and no treatment payload, as
        // PhaseCorrelationIsValid requires for claimed records.
        var claim = new LobsterTreatmentAuditRecord
        {
            CreatedAt = claimedAt,
            Phase = "verification_claim",
            TargetId = authorization.TargetId,
            RoundId = authorization.RoundId,
            PackageSha256 = authorization.PackageSha256,
            AdjudicationId = authorization.AdjudicationId,
            AuthorizationId = authorization.AuthorizationId,
            ActionId = authorization.ActionId,
            VerificationClaimId = $"verification-{Guid.NewGuid():N}",
            Outcome = "claimed",
        };
        Validate(claim);
        AppendCore(claim);
        return new LobsterVerificationClaimResult(
            LobsterVerificationClaimDisposition.Claimed,
            claim,
            null,
            null);
    }

    /// <summary>
    /// Appends a released copy only when the exact claim is in the file, it has not yet been
    /// released or recovered, and no verification terminal exists for its target, round and
    /// authorization, so a claim is released at most once and never after completion.
    /// </summary>
    private bool ReleaseVerificationClaimLocked(
        LobsterTreatmentAuditRecord claim,
        DateTimeOffset releasedAt)
    {
        var records = ReadAllCore();
        if (!records.Any(record => SameClaim(record, claim, "claimed")) ||
            records.Any(record => SameClaim(record, claim, "released") ||
                                 SameClaim(record, claim, "recovered")) ||
            records.Any(record => record.Phase == "verification" &&
                                 record.TargetId == claim.TargetId &&
                                 record.RoundId == claim.RoundId &&
                                 record.AuthorizationId == claim.AuthorizationId))
        {
            return false;
        }

        // Only the time and outcome change; the copied ids are what later SameClaim lookups key
        // on.
        var released = claim with
        {
            CreatedAt = releasedAt,
            Outcome = "released",
        };
        Validate(released);
        AppendCore(released);
        return true;
    }

    /// <summary>
    /// Appends the terminal only when the round has exactly one accepted step matching both claim
    /// and terminal, exactly one claimed record with this claim id, no release or recovery of it,
    /// and no terminal yet for the authorization. A claim that a later ClaimVerification marked
    /// recovered therefore cannot complete: its holder's CompleteVerification returns false.
    /// </summary>
    private bool CompleteVerificationLocked(
        LobsterTreatmentAuditRecord claim,
        LobsterTreatmentAuditRecord terminal)
    {
        var records = ReadAllCore();
        var accepted = records.Where(record =>
            record.Phase == "step_result" &&
            record.Outcome == "accepted" &&
            record.TargetId == claim.TargetId &&
            record.RoundId == claim.RoundId &&
            record.AuthorizationId == claim.AuthorizationId).ToArray();
        if (accepted.Length != 1 ||
            !AcceptedMatchesClaim(accepted[0], claim) ||
            !TerminalMatchesAccepted(terminal, accepted[0]) ||
            records.Count(record => SameClaim(record, claim, "claimed")) != 1 ||
            records.Any(record => SameClaim(record, claim, "released") ||
                                 SameClaim(record, claim, "recovered")) ||
            records.Any(record => record.Phase == "verification" &&
                                 record.TargetId == claim.TargetId &&
                                 record.RoundId == claim.RoundId &&
                                 record.AuthorizationId == claim.AuthorizationId))
        {
            return false;
        }

        AppendCore(terminal);
        return true;
    }

    /// <summary>
    /// A missing file reads as empty. Blank lines, lines that fail to deserialize, JSON null and
    /// records failing IsValid are skipped, so every returned record satisfies IsValid; file I/O
    /// errors are not caught here.
    /// </summary>
    private IReadOnlyList<LobsterTreatmentAuditRecord> ReadAllCore()
    {
        if (!File.Exists(_path))
            return Array.Empty<LobsterTreatmentAuditRecord>();

        var records = new List<LobsterTreatmentAuditRecord>();
        foreach (var line in File.ReadLines(_path))
        {
            if (string.IsNullOrWhiteSpace(line))
                continue;
            try
            {
                var record = System.Text.Json.JsonSerializer.Deserialize<LobsterTreatmentAuditRecord>(
                    line,
                    WatchdogJson.Options);
                if (record is not null && IsValid(record))
                    records.Add(record);
            }
            catch (System.Text.Json.JsonException)
            {
            }
        }

        return records;
    }

    /// <summary>
    /// Throws ArgumentException for an invalid record; write paths call it before appending so that
    /// only records ReadAllCore would keep get written.
    /// </summary>
    private static void Validate(LobsterTreatmentAuditRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        if (!IsValid(record))
            throw new ArgumentException("Lobster treatment audit record is invalid.", nameof(record));
    }

    /// <summary>
    /// Shared by writes, through Validate, and reads, through ReadAllCore, so one definition
    /// governs both. Requires schema 1, protocol "cwd.box.v3", a set CreatedAt, a canonical target
    /// GUID, a valid round id and package hash, well-formed optional ids, a known action and an
    /// outcome from the fixed list; PhaseCorrelationIsValid then narrows outcomes and fields per
    /// phase.
    /// </summary>
    private static bool IsValid(LobsterTreatmentAuditRecord record) =>
        record.SchemaVersion == 1 &&
        record.CreatedAt != default &&
        record.ProtocolVersion == "cwd.box.v3" &&
        record.Phase is "request" or "adjudication" or "authorization" or
            "step_result" or "verification_claim" or "verification" &&
        IsCanonicalTargetId(record.TargetId) &&
        CwdTreatmentBoxProtocol.IsValidCorrelationId(record.RoundId) &&
        LobsterTreatmentBoxProtocol.IsSha256(record.PackageSha256) &&
        IsOptionalId(record.AdjudicationId) &&
        IsOptionalId(record.AuthorizationId) &&
        IsOptionalSha256(record.AuthorizationSha256) &&
        IsOptionalId(record.SituationId) &&
        IsOptionalId(record.SolutionId) &&
        IsOptionalId(record.ActionId) &&
        IsOptionalId(record.BackupId) &&
        IsOptionalId(record.RollbackId) &&
        IsOptionalId(record.VerificationClaimId) &&
        (string.IsNullOrEmpty(record.SafetyLevel) ||
         record.SafetyLevel is "A1" or "A2") &&
        IdsAreSafe(record.EvidenceIds, requireAny: false) &&
        record.ReviewDecisions is not null &&
        record.ReusableLessons is not null &&
        (string.IsNullOrEmpty(record.ActionId) || IsKnownAction(record.ActionId)) &&
        PhaseCorrelationIsValid(record) &&
        record.Outcome is "reserved" or "accepted" or "rejected" or "resolved" or
            "released" or "sent" or "pending" or "unknown" or "stopped" or
            "claimed" or "failed" or "still_present" or "needs_owner_confirmation" or
            "recovered";

    /// <summary>
    /// Decides per phase and outcome which ids must be present and which payloads must be empty;
    /// e.g. an accepted adjudication needs an AdjudicationId while pending or rejected must have
    /// none, a reserved authorization is checked in full by ReservationPayloadIsValid, and
    /// verification is valid only as resolved, still_present or unknown with a claim id. Any other
    /// phase is false.
    /// </summary>
    private static bool PhaseCorrelationIsValid(LobsterTreatmentAuditRecord record) => record.Phase switch
    {
        "request" => record.Outcome is "sent" or "failed" &&
                     string.IsNullOrEmpty(record.AdjudicationId) &&
                     string.IsNullOrEmpty(record.AuthorizationId) &&
                     string.IsNullOrEmpty(record.ActionId) &&
                     HasNoTreatmentPayload(record) &&
                     HasNoClaimPayload(record),
        "adjudication" => record.Outcome is "pending" or "accepted" or "rejected" &&
                          string.IsNullOrEmpty(record.AuthorizationId) &&
                          string.IsNullOrEmpty(record.ActionId) &&
                          HasNoTreatmentPayload(record) &&
                          HasNoClaimPayload(record) &&
                          (record.Outcome == "accepted"
                              ? CwdTreatmentBoxProtocol.IsValidCorrelationId(record.AdjudicationId)
                              : string.IsNullOrEmpty(record.AdjudicationId)),
        "authorization" => record.Outcome is "needs_owner_confirmation" or "stopped" or "rejected"
                               ? CwdTreatmentBoxProtocol.IsValidCorrelationId(record.AdjudicationId) &&
                                 string.IsNullOrEmpty(record.AuthorizationId) &&
                                 CwdTreatmentBoxProtocol.IsValidCorrelationId(record.ActionId) &&
                                 HasNoTreatmentPayload(record) &&
                                 HasNoClaimPayload(record)
                               : record.Outcome == "reserved"
                                   ? ReservationPayloadIsValid(record)
                               : record.Outcome is "sent" or "failed" &&
                                 HasBasicActionCorrelation(record) &&
                                 HasNoTreatmentPayload(record) &&
                                 HasNoClaimPayload(record),
        "step_result" => record.Outcome == "accepted"
                             ? AcceptedStepPayloadIsValid(record)
                         : record.Outcome is "pending" or "rejected" &&
                           HasBasicActionCorrelation(record) &&
                           HasNoTreatmentPayload(record) &&
                           HasNoClaimPayload(record),
        "verification_claim" => record.Outcome == "claimed"
                                    ? HasBasicActionCorrelation(record) &&
                                      HasNoTreatmentPayload(record) &&
                                      CwdTreatmentBoxProtocol.IsValidCorrelationId(
                                          record.VerificationClaimId)
                                    : record.Outcome is "released" or "recovered" &&
                                      HasBasicActionCorrelation(record) &&
                                      HasNoTreatmentPayload(record) &&
                                      CwdTreatmentBoxProtocol.IsValidCorrelationId(
                                          record.VerificationClaimId),
        "verification" => record.Outcome is "resolved" or "still_present" or "unknown"
                              ? HasBasicActionCorrelation(record) &&
                                HasNoTreatmentPayload(record) &&
                                CwdTreatmentBoxProtocol.IsValidCorrelationId(record.VerificationClaimId)
                              : false,
        _ => false,
    };

    /// <summary>
    /// Requires a reserved authorization to carry a complete authorization payload and reviews,
    /// then rebuilds the authorization with ToAuthorization and passes it to the protocol
    /// serializer; an ArgumentException from either call makes the record invalid instead of
    /// escaping.
    /// </summary>
    private static bool ReservationPayloadIsValid(LobsterTreatmentAuditRecord record)
    {
        // The lifetime must be positive and no longer than MaxAuthorizationLifetime, and there
        // must be 1 to 32 reviews with distinct situation ids.
        var invalid = !CwdTreatmentBoxProtocol.IsValidCorrelationId(record.AdjudicationId) ||
                        !CwdTreatmentBoxProtocol.IsValidCorrelationId(record.AuthorizationId) ||
                        !LobsterTreatmentBoxProtocol.IsSha256(record.AuthorizationSha256) ||
                        !CwdTreatmentBoxProtocol.IsValidCorrelationId(record.SituationId) ||
                        !CwdTreatmentBoxProtocol.IsValidCorrelationId(record.SolutionId) ||
                        !CwdTreatmentBoxProtocol.IsValidCorrelationId(record.ActionId) ||
                        record.SafetyLevel is not ("A1" or "A2") ||
                        !IdsAreSafe(record.EvidenceIds, requireAny: true) ||
                        record.AuthorizationCreatedAt == default ||
                        record.AuthorizationExpiresAt <= record.AuthorizationCreatedAt ||
                        record.AuthorizationExpiresAt - record.AuthorizationCreatedAt >
                            LobsterTreatmentBoxProtocol.MaxAuthorizationLifetime ||
                        record.ReviewDecisions is not { Count: > 0 and <= 32 } reviewDecisions ||
                        reviewDecisions.Any(review => review is null) ||
                        reviewDecisions.Select(review => review.SituationId)
                            .Distinct(StringComparer.Ordinal).Count() != reviewDecisions.Count ||
                        !reviewDecisions.All(ReviewIsValid) ||
                        !HasNoStepPayload(record) ||
                        !HasNoClaimPayload(record);
        if (invalid)
            return false;

        try
        {
            _ = LobsterTreatmentBoxProtocol.SerializeStepAuthorization(record.ToAuthorization());
            return true;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// An accepted step must carry the authorization payload, no reviews and no claim id, and a
    /// StepAcceptedAt equal to CreatedAt inside [AuthorizationCreatedAt, AuthorizationExpiresAt);
    /// e.g. created 10:00, expires 10:15, accepted 10:15 is rejected because the end is exclusive.
    /// </summary>
    private static bool AcceptedStepPayloadIsValid(LobsterTreatmentAuditRecord record)
    {
        var invalid = !HasBasicActionCorrelation(record) ||
                        !LobsterTreatmentBoxProtocol.IsSha256(record.AuthorizationSha256) ||
                        !CwdTreatmentBoxProtocol.IsValidCorrelationId(record.SituationId) ||
                        !CwdTreatmentBoxProtocol.IsValidCorrelationId(record.SolutionId) ||
                        record.SafetyLevel is not ("A1" or "A2") ||
                        !IdsAreSafe(record.EvidenceIds, requireAny: true) ||
                        record.AuthorizationCreatedAt == default ||
                        record.AuthorizationExpiresAt <= record.AuthorizationCreatedAt ||
                        record.StepAcceptedAt != record.CreatedAt ||
                        record.StepAcceptedAt < record.AuthorizationCreatedAt ||
                        record.StepAcceptedAt >= record.AuthorizationExpiresAt ||
                        record.ReviewDecisions.Count != 0 ||
                        !string.IsNullOrEmpty(record.VerificationClaimId);
        if (invalid)
            return false;

        // Rebuilds the authorization and the step result, serializes the result and parses it back
        // against that authorization at StepAcceptedAt; only a successful parse counts, and an
        // ArgumentException anywhere means invalid.
        try
        {
            var authorization = record.ToAuthorization();
            _ = LobsterTreatmentBoxProtocol.SerializeStepAuthorization(authorization);
            return LobsterTreatmentBoxProtocol.TryParseStepResult(
                LobsterTreatmentBoxProtocol.SerializeStepResult(record.ToStepResult()),
                authorization,
                record.StepAcceptedAt,
                out _,
                out _);
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// A review must name a catalog situation, one of four decisions and a valid reason code; only
    /// "corrected" carries a CorrectedSituationId, which must also be in the catalog, and evidence
    /// refs may be empty only for "insufficient_evidence".
    /// </summary>
    private static bool ReviewIsValid(LobsterAdjudicationReview review) =>
        review is not null &&
        LobsterTreatmentCatalog.KnownSituationIds.Contains(
            review.SituationId,
            StringComparer.Ordinal) &&
        review.Decision is "confirmed" or "corrected" or "rejected" or "insufficient_evidence" &&
        CwdTreatmentBoxProtocol.IsValidCorrelationId(review.ReasonCode) &&
        (review.Decision == "corrected"
            ? LobsterTreatmentCatalog.KnownSituationIds.Contains(
                review.CorrectedSituationId,
                StringComparer.Ordinal)
            : string.IsNullOrEmpty(review.CorrectedSituationId)) &&
        IdsAreSafe(review.EvidenceRefs, review.Decision != "insufficient_evidence");

    /// <summary>
    /// All three ids are required here, whereas IsValid accepts each of them as absent.
    /// </summary>
    private static bool HasBasicActionCorrelation(LobsterTreatmentAuditRecord record) =>
        CwdTreatmentBoxProtocol.IsValidCorrelationId(record.AdjudicationId) &&
        CwdTreatmentBoxProtocol.IsValidCorrelationId(record.AuthorizationId) &&
        CwdTreatmentBoxProtocol.IsValidCorrelationId(record.ActionId);

    /// <summary>
    /// True when no authorization field is set; it also folds in HasNoStepPayload, so step fields
    /// must be empty as well.
    /// </summary>
    private static bool HasNoTreatmentPayload(LobsterTreatmentAuditRecord record) =>
        string.IsNullOrEmpty(record.AuthorizationSha256) &&
        string.IsNullOrEmpty(record.SituationId) &&
        string.IsNullOrEmpty(record.SolutionId) &&
        string.IsNullOrEmpty(record.SafetyLevel) &&
        record.EvidenceIds.Count == 0 &&
        record.AuthorizationCreatedAt == default &&
        record.AuthorizationExpiresAt == default &&
        !record.RequiresBackup &&
        !record.RequiresRollback &&
        record.ReviewDecisions.Count == 0 &&
        HasNoStepPayload(record);

    /// <summary>
    /// ReservationPayloadIsValid uses this check alone because a reservation carries authorization
    /// fields but no step fields.
    /// </summary>
    private static bool HasNoStepPayload(LobsterTreatmentAuditRecord record) =>
        record.StepAcceptedAt == default &&
        string.IsNullOrEmpty(record.ActionOutcome) &&
        !record.BackupRequired &&
        string.IsNullOrEmpty(record.BackupId) &&
        string.IsNullOrEmpty(record.BackupState) &&
        !record.RollbackRequired &&
        string.IsNullOrEmpty(record.RollbackId) &&
        string.IsNullOrEmpty(record.RollbackState) &&
        record.ReusableLessons.Count == 0;

    private static bool HasNoClaimPayload(LobsterTreatmentAuditRecord record) =>
        string.IsNullOrEmpty(record.VerificationClaimId);

    /// <summary>
    /// An action id is known when any candidate solution in the catalog guidance uses it; the
    /// guidance is scanned on every call.
    /// </summary>
    private static bool IsKnownAction(string actionId) =>
        LobsterTreatmentCatalog.Guidance
            .SelectMany(guidance => guidance.CandidateSolutions)
            .Any(solution => solution.ActionId == actionId);

    /// <summary>
    /// Duplicate identity for TryAppendLocked: target, round, phase, outcome and the three
    /// correlation ids; timestamps and payload fields are ignored.
    /// </summary>
    private static bool SamePhase(
        LobsterTreatmentAuditRecord left,
        LobsterTreatmentAuditRecord right) =>
        left.TargetId == right.TargetId &&
        left.RoundId == right.RoundId &&
        left.Phase == right.Phase &&
        left.Outcome == right.Outcome &&
        left.AdjudicationId == right.AdjudicationId &&
        left.AuthorizationId == right.AuthorizationId &&
        left.ActionId == right.ActionId;

    /// <summary>
    /// Non-pending step results and verification records close their authorization's round; pending
    /// ones do not.
    /// </summary>
    private static bool IsTerminal(LobsterTreatmentAuditRecord record) =>
        record.Phase is "step_result" or "verification" &&
        record.Outcome != "pending";

    /// <summary>
    /// Outcome is left out, so any second terminal of the same phase conflicts, not only an
    /// identical one.
    /// </summary>
    private static bool SameTerminalCorrelation(
        LobsterTreatmentAuditRecord left,
        LobsterTreatmentAuditRecord right) =>
        left.TargetId == right.TargetId &&
        left.RoundId == right.RoundId &&
        left.AuthorizationId == right.AuthorizationId &&
        left.Phase == right.Phase;

    /// <summary>
    /// Matches a claim-phase record with the given outcome to a claim by every correlation id and
    /// the claim id; the package hash compares case-insensitively, so upper- and lower-case hex
    /// spellings name the same package.
    /// </summary>
    private static bool SameClaim(
        LobsterTreatmentAuditRecord record,
        LobsterTreatmentAuditRecord claim,
        string outcome) =>
        record.Phase == "verification_claim" &&
        record.Outcome == outcome &&
        record.TargetId == claim.TargetId &&
        record.RoundId == claim.RoundId &&
        string.Equals(record.PackageSha256, claim.PackageSha256, StringComparison.OrdinalIgnoreCase) &&
        record.AdjudicationId == claim.AdjudicationId &&
        record.AuthorizationId == claim.AuthorizationId &&
        record.ActionId == claim.ActionId &&
        record.VerificationClaimId == claim.VerificationClaimId;

    /// <summary>
    /// These matchers compare ids with ordinal string equality and package hashes
    /// case-insensitively.
    /// </summary>
    private static bool AcceptedMatchesAuthorization(
        LobsterTreatmentAuditRecord accepted,
        LobsterStepAuthorization authorization) =>
        accepted.Phase == "step_result" &&
        accepted.Outcome == "accepted" &&
        accepted.TargetId == authorization.TargetId &&
        accepted.RoundId == authorization.RoundId &&
        string.Equals(accepted.PackageSha256, authorization.PackageSha256, StringComparison.OrdinalIgnoreCase) &&
        accepted.AdjudicationId == authorization.AdjudicationId &&
        accepted.AuthorizationId == authorization.AuthorizationId &&
        accepted.ActionId == authorization.ActionId;

    private static bool ClaimMatchesAuthorization(
        LobsterTreatmentAuditRecord claim,
        LobsterStepAuthorization authorization) =>
        claim.Phase == "verification_claim" &&
        claim.TargetId == authorization.TargetId &&
        claim.RoundId == authorization.RoundId &&
        string.Equals(claim.PackageSha256, authorization.PackageSha256, StringComparison.OrdinalIgnoreCase) &&
        claim.AdjudicationId == authorization.AdjudicationId &&
        claim.AuthorizationId == authorization.AuthorizationId &&
        claim.ActionId == authorization.ActionId;

    private static bool AcceptedMatchesClaim(
        LobsterTreatmentAuditRecord accepted,
        LobsterTreatmentAuditRecord claim)
    {
        return accepted.Phase == "step_result" &&
               accepted.Outcome == "accepted" &&
               accepted.TargetId == claim.TargetId &&
               accepted.RoundId == claim.RoundId &&
               string.Equals(
                   accepted.PackageSha256,
                   claim.PackageSha256,
                   StringComparison.OrdinalIgnoreCase) &&
               accepted.AdjudicationId == claim.AdjudicationId &&
               accepted.AuthorizationId == claim.AuthorizationId &&
               accepted.ActionId == claim.ActionId;
    }

    /// <summary>
    /// Also re-checks the accepted step against the authorization, so one call covers both sides of
    /// the replay test.
    /// </summary>
    private static bool TerminalMatchesAuthorization(
        LobsterTreatmentAuditRecord terminal,
        LobsterStepAuthorization authorization,
        LobsterTreatmentAuditRecord accepted)
    {
        return AcceptedMatchesAuthorization(accepted, authorization) &&
               terminal.Phase == "verification" &&
               terminal.TargetId == authorization.TargetId &&
               terminal.RoundId == authorization.RoundId &&
               string.Equals(terminal.PackageSha256, authorization.PackageSha256, StringComparison.OrdinalIgnoreCase) &&
               terminal.AdjudicationId == authorization.AdjudicationId &&
               terminal.AuthorizationId == authorization.AuthorizationId &&
               terminal.ActionId == authorization.ActionId;
    }

    private static bool TerminalMatchesAccepted(
        LobsterTreatmentAuditRecord terminal,
        LobsterTreatmentAuditRecord accepted)
    {
        return terminal.Phase == "verification" &&
               terminal.TargetId == accepted.TargetId &&
               terminal.RoundId == accepted.RoundId &&
               string.Equals(terminal.PackageSha256, accepted.PackageSha256, StringComparison.OrdinalIgnoreCase) &&
               terminal.AdjudicationId == accepted.AdjudicationId &&
               terminal.AuthorizationId == accepted.AuthorizationId &&
               terminal.ActionId == accepted.ActionId;
    }

    /// <summary>
    /// Unlike TerminalMatchesAccepted, this also requires the terminal's VerificationClaimId to
    /// equal the claim's, tying each terminal to one claim.
    /// </summary>
    private static bool TerminalMatchesClaim(
        LobsterTreatmentAuditRecord terminal,
        LobsterTreatmentAuditRecord claim)
    {
        return terminal.Phase == "verification" &&
               terminal.TargetId == claim.TargetId &&
               terminal.RoundId == claim.RoundId &&
               string.Equals(terminal.PackageSha256, claim.PackageSha256, StringComparison.OrdinalIgnoreCase) &&
               terminal.AdjudicationId == claim.AdjudicationId &&
               terminal.AuthorizationId == claim.AuthorizationId &&
               terminal.ActionId == claim.ActionId &&
               terminal.VerificationClaimId == claim.VerificationClaimId;
    }

    /// <summary>
    /// For a replay, the terminal's claim id needs exactly one matching claimed record and no
    /// matching released or recovered one; e.g. a terminal whose claim was also recovered fails,
    /// and ClaimVerification reports Invalid.
    /// </summary>
    private static bool TerminalHasUniqueOpenClaim(
        IReadOnlyList<LobsterTreatmentAuditRecord> records,
        LobsterTreatmentAuditRecord terminal)
    {
        var claims = records.Where(record =>
            record.Phase == "verification_claim" &&
            record.VerificationClaimId == terminal.VerificationClaimId).ToArray();
        return claims.Count(record =>
            record.Outcome == "claimed" && TerminalMatchesClaim(terminal, record)) == 1 &&
            !claims.Any(record =>
                record.Outcome is "released" or "recovered" &&
                TerminalMatchesClaim(terminal, record));
    }

    /// <summary>
    /// Decides whether a repeated reservation is the same one by comparing ids, payload, expiry,
    /// backup and rollback flags, evidence in order and reviews pairwise in order. Creation time is
    /// not among the compared fields, so a retry with a different creation time but everything else
    /// equal still counts as Existing.
    /// </summary>
    private static bool ReservationMatches(
        LobsterTreatmentAuditRecord record,
        LobsterStepAuthorization authorization,
        IReadOnlyList<LobsterAdjudicationReview> reviews)
    {
        return record.PackageSha256 == authorization.PackageSha256 &&
               record.AdjudicationId == authorization.AdjudicationId &&
               record.AuthorizationId == authorization.AuthorizationId &&
               record.SituationId == authorization.SituationId &&
               record.SolutionId == authorization.SolutionId &&
               record.ActionId == authorization.ActionId &&
               record.SafetyLevel == authorization.SafetyLevel &&
               record.EvidenceIds.SequenceEqual(
                   authorization.EvidenceIds,
                   StringComparer.Ordinal) &&
               record.AuthorizationExpiresAt == authorization.ExpiresAt &&
               record.RequiresBackup == authorization.RequiresBackup &&
               record.RequiresRollback == authorization.RequiresRollback &&
               ReviewsMatch(record.ReviewDecisions, reviews);
    }

    /// <summary>
    /// Order-sensitive: the same reviews in another order do not match.
    /// </summary>
    private static bool ReviewsMatch(
        IReadOnlyList<LobsterAdjudicationReview> left,
        IReadOnlyList<LobsterAdjudicationReview> right) =>
        left.Count == right.Count &&
        left.Zip(right).All(pair =>
            pair.First.SituationId == pair.Second.SituationId &&
            pair.First.Decision == pair.Second.Decision &&
            pair.First.CorrectedSituationId == pair.Second.CorrectedSituationId &&
            pair.First.ReasonCode == pair.Second.ReasonCode &&
            pair.First.EvidenceRefs.SequenceEqual(
                pair.Second.EvidenceRefs,
                StringComparer.Ordinal));

    /// <summary>
    /// Opens or creates the lease file with FileShare.None and keeps the stream open as the lease;
    /// the code never reads or writes the file, so only the open handle matters. Confirmed sharing
    /// conflicts become Busy; other I/O, access, unsupported-path and security errors become
    /// Unavailable, and any other exception propagates.
    /// </summary>
    private VerificationLeaseAcquireDisposition TryAcquireVerificationExecutionLease(
        LobsterStepAuthorization authorization,
        out ILobsterVerificationExecutionLease? executionLease)
    {
        executionLease = null;
        var key = ComputeVerificationExecutionLeaseKey(
            _path,
            authorization.TargetId,
            authorization.RoundId,
            authorization.AuthorizationId);
        var leasePath = GetVerificationExecutionLeasePath(
            _path,
            authorization.TargetId,
            authorization.RoundId,
            authorization.AuthorizationId);
        try
        {
            // The directory is created on demand; CreateDirectory does nothing when it already
            // exists.
            var leaseDirectory = Path.GetDirectoryName(leasePath);
            if (!string.IsNullOrWhiteSpace(leaseDirectory))
                Directory.CreateDirectory(leaseDirectory);

            // A buffer size of 1 turns off FileStream buffering; the stream is held only for its
            // exclusive open.
            var stream = new FileStream(
                leasePath,
                FileMode.OpenOrCreate,
                FileAccess.ReadWrite,
                FileShare.None,
                bufferSize: 1,
                FileOptions.None);
            executionLease = new FileVerificationExecutionLease(_path, key, stream);
            return VerificationLeaseAcquireDisposition.Acquired;
        }
        catch (IOException exception) when (IsConfirmedSharingViolation(exception))
        {
            return VerificationLeaseAcquireDisposition.Busy;
        }
        catch (IOException)
        {
            return VerificationLeaseAcquireDisposition.Unavailable;
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException or NotSupportedException or System.Security.SecurityException)
        {
            return VerificationLeaseAcquireDisposition.Unavailable;
        }
    }

    /// <summary>
    /// Accepts only this class's lease type, still holding its stream, created for the same audit
    /// file.
    /// </summary>
    private FileVerificationExecutionLease? TryGetOwnedExecutionLease(
        ILobsterVerificationExecutionLease executionLease)
    {
        return executionLease is FileVerificationExecutionLease fileLease &&
               fileLease.IsOwnedBy(_path)
            ? fileLease
            : null;
    }

    /// <summary>
    /// Recomputes the key from the claim and compares it with the key stored when the lease was
    /// taken.
    /// </summary>
    private bool LeaseMatchesClaim(
        FileVerificationExecutionLease executionLease,
        LobsterTreatmentAuditRecord claim)
    {
        var expectedKey = ComputeVerificationExecutionLeaseKey(
            _path,
            claim.TargetId,
            claim.RoundId,
            claim.AuthorizationId);
        return executionLease.Matches(_path, expectedKey);
    }

    /// <summary>
    /// Only on Windows is an IOException narrowed to a sharing conflict, by masking HResult to its
    /// low 16 bits and accepting 32 or 33; on other systems every IOException at open time is
    /// Unavailable, never Busy.
    /// </summary>
    private static bool IsConfirmedSharingViolation(IOException exception)
    {
        if (!OperatingSystem.IsWindows())
            return false;

        var nativeCode = exception.HResult & 0xffff;
        return nativeCode is 32 or 33;
    }

    /// <summary>
    /// Hashes the full path, target, round and authorization joined by "|" with SHA-256 into 64
    /// lowercase hex characters, so lease file names have a fixed length and contain no characters
    /// from the ids. On Windows the path is upper-cased first, so differently cased spellings of
    /// one file share a lease.
    /// </summary>
    private static string ComputeVerificationExecutionLeaseKey(
        string path,
        string targetId,
        string roundId,
        string authorizationId)
    {
        var fullPath = Path.GetFullPath(path);
        if (OperatingSystem.IsWindows())
            fullPath = fullPath.ToUpperInvariant();
        var counterpartIdentity = $"{fullPath}|{targetId}|{roundId}|{authorizationId}";
        return Convert.ToHexString(SHA256.HashData(
            Encoding.UTF8.GetBytes(counterpartIdentity)))
            .ToLowerInvariant();
    }

    /// <summary>
    /// The lease is the open FileStream, and disposing it closes the file so the next claimant can
    /// open it; the stored audit path and key let the store check that a handed-back lease belongs
    /// to this file and authorization.
    /// </summary>
    private sealed class FileVerificationExecutionLease : ILobsterVerificationExecutionLease
    {
        private readonly string _auditPath;
        private FileStream? _stream;

        public FileVerificationExecutionLease(
            string auditPath,
            string correlationKey,
            FileStream stream)
        {
            _auditPath = Path.GetFullPath(auditPath);
            _stream = stream;
            CorrelationKey = correlationKey;
        }

        public string CorrelationKey { get; }

        /// <summary>
        /// The volatile read pairs with the Interlocked exchange in Dispose, so a disposed lease
        /// reads as not held from any thread.
        /// </summary>
        public bool IsHeld => Volatile.Read(ref _stream) is not null;

        /// <summary>
        /// Case-insensitive on Windows and ordinal elsewhere, consistent with the upper-casing in
        /// the key computation.
        /// </summary>
        internal bool IsOwnedBy(string auditPath) =>
            IsHeld && string.Equals(
                _auditPath,
                Path.GetFullPath(auditPath),
                OperatingSystem.IsWindows()
                    ? StringComparison.OrdinalIgnoreCase
                    : StringComparison.Ordinal);

        internal bool Matches(
            string auditPath,
            string correlationKey) =>
            IsOwnedBy(auditPath) &&
            string.Equals(CorrelationKey, correlationKey, StringComparison.Ordinal);

        public void Dispose()
        {
            // The exchange hands the stream to only one caller, so repeated or concurrent Dispose
            // calls close the file once.
            Interlocked.Exchange(ref _stream, null)?.Dispose();
        }
    }

    /// <summary>
    /// Result of taking the lease; ClaimVerification maps Busy to Busy and everything other than
    /// Acquired to Unavailable.
    /// </summary>
    private enum VerificationLeaseAcquireDisposition
    {
        Acquired,
        Busy,
        Unavailable,
    }

    /// <summary>
    /// Appends one record and a newline in a single call. It is only reached from the locked
    /// methods, which keeps each read-check-append sequence whole; the directory is created first
    /// so the first write to a new location succeeds.
    /// </summary>
    private void AppendCore(LobsterTreatmentAuditRecord record)
    {
        var directory = Path.GetDirectoryName(_path);
        if (!string.IsNullOrWhiteSpace(directory))
            Directory.CreateDirectory(directory);
        // ReadAllCore parses line by line, so a record serialized across several lines would be
        // skipped on read.
        var lines = System.Text.Json.JsonSerializer.Serialize(record, WatchdogJson.Options) +
                    Environment.NewLine;
        File.AppendAllText(_path, lines);
    }

    /// <summary>
    /// A non-null list of at most 32 distinct, valid correlation ids; requireAny also forbids an
    /// empty list. E.g. ["e1","e1"] fails the distinct check.
    /// </summary>
    private static bool IdsAreSafe(
        IReadOnlyList<string>? ids,
        bool requireAny) =>
        ids is not null &&
        (!requireAny || ids.Count > 0) &&
        ids.Count <= 32 &&
        ids.Distinct(StringComparer.Ordinal).Count() == ids.Count &&
        ids.All(CwdTreatmentBoxProtocol.IsValidCorrelationId);

    private static bool IsOptionalId(string? value) =>
        string.IsNullOrEmpty(value) || CwdTreatmentBoxProtocol.IsValidCorrelationId(value);

    private static bool IsOptionalSha256(string? value) =>
        string.IsNullOrEmpty(value) || LobsterTreatmentBoxProtocol.IsSha256(value);

    /// <summary>
    /// Target ids must be non-empty GUIDs spelled exactly as ToString("D") writes them; an
    /// upper-case spelling parses but fails the round-trip comparison, so each target has one
    /// spelling for the == comparisons above.
    /// </summary>
    private static bool IsCanonicalTargetId(string? value) =>
        Guid.TryParseExact(value, "D", out var parsed) && parsed != Guid.Empty &&
        parsed.ToString("D") == value;
}
