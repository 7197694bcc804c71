using CodexWatchdog.Core;

namespace CodexWatchdog.App.ViewModels;

/// <summary>
/// The instance holds only its collaborators and clock and no per-run state; all progress of a run
/// lives in the audit store, which is what lets a later call resume it.
/// </summary>
public sealed class LobsterTwoStageTreatmentCoordinator
{
    /// <summary>
    /// Upper bound on how many evidence ids and how many remaining finding ids a fresh verification
    /// may report; a list longer than this makes ResolveVerificationState return Unknown.
    /// </summary>
    private const int MaxReceivedFindingIds = 32;
    private ILobsterTreatmentTargetEvidenceResolver _targetEvidenceResolver;
    private ILobsterTreatmentTransport _transport;
    private ILobsterTreatmentFreshVerifier _verifier;
    private ILobsterTreatmentAuditStore _audit;
    private ILobsterTreatmentExperienceStore _experience;
    private readonly TimeProvider _timeProvider;

    /// <summary>
    /// Oldest fresh evidence accepted, measured back from the time of verification: with
    /// verification at 10:07, an observation stamped before 10:02 yields Unknown.
    /// </summary>
    public static TimeSpan MaxFreshEvidenceAge { get; } = TimeSpan.FromMinutes(5);

    public LobsterTwoStageTreatmentCoordinator(
        ILobsterTreatmentTargetEvidenceResolver targetEvidenceResolver,
        ILobsterTreatmentTransport transport,
        ILobsterTreatmentFreshVerifier verifier,
        ILobsterTreatmentAuditStore audit,
        ILobsterTreatmentExperienceStore experience,
        TimeProvider? timeProvider = null)
    {
        _targetEvidenceResolver = targetEvidenceResolver;
        _transport = transport;
        _verifier = verifier;
        _audit = audit;
        _experience = experience;
        // Without an injected clock the system clock is used; every timestamp the coordinator
        // writes or compares comes from this provider.
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    public async Task<LobsterTwoStageTreatmentResult> RunAsync(
        LobsterTwoStageTreatmentRequest request,
        CancellationToken cancellationToken)
    {
        try
        {
            // The whole body runs inside this try, so any exception below other than cancellation,
            // including one thrown by the serialization call whose result is discarded, ends as a
            // Failed result with a generic reason code.
            ArgumentNullException.ThrowIfNull(request);
            var runStartedAt = _timeProvider.GetUtcNow();
            _ = LobsterTreatmentBoxProtocol.SerializeAdjudicationRequest(
                request.AdjudicationRequest,
                request.AdjudicationRequest.CreatedAt);
            // The trusted evidence is resolved before the audit log is read, so both a fresh run
            // and a resumed run are checked against it.
            var trustedEvidence = await _targetEvidenceResolver
                .ResolveAsync(cancellationToken)
                .ConfigureAwait(false);

            var sendAuthorization = false;
            // Conflict here means the audit log is unreadable or inconsistent for this target and
            // round; the run stops before anything is sent.
            var resume = TryResumeReservation(request);
            if (resume.Conflict) return Result(LobsterTwoStageTreatmentState.Unknown, "authorization_reservation_conflict");
            // When a reservation is being resumed only the target identity must still match the
            // trusted evidence; a fresh run must match the full target evidence as of
            // runStartedAt.
            if (!(resume.Authorization is not null
                    ? LobsterTreatmentBoxProtocol.MatchesTrustedTargetIdentity(
                        request.AdjudicationRequest,
                        trustedEvidence,
                        runStartedAt)
                    : LobsterTreatmentBoxProtocol.MatchesTrustedTargetEvidence(
                        request.AdjudicationRequest,
                        trustedEvidence,
                        runStartedAt)))
                return Result(LobsterTwoStageTreatmentState.Unknown, "trusted_target_evidence_mismatch");
            LobsterStepAuthorization authorization;
            LobsterAdjudicationResult adjudication;
            // Resume path: a reservation for this request's authorization already exists, so no
            // new adjudication is requested.
            if (resume.Authorization is not null && resume.Adjudication is not null)
            {
                authorization = resume.Authorization;
                adjudication = resume.Adjudication;
                // A recorded terminal verification is returned as is, without calling the verifier
                // again.
                if (resume.TerminalVerification is not null)
                    return ResultFromTerminal(resume.TerminalVerification, adjudication, authorization, resume.StepResult);
                // An accepted step result goes straight to verification, using its recorded
                // acceptance time as the lower bound for fresh evidence.
                if (resume.StepResult is not null)
                    return await VerifyAcceptedStepAsync(
                            request.AdjudicationRequest,
                            adjudication,
                            authorization,
                            resume.StepResult,
                            resume.AcceptedAt,
                            cancellationToken)
                        .ConfigureAwait(false);
                // The reserved authorization is sent only when the log shows no "sent" record for
                // it; an unreadable log counts as sent, so nothing is sent again in that case.
                sendAuthorization = !AuthorizationMayHaveBeenSent(authorization);
            }
            else
            {
                // Fresh path: no reservation exists yet, so the adjudication request goes out
                // first.
                var adjudicationSend = await _transport.SendAdjudicationRequestAsync(
                        request.AdjudicationRequest,
                        cancellationToken)
                    .ConfigureAwait(false);
                if (!adjudicationSend.Accepted)
                {
                    // A refused send is audited with the run's start time and ends as Failed,
                    // leaving no reservation behind.
                    AppendAudit(request.AdjudicationRequest, runStartedAt, "request", "failed");
                    return Result(LobsterTwoStageTreatmentState.Failed, "adjudication_send_failed");
                }
                AppendAudit(request.AdjudicationRequest, runStartedAt, "request", "sent");

                var adjudicationReceive = await _transport.ReceiveAdjudicationResultAsync(
                        request.AdjudicationRequest.TargetId,
                        request.AdjudicationRequest.RoundId,
                        cancellationToken)
                    .ConfigureAwait(false);
                // While adjudication is pending no reservation exists, so a later call takes this
                // fresh path again and sends the adjudication request again.
                if (adjudicationReceive.Pending)
                {
                    AppendAudit(request.AdjudicationRequest, runStartedAt, "adjudication", "pending");
                    return Result(LobsterTwoStageTreatmentState.AwaitingAdjudication, "adjudication_pending");
                }
                // A missing body and a body that fails parsing against the request are treated
                // alike and end as Unknown.
                if (!adjudicationReceive.Received ||
                    !LobsterTreatmentBoxProtocol.TryParseAdjudicationResult(
                        adjudicationReceive.Body,
                        request.AdjudicationRequest,
                        out adjudication,
                        out _))
                {
                    AppendAudit(request.AdjudicationRequest, runStartedAt, "adjudication", "rejected");
                    return Result(LobsterTwoStageTreatmentState.Unknown, "adjudication_invalid");
                }

                // acceptedAt stamps the accepted-adjudication audit record and is the time at
                // which the authorization is evaluated and reserved.
                var acceptedAt = _timeProvider.GetUtcNow();
                AppendAudit(
                    request.AdjudicationRequest,
                    acceptedAt,
                    "adjudication",
                    "accepted",
                    adjudication.AdjudicationId);
                // The decision also carries the authorization id and expiry from the request,
                // which RestoreReservation later compares against a stored reservation.
                var decision = LobsterTreatmentBoxProtocol.EvaluateAuthorization(
                    request.AdjudicationRequest,
                    adjudication,
                    request.AuthorizationId,
                    acceptedAt,
                    request.AuthorizationExpiresAt);
                // When the decision names no candidate, the action id of the request's own
                // candidate goes into the audit record.
                var actionId = decision.Candidate?.ActionId ?? request.AdjudicationRequest.Candidate.ActionId;
                if (decision.Disposition == LobsterAuthorizationDisposition.NeedsOwnerConfirmation)
                {
                    AppendAudit(
                        request.AdjudicationRequest,
                        acceptedAt,
                        "authorization",
                        "needs_owner_confirmation",
                        adjudication.AdjudicationId,
                        actionId: actionId);
                    return new LobsterTwoStageTreatmentResult(
                        LobsterTwoStageTreatmentState.NeedsOwnerConfirmation,
                        "candidate_requires_owner_confirmation",
                        adjudication,
                        null,
                        null,
                        null);
                }

                if (decision.Disposition == LobsterAuthorizationDisposition.Stopped)
                {
                    AppendAudit(
                        request.AdjudicationRequest,
                        acceptedAt,
                        "authorization",
                        "stopped",
                        adjudication.AdjudicationId,
                        actionId: actionId);
                    return new LobsterTwoStageTreatmentResult(
                        LobsterTwoStageTreatmentState.Unknown,
                        "adjudication_stopped",
                        adjudication,
                        null,
                        null,
                        null);
                }

                // Any disposition other than Authorized, or Authorized without an authorization
                // object, is rejected here.
                if (decision.Disposition != LobsterAuthorizationDisposition.Authorized ||
                    decision.Authorization is null)
                {
                    AppendAudit(
                        request.AdjudicationRequest,
                        acceptedAt,
                        "authorization",
                        "rejected",
                        adjudication.AdjudicationId,
                        actionId: actionId);
                    return new LobsterTwoStageTreatmentResult(
                        LobsterTwoStageTreatmentState.Unknown,
                        "authorization_invalid",
                        adjudication,
                        null,
                        null,
                        null);
                }

                authorization = decision.Authorization;
                // The reservation binds this authorization and the adjudication's reviews in the
                // audit store before anything is sent, so that a later call can rebuild both from
                // the log.
                var reservation = _audit.ReserveAuthorization(
                    authorization,
                    adjudication.Reviews,
                    acceptedAt);
                // A Conflict disposition, or any disposition without a record, ends the run
                // without sending the authorization.
                if (reservation.Disposition == LobsterAuthorizationReservationDisposition.Conflict ||
                    reservation.Record is null)
                {
                    return new LobsterTwoStageTreatmentResult(
                        LobsterTwoStageTreatmentState.Unknown,
                        "authorization_reservation_conflict",
                        adjudication,
                        null,
                        null,
                        null);
                }

                // Existing means a reservation was already stored; the stored authorization and
                // adjudication replace the ones just decided, and sendAuthorization stays false,
                // so this run only polls for the step result.
                if (reservation.Disposition == LobsterAuthorizationReservationDisposition.Existing)
                {
                    var restored = RestoreReservation(request, reservation.Record);
                    if (restored.Conflict || restored.Authorization is null || restored.Adjudication is null)
                    {
                        return new LobsterTwoStageTreatmentResult(
                            LobsterTwoStageTreatmentState.Unknown,
                            "authorization_reservation_conflict",
                            adjudication,
                            null,
                            null,
                            null);
                    }
                    authorization = restored.Authorization;
                    adjudication = restored.Adjudication;
                }
                else
                {
                    // Only a reservation created by this run triggers an immediate send.
                    sendAuthorization = true;
                }
            }

            // An authorization is sent right after this run created its reservation, or on resume
            // when no send of the reserved authorization was recorded.
            if (sendAuthorization)
            {
                // Reached from either path; authorization and adjudication are both assigned by
                // now.
                var authorizationSend = await _transport.SendStepAuthorizationAsync(
                        authorization,
                        cancellationToken)
                    .ConfigureAwait(false);
                if (!authorizationSend.Accepted)
                {
                    // A refused send is audited with runStartedAt; with no "sent" record in the
                    // log, a later resumed call will try the send again.
                    AppendAudit(
                        request.AdjudicationRequest,
                        runStartedAt,
                        "authorization",
                        "failed",
                        adjudication.AdjudicationId,
                        authorization.AuthorizationId,
                        authorization.ActionId);
                    return new LobsterTwoStageTreatmentResult(
                        LobsterTwoStageTreatmentState.Failed,
                        "authorization_send_failed",
                        adjudication,
                        authorization,
                        null,
                        null);
                }
                AppendAudit(
                    request.AdjudicationRequest,
                    _timeProvider.GetUtcNow(),
                    "authorization",
                    "sent",
                    adjudication.AdjudicationId,
                    authorization.AuthorizationId,
                    authorization.ActionId);
            }

            // Every path that gets here polls for the step result, keyed by target, round and
            // authorization id, including resumed runs that did not send anything.
            var stepReceive = await _transport.ReceiveStepResultAsync(
                    authorization.TargetId,
                    authorization.RoundId,
                    authorization.AuthorizationId,
                    cancellationToken)
                .ConfigureAwait(false);
            // This one timestamp is used to check the step result, to stamp the accepted record
            // and as the lower bound for fresh evidence in verification.
            var stepReceivedAt = _timeProvider.GetUtcNow();
            if (stepReceive.Pending)
            {
                AppendAudit(
                    request.AdjudicationRequest,
                    stepReceivedAt,
                    "step_result",
                    "pending",
                    adjudication.AdjudicationId,
                    authorization.AuthorizationId,
                    authorization.ActionId);
                return new LobsterTwoStageTreatmentResult(
                    LobsterTwoStageTreatmentState.AwaitingStepResult,
                    "step_result_pending",
                    adjudication,
                    authorization,
                    null,
                    null);
            }
            // The step result is parsed against the authorization it answers and the receive time;
            // a missing or failing body ends as Unknown without recording an accepted result.
            if (!stepReceive.Received ||
                !LobsterTreatmentBoxProtocol.TryParseStepResult(
                    stepReceive.Body,
                    authorization,
                    stepReceivedAt,
                    out var stepResult,
                    out _))
            {
                AppendAudit(
                    request.AdjudicationRequest,
                    stepReceivedAt,
                    "step_result",
                    "rejected",
                    adjudication.AdjudicationId,
                    authorization.AuthorizationId,
                    authorization.ActionId);
                return new LobsterTwoStageTreatmentResult(
                    LobsterTwoStageTreatmentState.Unknown,
                    "step_result_invalid",
                    adjudication,
                    authorization,
                    null,
                    null);
            }

            // Recording the accepted step result can fail, for example when another accepted
            // result is already stored; the log is then re-read and, if it yields a consistent
            // accepted result, that stored one is verified instead of the one just received.
            if (!_audit.TryAppend(LobsterTreatmentAuditRecord.CreateAcceptedStepResult(
                    authorization,
                    stepResult!,
                    stepReceivedAt)))
            {
                var latest = TryResumeReservation(request);
                if (!latest.Conflict && latest.Authorization is not null &&
                    latest.Adjudication is not null && latest.StepResult is not null)
                {
                    return await VerifyAcceptedStepAsync(
                            request.AdjudicationRequest,
                            latest.Adjudication,
                            latest.Authorization,
                            latest.StepResult,
                            latest.AcceptedAt,
                            cancellationToken)
                        .ConfigureAwait(false);
                }
                // No consistent stored result could be found, so the received result is returned
                // unverified.
                return new LobsterTwoStageTreatmentResult(
                    LobsterTwoStageTreatmentState.Unknown,
                    "step_result_replay",
                    adjudication,
                    authorization,
                    stepResult,
                    null);
            }

            // The step result was recorded by this run, so verification uses stepReceivedAt as the
            // earliest acceptable observation time.
            return await VerifyAcceptedStepAsync(
                    request.AdjudicationRequest,
                    adjudication,
                    authorization,
                    stepResult!,
                    stepReceivedAt,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation reaches the caller instead of being turned into a Failed result; the
            // general catch below handles everything else.
            throw;
        }
        catch
        {
            // Do not retain transport exception text: request bodies/signatures
            // and response bodies must not become audit or log content.
            return Result(LobsterTwoStageTreatmentState.Failed, "lobster_two_stage_failed");
        }
    }

    /// <summary>
    /// Claims verification for the authorization in the audit store, runs the fresh verifier only
    /// while holding the claim and its execution lease, and records the outcome as a terminal audit
    /// record. A Terminal claim returns the stored outcome, Busy reports work in progress, and any
    /// other non-Claimed answer ends as Unknown. The lease is disposed on every exit once claimed,
    /// the claim is released when the verifier throws, and experience is persisted only after
    /// completion succeeds.
    /// </summary>
    private async Task<LobsterTwoStageTreatmentResult> VerifyAcceptedStepAsync(
        LobsterAdjudicationRequest request,
        LobsterAdjudicationResult adjudication,
        LobsterStepAuthorization authorization,
        LobsterStepResult stepResult,
        DateTimeOffset acceptedAt,
        CancellationToken cancellationToken)
    {
        var claim = _audit.ClaimVerification(authorization, _timeProvider.GetUtcNow());
        if (claim.Disposition == LobsterVerificationClaimDisposition.Terminal &&
            claim.Terminal is not null)
            return ResultFromTerminal(claim.Terminal, adjudication, authorization, stepResult);
        if (claim.Disposition == LobsterVerificationClaimDisposition.Busy)
            return new LobsterTwoStageTreatmentResult(
                LobsterTwoStageTreatmentState.Unknown,
                "verification_in_progress",
                adjudication,
                authorization,
                stepResult,
                null);
        if (claim.Disposition != LobsterVerificationClaimDisposition.Claimed ||
            claim.Claim is null ||
            claim.ExecutionLease is null)
        {
            // A lease can come back with a disposition that is not usable; it is disposed before
            // returning.
            claim.ExecutionLease?.Dispose();
            return new LobsterTwoStageTreatmentResult(
                LobsterTwoStageTreatmentState.Unknown,
                claim.Disposition == LobsterVerificationClaimDisposition.Unavailable
                    ? "verification_claim_unavailable"
                    : "verification_claim_invalid",
                adjudication,
                authorization,
                stepResult,
                null);
        }

        var verificationClaim = claim.Claim;
        var executionLease = claim.ExecutionLease;
        try
        {
            LobsterFreshVerification verification;
            try
            {
                verification = await _verifier.VerifyAsync(
                        request.FindingIds,
                        cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // On cancellation the claim is released before rethrowing, so a later call is not
                // left waiting on it.
                _audit.ReleaseVerificationClaim(
                    verificationClaim,
                    executionLease,
                    _timeProvider.GetUtcNow());
                throw;
            }
            catch
            {
                // Any other verifier exception also releases the claim and ends as Failed with no
                // verification data.
                _audit.ReleaseVerificationClaim(
                    verificationClaim,
                    executionLease,
                    _timeProvider.GetUtcNow());
                return new LobsterTwoStageTreatmentResult(
                    LobsterTwoStageTreatmentState.Failed,
                    "fresh_verifier_failed",
                    adjudication,
                    authorization,
                    stepResult,
                    null);
            }
            // verifiedAt is the "now" for the freshness window and the timestamp of the terminal
            // record and of the experience record.
            var verifiedAt = _timeProvider.GetUtcNow();
            var state = ResolveVerificationState(
                request.FindingIds,
                verification,
                acceptedAt,
                verifiedAt);
            // These outcome strings must match the ones ResultFromTerminal maps back to states;
            // every state other than the two named ones is stored as "unknown".
            var outcome = state switch
            {
                LobsterTwoStageTreatmentState.StillPresent => "still_present",
                LobsterTwoStageTreatmentState.Resolved => "resolved",
                _ => "unknown"
            };
            // The terminal record carries the claim id so that
            // TerminalMatchesAcceptedAuthorization can tie it back to exactly one "claimed" record
            // when the log is read later.
            var terminal = AuditRecord(
                    request,
                    verifiedAt,
                    "verification",
                    outcome,
                    adjudication.AdjudicationId,
                    authorization.AuthorizationId,
                    authorization.ActionId) with
            {
                VerificationClaimId = verificationClaim.VerificationClaimId
            };
            // If the store refuses to complete the claim, the verification is still returned, but
            // no experience record is written.
            if (!_audit.CompleteVerification(verificationClaim, executionLease, terminal))
            {
                return new LobsterTwoStageTreatmentResult(
                    LobsterTwoStageTreatmentState.Unknown,
                    "verification_completion_conflict",
                    adjudication,
                    authorization,
                    stepResult,
                    verification);
            }
            // Experience is written only after the terminal record has been stored.
            PersistExperience(
                adjudication,
                authorization,
                stepResult,
                state,
                verifiedAt);

            var code = state switch
            {
                LobsterTwoStageTreatmentState.StillPresent => "fresh_findings_present",
                LobsterTwoStageTreatmentState.Resolved => "fresh_findings_absent",
                _ => "fresh_verification_unknown"
            };
            return new LobsterTwoStageTreatmentResult(
                state,
                code,
                adjudication,
                authorization,
                stepResult,
                verification);
        }
        finally
        {
            // Disposed on every exit from the try, including after the claim has been released.
            executionLease.Dispose();
        }
    }

    /// <summary>
    /// Turns a stored terminal verification record into a result: "still_present" and "resolved"
    /// map to their states and any other outcome to Unknown. When a step result is known an
    /// experience record is appended again, stamped with the terminal record's time, and the reason
    /// code marks the result as already verified.
    /// </summary>
    private LobsterTwoStageTreatmentResult ResultFromTerminal(
        LobsterTreatmentAuditRecord terminal,
        LobsterAdjudicationResult adjudication,
        LobsterStepAuthorization authorization,
        LobsterStepResult? stepResult)
    {
        var state = terminal.Outcome switch
        {
            "still_present" => LobsterTwoStageTreatmentState.StillPresent,
            "resolved" => LobsterTwoStageTreatmentState.Resolved,
            _ => LobsterTwoStageTreatmentState.Unknown
        };
        if (stepResult is not null)
        {
            PersistExperience(
                adjudication,
                authorization,
                stepResult,
                state,
                terminal.CreatedAt);
        }
        var code = state switch
        {
            LobsterTwoStageTreatmentState.StillPresent => "verification_already_still_present",
            LobsterTwoStageTreatmentState.Resolved => "verification_already_resolved",
            _ => "verification_already_unknown"
        };
        return new LobsterTwoStageTreatmentResult(
            state,
            code,
            adjudication,
            authorization,
            stepResult,
            null);
    }

    private void PersistExperience(
        LobsterAdjudicationResult adjudication,
        LobsterStepAuthorization authorization,
        LobsterStepResult stepResult,
        LobsterTwoStageTreatmentState verificationState,
        DateTimeOffset createdAt)
    {
        // Only the first action result is recorded; an empty list would throw here, and inside
        // RunAsync that ends as Failed.
        var action = stepResult.ActionResults[0];
        // The store's return value is ignored, and every record is written with UploadEligible set
        // to false; evidence ids, reviews and lessons are copied into arrays.
        _experience.TryAppend(new LobsterTreatmentExperienceRecord
        {
            CreatedAt = createdAt,
            TargetId = authorization.TargetId,
            RoundId = authorization.RoundId,
            PackageSha256 = authorization.PackageSha256,
            AdjudicationId = adjudication.AdjudicationId,
            AuthorizationId = authorization.AuthorizationId,
            SituationId = authorization.SituationId,
            ActionId = authorization.ActionId,
            EvidenceIds = authorization.EvidenceIds.ToArray(),
            ReviewDecisions = adjudication.Reviews.ToArray(),
            ActionOutcome = action.Outcome,
            FreshVerificationState = verificationState.ToString(),
            ReusableLessons = stepResult.ReusableLessons.ToArray(),
            UploadEligible = false
        });
    }

    /// <summary>
    /// True when the log cannot be read or holds an "authorization" "sent" record for this target,
    /// round and authorization id.
    /// </summary>
    private bool AuthorizationMayHaveBeenSent(LobsterStepAuthorization authorization) =>
        !_audit.TryReadAll(out var records) ||
        records.Any(record => record.TargetId == authorization.TargetId &&
            record.RoundId == authorization.RoundId &&
            record.AuthorizationId == authorization.AuthorizationId &&
            record.Phase == "authorization" &&
            record.Outcome == "sent");

    /// <summary>
    /// Rebuilds the progress of an earlier call from the audit log for this request's target and
    /// round. None means nothing was started, Invalid means the log is unreadable or inconsistent,
    /// and otherwise the result holds the reserved authorization and adjudication and, when
    /// recorded, the accepted step result, its acceptance time and the terminal verification. Every
    /// inconsistency found returns Invalid rather than guessing.
    /// </summary>
    private ReservationResume TryResumeReservation(LobsterTwoStageTreatmentRequest request)
    {
        // An unreadable log is reported as a conflict, not as "nothing started", so a run never
        // starts over when it cannot see earlier progress.
        if (!_audit.TryReadAll(out var records))
            return ReservationResume.Invalid;
        var authorizationRecords = records
            .Where(record => record.TargetId == request.AdjudicationRequest.TargetId &&
                record.RoundId == request.AdjudicationRequest.RoundId &&
                record.Phase == "authorization")
            .ToArray();
        var reservations = authorizationRecords
            .Where(record => record.Outcome == "reserved")
            .ToArray();
        // With no reservation, authorization records carrying no authorization id, such as
        // "needs_owner_confirmation" or "stopped", still mean a fresh start; any record that
        // carries an id does not.
        if (reservations.Length == 0)
            return authorizationRecords.Any(record => !string.IsNullOrEmpty(record.AuthorizationId))
                ? ReservationResume.Invalid
                : ReservationResume.None;
        // Two or more reservations for the same target and round cannot be resolved to one
        // authorization.
        if (reservations.Length != 1)
            return ReservationResume.Invalid;

        var reserved = reservations[0];
        // Every other authorization record that carries an id must agree with the reservation on
        // authorization, action and adjudication ids; for example a "sent" record naming a
        // different action makes the log Invalid.
        if (authorizationRecords.Any(record =>
                record.Outcome != "reserved" &&
                !string.IsNullOrEmpty(record.AuthorizationId) &&
                (record.AuthorizationId != reserved.AuthorizationId ||
                    record.ActionId != reserved.ActionId ||
                    record.AdjudicationId != reserved.AdjudicationId)))
            return ReservationResume.Invalid;
        // The reservation must also still match this request, including its authorization id and
        // expiry.
        var restored = RestoreReservation(request, reserved);
        if (restored.Conflict || restored.Authorization is null || restored.Adjudication is null)
            return ReservationResume.Invalid;

        var acceptedRecords = records.Where(record =>
                record.TargetId == restored.Authorization.TargetId &&
                record.RoundId == restored.Authorization.RoundId &&
                record.AuthorizationId == restored.Authorization.AuthorizationId &&
                record.Phase == "step_result" &&
                record.Outcome == "accepted")
            .ToArray();
        var terminals = records.Where(record => record.TargetId == restored.Authorization.TargetId &&
                record.RoundId == restored.Authorization.RoundId &&
                record.AuthorizationId == restored.Authorization.AuthorizationId &&
                record.Phase == "verification")
            .ToArray();
        // At most one accepted result and at most one terminal are allowed, and a terminal needs
        // exactly one accepted result: one terminal with zero accepted results is Invalid, while
        // one accepted result with no terminal is valid.
        if (acceptedRecords.Length > 1 || terminals.Length > 1 ||
            (terminals.Length == 1 && acceptedRecords.Length != 1))
            return ReservationResume.Invalid;
        // Only the reservation exists, so the caller decides whether the authorization still needs
        // sending.
        if (acceptedRecords.Length == 0)
            return restored;

        LobsterStepAuthorization acceptedAuthorization;
        LobsterStepResult acceptedResult;
        try
        {
            // The authorization stored with the accepted result must equal the reserved one field
            // by field.
            acceptedAuthorization = acceptedRecords[0].ToAuthorization();
            if (!AuthorizationsMatch(restored.Authorization, acceptedAuthorization))
                return ReservationResume.Invalid;
            // The stored step result is serialized and parsed again against the reserved
            // authorization at its recorded acceptance time, so it passes the same checks a live
            // result does.
            if (!LobsterTreatmentBoxProtocol.TryParseStepResult(
                    LobsterTreatmentBoxProtocol.SerializeStepResult(acceptedRecords[0].ToStepResult()),
                    restored.Authorization,
                    acceptedRecords[0].StepAcceptedAt,
                    out var parsedResult,
                    out _))
                return ReservationResume.Invalid;
            acceptedResult = parsedResult!;
            // A terminal is trusted only when it is tied to exactly one live claim and to this
            // authorization and accepted record.
            if (terminals.Length == 1 &&
                !TerminalMatchesAcceptedAuthorization(
                    terminals[0],
                    restored.Authorization,
                    acceptedRecords[0],
                    records))
                return ReservationResume.Invalid;
        }
        catch (ArgumentException)
        {
            // ArgumentException from rebuilding or serializing stored records marks the log
            // Invalid; other exceptions reach the catch in RunAsync.
            return ReservationResume.Invalid;
        }

        // The reservation is returned with the accepted result and, when one exists, the terminal
        // verification.
        return restored with
        {
            StepResult = acceptedResult,
            AcceptedAt = acceptedRecords[0].StepAcceptedAt,
            TerminalVerification = terminals.SingleOrDefault()
        };
    }

    /// <summary>
    /// Checks that a stored record is a reservation for this request's target, round, package hash,
    /// authorization id and expiry, with the hash compared case-insensitively. It then rebuilds the
    /// authorization, serializes it (discarding the result), and rebuilds the adjudication from the
    /// record's id and reviews, passing it through the normal adjudication parser against the
    /// request. Any failed check, failed parse or ArgumentException returns Invalid.
    /// </summary>
    private static ReservationResume RestoreReservation(
        LobsterTwoStageTreatmentRequest request,
        LobsterTreatmentAuditRecord record)
    {
        if (record.Phase != "authorization" ||
            record.Outcome != "reserved" ||
            record.TargetId != request.AdjudicationRequest.TargetId ||
            record.RoundId != request.AdjudicationRequest.RoundId ||
            !string.Equals(
                record.PackageSha256,
                request.AdjudicationRequest.PackageSha256,
                StringComparison.OrdinalIgnoreCase) ||
            record.AuthorizationId != request.AuthorizationId ||
            record.AuthorizationExpiresAt != request.AuthorizationExpiresAt)
        {
            return ReservationResume.Invalid;
        }

        try
        {
            var authorization = record.ToAuthorization();
            _ = LobsterTreatmentBoxProtocol.SerializeStepAuthorization(authorization);
            if (!LobsterTreatmentBoxProtocol.TryParseAdjudicationResult(
                    LobsterTreatmentBoxProtocol.SerializeAdjudicationResult(new LobsterAdjudicationResult
                    {
                        TargetId = request.AdjudicationRequest.TargetId,
                        RoundId = request.AdjudicationRequest.RoundId,
                        PackageSha256 = request.AdjudicationRequest.PackageSha256,
                        AdjudicationId = record.AdjudicationId,
                        Reviews = record.ReviewDecisions.ToArray()
                    }),
                    request.AdjudicationRequest,
                    out var adjudication,
                    out _))
            {
                return ReservationResume.Invalid;
            }
            return new ReservationResume(
                false,
                authorization,
                adjudication!,
                null,
                default,
                null);
        }
        catch (ArgumentException)
        {
            return ReservationResume.Invalid;
        }
    }

    /// <summary>
    /// Compares every listed authorization field exactly, with the package hash compared by plain
    /// ordinal equality and evidence ids compared in order.
    /// </summary>
    private static bool AuthorizationsMatch(
        LobsterStepAuthorization left,
        LobsterStepAuthorization right) =>
        left.TargetId == right.TargetId &&
        left.RoundId == right.RoundId &&
        left.PackageSha256 == right.PackageSha256 &&
        left.AdjudicationId == right.AdjudicationId &&
        left.AuthorizationId == right.AuthorizationId &&
        left.AuthorizationSha256 == right.AuthorizationSha256 &&
        left.SituationId == right.SituationId &&
        left.SolutionId == right.SolutionId &&
        left.ActionId == right.ActionId &&
        left.SafetyLevel == right.SafetyLevel &&
        left.EvidenceIds.SequenceEqual(right.EvidenceIds, StringComparer.Ordinal) &&
        left.CreatedAt == right.CreatedAt &&
        left.ExpiresAt == right.ExpiresAt &&
        left.RequiresBackup == right.RequiresBackup &&
        left.RequiresRollback == right.RequiresRollback;

    /// <summary>
    /// Accepts a terminal verification only when exactly one "claimed" record shares its claim id
    /// and identity fields, no "released" or "recovered" record exists for that claim, the terminal
    /// agrees with both the authorization and the accepted record on target, round, package hash,
    /// adjudication, authorization and action, and its claim id is a valid correlation id.
    /// </summary>
    private static bool TerminalMatchesAcceptedAuthorization(
        LobsterTreatmentAuditRecord terminal,
        LobsterStepAuthorization authorization,
        LobsterTreatmentAuditRecord accepted,
        IReadOnlyList<LobsterTreatmentAuditRecord> records)
    {
        var claimRecords = records.Where(record =>
                record.Phase == "verification_claim" &&
                record.Outcome == "claimed" &&
                record.VerificationClaimId ==
                    terminal.VerificationClaimId &&
                record.TargetId == terminal.TargetId &&
                record.RoundId == terminal.RoundId &&
                string.Equals(
                    record.PackageSha256,
                    terminal.PackageSha256,
                    StringComparison.OrdinalIgnoreCase) &&
                record.AdjudicationId == terminal.AdjudicationId &&
                record.AuthorizationId == terminal.AuthorizationId &&
                record.ActionId == terminal.ActionId)
            .ToArray();
        var staleClaimRecovered = records.Any(record =>
            record.Phase == "verification_claim" &&
            (record.Outcome is "released" or "recovered") &&
            record.VerificationClaimId == terminal.VerificationClaimId &&
            record.TargetId == terminal.TargetId &&
            record.RoundId == terminal.RoundId &&
            string.Equals(
                record.PackageSha256,
                terminal.PackageSha256,
                StringComparison.OrdinalIgnoreCase) &&
            record.AdjudicationId == terminal.AdjudicationId &&
            record.AuthorizationId == terminal.AuthorizationId &&
            record.ActionId == terminal.ActionId);
        return claimRecords.Length == 1 &&
            !staleClaimRecovered &&
            terminal.Phase == "verification" &&
            terminal.TargetId == authorization.TargetId &&
            terminal.RoundId == authorization.RoundId &&
            string.Equals(
                terminal.PackageSha256,
                authorization.PackageSha256,
                StringComparison.OrdinalIgnoreCase) &&
            terminal.AdjudicationId == authorization.AdjudicationId &&
            terminal.AuthorizationId == authorization.AuthorizationId &&
            terminal.ActionId == authorization.ActionId &&
            terminal.TargetId == accepted.TargetId &&
            terminal.RoundId == accepted.RoundId &&
            string.Equals(
                terminal.PackageSha256,
                accepted.PackageSha256,
                StringComparison.OrdinalIgnoreCase) &&
            terminal.AdjudicationId == accepted.AdjudicationId &&
            terminal.AuthorizationId == accepted.AuthorizationId &&
            terminal.ActionId == accepted.ActionId &&
            CwdTreatmentBoxProtocol.IsValidCorrelationId(
                terminal.VerificationClaimId);
    }

    /// <summary>
    /// Conflict set to true means the log must not be acted on; AcceptedAt stays at its default
    /// unless a step result is present.
    /// </summary>
    private sealed record ReservationResume(
        bool Conflict,
        LobsterStepAuthorization? Authorization,
        LobsterAdjudicationResult? Adjudication,
        LobsterStepResult? StepResult,
        DateTimeOffset AcceptedAt,
        LobsterTreatmentAuditRecord? TerminalVerification)
    {
        /// <summary>
        /// Nothing recorded for this target and round: the run starts from adjudication.
        /// </summary>
        public static ReservationResume None { get; } = new(
            false,
            null,
            null,
            null,
            default,
            null);

        /// <summary>
        /// The shared conflict value that RunAsync reports as a reservation conflict.
        /// </summary>
        public static ReservationResume Invalid { get; } = new(
            true,
            null,
            null,
            null,
            default,
            null);
    }

    /// <summary>
    /// Ids left out are written as empty strings, which TryResumeReservation treats as records
    /// carrying no authorization id; whether the append succeeds is not checked.
    /// </summary>
    private void AppendAudit(
        LobsterAdjudicationRequest request,
        DateTimeOffset createdAt,
        string phase,
        string outcome,
        string adjudicationId = "",
        string authorizationId = "",
        string actionId = "")
    {
        _audit.TryAppend(AuditRecord(
            request,
            createdAt,
            phase,
            outcome,
            adjudicationId,
            authorizationId,
            actionId));
    }

    /// <summary>
    /// Builds an audit record keyed by the request's target, round and package hash; it is also
    /// used for the terminal verification record, which then gets its claim id set.
    /// </summary>
    private static LobsterTreatmentAuditRecord AuditRecord(
        LobsterAdjudicationRequest request,
        DateTimeOffset createdAt,
        string phase,
        string outcome,
        string adjudicationId,
        string authorizationId,
        string actionId) =>
        new()
        {
            CreatedAt = createdAt,
            Phase = phase,
            TargetId = request.TargetId,
            RoundId = request.RoundId,
            PackageSha256 = request.PackageSha256,
            AdjudicationId = adjudicationId,
            AuthorizationId = authorizationId,
            ActionId = actionId,
            Outcome = outcome
        };

    /// <summary>
    /// Maps a fresh verification to Resolved, StillPresent or Unknown. It returns Unknown when
    /// evidence is missing, not fresh, observed outside the window, or when evidence ids or
    /// remaining ids are empty where required, too many, duplicated or not valid correlation ids.
    /// Window example: acceptedAt 10:00 and now 10:07 accept observations from 10:02 to 10:08.
    /// </summary>
    private static LobsterTwoStageTreatmentState ResolveVerificationState(
        IReadOnlyList<string> findingIds,
        LobsterFreshVerification? verification,
        DateTimeOffset acceptedAt,
        DateTimeOffset now)
    {
        // Reject anything implausibly older or newer than this run.
        if (verification is null ||
            !verification.EvidenceAvailable ||
            !verification.IsFresh ||
            verification.ObservedAt < acceptedAt ||
            verification.ObservedAt < now - MaxFreshEvidenceAge ||
            verification.ObservedAt > now + TimeSpan.FromMinutes(1) ||
            verification.EvidenceIds is null ||
            verification.EvidenceIds.Count == 0 ||
            verification.EvidenceIds.Count > MaxReceivedFindingIds ||
            verification.EvidenceIds.Distinct(StringComparer.Ordinal).Count() !=
                verification.EvidenceIds.Count ||
            verification.EvidenceIds.Any(id => !CwdTreatmentBoxProtocol.IsValidCorrelationId(id)) ||
            verification.RemainingFindingIds is null ||
            verification.RemainingFindingIds.Count > MaxReceivedFindingIds ||
            verification.RemainingFindingIds.Distinct(StringComparer.Ordinal).Count() !=
                verification.RemainingFindingIds.Count)
        {
            return LobsterTwoStageTreatmentState.Unknown;
        }
        // The request's finding ids form the only set a remaining finding may come from.
        var expected = findingIds.ToHashSet(StringComparer.Ordinal);
        // A remaining id that was never requested makes the result Unknown: requested {a, b} with
        // remaining {c} is Unknown.
        if (verification.RemainingFindingIds.Any(id =>
                !CwdTreatmentBoxProtocol.IsValidCorrelationId(id) || !expected.Contains(id)))
            return LobsterTwoStageTreatmentState.Unknown;
        // Requested {a, b} with remaining {} is Resolved, and with remaining {b} it is
        // StillPresent.
        return verification.RemainingFindingIds.Count == 0
            ? LobsterTwoStageTreatmentState.Resolved
            : LobsterTwoStageTreatmentState.StillPresent;
    }

    /// <summary>
    /// Builds results that carry no adjudication, authorization, step result or verification, for
    /// exits before those exist.
    /// </summary>
    private static LobsterTwoStageTreatmentResult Result(
        LobsterTwoStageTreatmentState state,
        string reasonCode) =>
        new(state, reasonCode, null, null, null, null);
}
