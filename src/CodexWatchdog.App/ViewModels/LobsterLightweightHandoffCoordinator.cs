/*
 * Runs a two-phase handoff over the injected adapters and a persistent store, and reports every
 * outcome as a state plus a reason code instead of throwing. PrepareAsync resolves trusted
 * targets, builds and reserves a prepare request, sends it, and then receives and stores the
 * prepared reply. CreateAndVerifyAsync needs that stored prepared state: it gets one-click user
 * authorization and a capability observation, reserves and sends a successor creation
 * authorization, stores the acknowledgement, and then claims and runs a single fresh verification.
 * Both calls can be repeated, because each step first checks the store snapshot and resumes from
 * what is already recorded. Only cancellation and a null command escape as exceptions.
 */
using CodexWatchdog.Collectors;
using CodexWatchdog.Core;
using CodexWatchdog.Platform;
using CodexWatchdog.Platform.Windows;
using CodexWatchdog.Storage;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;

namespace CodexWatchdog.App.ViewModels;

/// <summary>Thin Lightweight state machine over Core validators and injected fail-closed adapters.</summary>
public sealed class LobsterLightweightHandoffCoordinator
{
    /// <summary>
    /// The adapters are set in the constructor and are not null-checked; a null adapter fails
    /// inside the public methods' try blocks, so it comes back as a Failed result rather than an
    /// exception.
    /// </summary>
    private ILobsterHandoffTrustedTargetResolver _targetResolver;
    private ILobsterHandoffOneClickAuthorizationResolver _oneClickResolver;
    private ILobsterHandoffCapabilityObservationResolver _capabilityResolver;
    private ILobsterHandoffTransport _transport;
    private ILobsterHandoffFreshVerifier _verifier;
    private ILobsterLightweightHandoffStore _store;
    /// <summary>
    /// Every timestamp comes from this provider, so expiry and evidence-age checks can be driven by
    /// an injected clock.
    /// </summary>
    private readonly TimeProvider _timeProvider;

    public LobsterLightweightHandoffCoordinator(
        ILobsterHandoffTrustedTargetResolver targetResolver,
        ILobsterHandoffOneClickAuthorizationResolver oneClickResolver,
        ILobsterHandoffCapabilityObservationResolver capabilityResolver,
        ILobsterHandoffTransport transport,
        ILobsterHandoffFreshVerifier verifier,
        ILobsterLightweightHandoffStore store,
        TimeProvider? timeProvider = null)
    {
        _targetResolver = targetResolver;
        _oneClickResolver = oneClickResolver;
        _capabilityResolver = capabilityResolver;
        _transport = transport;
        _verifier = verifier;
        _store = store;
        // With no provider given, the system clock is used.
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    /// <summary>
    /// Runs the prepare phase up to the prepared reply. When the reply has not arrived yet, it
    /// returns AwaitingPreparation and can be called again; the store snapshot and the reservation
    /// keep the request from being sent twice.
    /// </summary>
    public async Task<LobsterLightweightHandoffResult> PrepareAsync(
        LobsterHandoffPrepareCommand command,
        CancellationToken cancellationToken)
    {
        // This check sits outside the try, so a null command throws ArgumentNullException instead
        // of producing a Failed result.
        ArgumentNullException.ThrowIfNull(command);
        try
        {
            // This single timestamp is used for target validation, request creation and the
            // reservation. The reply is judged later against a fresh time, because receiving can
            // take a while.
            var now = _timeProvider.GetUtcNow();
            var targets = await _targetResolver.ResolveAsync(cancellationToken);
            // Targets that are invalid at this moment stop the call before anything is stored or
            // sent.
            if (!LobsterLightweightHandoffProtocol.AreValidTrustedTargets(targets, now))
            {
                return Result(
                    LobsterLightweightHandoffState.Unknown,
                    "trusted_handoff_targets_unavailable");
            }

            LobsterHandoffPrepareRequest request;
            try
            {
                // Bad command input surfaces here as ArgumentException and is mapped to its own
                // reason code. Any other exception goes to the outer catch and becomes Failed.
                request = LobsterLightweightHandoffProtocol.CreatePrepareRequest(
                    command.StepAuthorization,
                    targets,
                    command.HandoffId,
                    now,
                    command.ExpiresAt);
            }
            catch (ArgumentException)
            {
                return Result(LobsterLightweightHandoffState.Unknown, "handoff_prepare_input_invalid");
            }
            // The snapshot is keyed by original task id and handoff id. If it cannot be read, the
            // state is reported as Unknown rather than treated as a fresh start.
            if (!_store.TryReadSnapshot(request.OriginalTaskId, request.HandoffId, out var snapshot))
            {
                return Result(LobsterLightweightHandoffState.Unknown, "handoff_state_unavailable");
            }
            // A handoff that is already prepared returns the persisted request and reply, not the
            // request built just above, and nothing is sent again.
            if (snapshot.Prepared is not null)
            {
                return new LobsterLightweightHandoffResult(
                    LobsterLightweightHandoffState.Prepared,
                    "handoff_already_prepared",
                    snapshot.PrepareRequest,
                    snapshot.Prepared,
                    null,
                    null,
                    null);
            }

            // Conflict and Unavailable stop the call here. Only Reserved leads to a send. Any
            // other disposition skips the send and goes straight to polling for the reply, so a
            // repeated call does not resend.
            var reservation = _store.ReservePrepare(request, now);
            if (reservation.Disposition is LobsterHandoffReservationDisposition.Conflict or LobsterHandoffReservationDisposition.Unavailable)
            {
                return Result(
                    LobsterLightweightHandoffState.Unknown,
                    reservation.Disposition == LobsterHandoffReservationDisposition.Unavailable
                        ? "handoff_prepare_reservation_unavailable"
                        : "handoff_prepare_reservation_conflict",
                    request);
            }
            // The && short-circuit means SendPrepareAsync runs only for Reserved. A rejected send
            // is reported as Failed, not Unknown.
            if (reservation.Disposition == LobsterHandoffReservationDisposition.Reserved
                && !(await _transport.SendPrepareAsync(request, cancellationToken)).Accepted)
            {
                return Result(LobsterLightweightHandoffState.Failed, "handoff_prepare_send_failed", request);
            }

            // Pending maps to AwaitingPreparation, which can be retried. Not pending and not
            // received maps to Unknown.
            var received = await _transport.ReceivePreparedAsync(request.OriginalTaskId, request.HandoffId, cancellationToken);
            if (received.Pending || !received.Received)
            {
                return Result(
                    received.Pending ? LobsterLightweightHandoffState.AwaitingPreparation : LobsterLightweightHandoffState.Unknown,
                    received.Pending ? "handoff_preparation_pending" : "handoff_prepared_unavailable",
                    request);
            }

            // The reply is checked against the time it was received, not the time the call
            // started.
            var completedAt = _timeProvider.GetUtcNow();
            // The parse checks the body against the request it answers. Its error detail is
            // discarded, and a true result with a null value still counts as invalid.
            if (!LobsterLightweightHandoffProtocol.TryParsePrepared(
                    received.Body,
                    request,
                    completedAt,
                    out var prepared,
                    out _)
                || prepared is null)
            {
                return Result(LobsterLightweightHandoffState.Unknown, "handoff_prepared_invalid", request);
            }
            // The store must accept the prepared reply for this request; a refusal is reported as
            // a persistence conflict and nothing is returned as prepared.
            if (!_store.AcceptPrepared(request, prepared, completedAt))
            {
                return Result(LobsterLightweightHandoffState.Unknown, "handoff_prepared_persistence_conflict", request);
            }
            return new LobsterLightweightHandoffResult(
                LobsterLightweightHandoffState.Prepared,
                "handoff_prepared",
                request,
                prepared,
                null,
                null,
                null);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so callers can see it; every other exception becomes the
            // generic Failed result below, without the request.
            throw;
        }
        catch
        {
            return Result(LobsterLightweightHandoffState.Failed, "handoff_prepare_failed");
        }
    }

    /// <summary>
    /// Moves a prepared handoff through user authorization, successor creation, acknowledgement and
    /// fresh verification. Each stage already in the snapshot is reused, so the method can be
    /// called repeatedly until it reaches a terminal state.
    /// </summary>
    public async Task<LobsterLightweightHandoffResult> CreateAndVerifyAsync(
        LobsterHandoffCreateCommand command,
        CancellationToken cancellationToken)
    {
        // A null command throws here, outside the try block.
        ArgumentNullException.ThrowIfNull(command);
        try
        {
            var now = _timeProvider.GetUtcNow();
            var targets = await _targetResolver.ResolveAsync(cancellationToken);
            // Besides being valid now, the current original target must be the very task named by
            // the step authorization.
            if (!LobsterLightweightHandoffProtocol.AreValidTrustedTargets(targets, now)
                || !string.Equals(targets.Original.TaskId, command.StepAuthorization.TargetId, StringComparison.Ordinal))
            {
                return Result(
                    LobsterLightweightHandoffState.Unknown,
                    "trusted_handoff_targets_unavailable");
            }
            // The stored prepare must exist, match the authorization, and match the current
            // targets on both task ids and both correlation ids. For example, if the repair
            // channel's task id has changed since prepare, the call stops with
            // prepared_handoff_unavailable.
            if (!_store.TryReadSnapshot(command.StepAuthorization.TargetId, command.HandoffId, out var snapshot)
                || snapshot.PrepareRequest is null
                || snapshot.Prepared is null
                || !LobsterLightweightHandoffProtocol.PrepareMatchesAuthorization(snapshot.PrepareRequest, command.StepAuthorization)
                || !string.Equals(snapshot.PrepareRequest.OriginalTaskId, targets.Original.TaskId, StringComparison.Ordinal)
                || !string.Equals(snapshot.PrepareRequest.RepairTaskId, targets.RepairChannel.TaskId, StringComparison.Ordinal)
                || !string.Equals(snapshot.PrepareRequest.OriginalTargetCorrelationId, targets.Original.CorrelationId, StringComparison.Ordinal)
                || !string.Equals(snapshot.PrepareRequest.RepairTargetCorrelationId, targets.RepairChannel.CorrelationId, StringComparison.Ordinal))
            {
                return Result(LobsterLightweightHandoffState.Unknown, "prepared_handoff_unavailable");
            }

            // From here on, the persisted values drive the flow; the steps below fill in any that
            // are still missing.
            var request = snapshot.PrepareRequest;
            var prepared = snapshot.Prepared;
            var creation = snapshot.CreationAuthorization;
            var evidence = snapshot.OneClickAuthorizationEvidence;
            var acknowledgement = snapshot.Acknowledgement;
            // A persisted creation has its stored one-click evidence checked again at
            // creation.CreatedAt, so it is judged at the time the creation was made, not at the
            // current time.
            if (creation is not null
                && !LobsterLightweightHandoffProtocol.IsValidOneClickAuthorization(evidence, request, prepared, creation.CreatedAt))
            {
                return new LobsterLightweightHandoffResult(
                    LobsterLightweightHandoffState.Unknown,
                    "persisted_creation_authorization_evidence_invalid",
                    request,
                    prepared,
                    creation,
                    acknowledgement,
                    null);
            }

            // When an acknowledgement is already stored, creation and acknowledgement are skipped
            // and the flow goes straight to verification.
            if (acknowledgement is null)
            {
                // No creation has been recorded yet, so fresh explicit user authorization is
                // needed before one can be made.
                if (creation is null)
                {
                    // The evidence must be valid at the current time for this request and prepared
                    // reply; otherwise the caller is asked for user authorization.
                    evidence = await _oneClickResolver.ResolveAsync(cancellationToken);
                    if (!LobsterLightweightHandoffProtocol.IsValidOneClickAuthorization(evidence, request, prepared, now))
                    {
                        return new LobsterLightweightHandoffResult(
                            LobsterLightweightHandoffState.NeedsUserAuthorization,
                            "fresh_explicit_user_authorization_required",
                            request,
                            prepared,
                            null,
                            null,
                            null);
                    }
                    // The capability observation and the authorization evidence are combined into
                    // the creation authorization. Any failure in that step is reported with this
                    // capability reason code.
                    var capability = await _capabilityResolver.ResolveAsync(cancellationToken);
                    if (!LobsterLightweightHandoffProtocol.TryCreateSuccessorAuthorization(
                            request,
                            prepared,
                            targets,
                            evidence,
                            capability,
                            command.CreationAuthorizationId,
                            now,
                            command.ExpiresAt,
                            out creation,
                            out _)
                        || creation is null)
                    {
                        return new LobsterLightweightHandoffResult(
                            LobsterLightweightHandoffState.Unknown,
                            "fresh_successor_capability_observation_required",
                            request,
                            prepared,
                            null,
                            null,
                            null);
                    }

                    // The creation is reserved together with its evidence, which is what allows
                    // the evidence to be checked again on a later call. Conflict and Unavailable
                    // stop the call.
                    var reservation = _store.ReserveCreation(creation, evidence, now);
                    if (reservation.Disposition is LobsterHandoffReservationDisposition.Conflict or LobsterHandoffReservationDisposition.Unavailable)
                    {
                        return new LobsterLightweightHandoffResult(
                            LobsterLightweightHandoffState.Unknown,
                            reservation.Disposition == LobsterHandoffReservationDisposition.Unavailable
                                ? "successor_creation_reservation_unavailable"
                                : "successor_creation_reservation_conflict",
                            request,
                            prepared,
                            creation,
                            null,
                            null);
                    }
                    // Only a Reserved disposition sends; any other one moves on to wait for the
                    // acknowledgement without resending.
                    if (reservation.Disposition == LobsterHandoffReservationDisposition.Reserved
                        && !(await _transport.SendCreateAsync(creation, cancellationToken)).Accepted)
                    {
                        return new LobsterLightweightHandoffResult(
                            LobsterLightweightHandoffState.Failed,
                            "successor_creation_send_failed",
                            request,
                            prepared,
                            creation,
                            null,
                            null);
                    }
                    evidence = null;
                }

                // The acknowledgement is looked up by original task id, handoff id and creation
                // authorization id. This step runs both after a fresh send and when a creation was
                // already persisted.
                var received = await _transport.ReceiveAcknowledgementAsync(
                    creation.OriginalTaskId,
                    creation.HandoffId,
                    creation.CreationAuthorizationId,
                    cancellationToken);
                // Pending maps to AwaitingAcknowledgement, which can be retried; the result
                // carries the creation but no acknowledgement.
                if (received.Pending || !received.Received)
                {
                    return new LobsterLightweightHandoffResult(
                        received.Pending ? LobsterLightweightHandoffState.AwaitingAcknowledgement : LobsterLightweightHandoffState.Unknown,
                        received.Pending ? "successor_acknowledgement_pending" : "successor_acknowledgement_unavailable",
                        request,
                        prepared,
                        creation,
                        null,
                        null);
                }
                // The acknowledgement is validated against the creation it answers, at the time it
                // was received.
                var acknowledgedAt = _timeProvider.GetUtcNow();
                if (!LobsterLightweightHandoffProtocol.TryParseAcknowledgement(
                        received.Body,
                        creation,
                        acknowledgedAt,
                        out var parsedAcknowledgement,
                        out _)
                    || parsedAcknowledgement is null)
                {
                    return new LobsterLightweightHandoffResult(
                        LobsterLightweightHandoffState.Unknown,
                        "successor_acknowledgement_invalid",
                        request,
                        prepared,
                        creation,
                        null,
                        null);
                }
                // A store refusal is reported as a persistence conflict, and the parsed
                // acknowledgement is not passed on to verification.
                if (!_store.AcceptAcknowledgement(creation, parsedAcknowledgement, acknowledgedAt))
                {
                    return new LobsterLightweightHandoffResult(
                        LobsterLightweightHandoffState.Unknown,
                        "successor_acknowledgement_persistence_conflict",
                        request,
                        prepared,
                        creation,
                        null,
                        null);
                }
                // The newly stored acknowledgement feeds verification in the same call.
                acknowledgement = parsedAcknowledgement;
            }

            // By this point the creation was either read from the snapshot or produced by
            // TryCreateSuccessorAuthorization, which the checks above required to be non-null.
            return await VerifyAcknowledgementAsync(request, prepared, creation!, acknowledgement, targets, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            return Result(LobsterLightweightHandoffState.Failed, "handoff_create_verify_failed");
        }
    }

    /// <summary>
    /// Uses a store claim so that only one caller verifies a given creation and acknowledgement. A
    /// verdict is recorded as terminal only when it is Verified or Failed; an Unknown result
    /// releases the claim so the verification can be retried.
    /// </summary>
    private async Task<LobsterLightweightHandoffResult> VerifyAcknowledgementAsync(
        LobsterHandoffPrepareRequest request,
        LobsterHandoffPrepared prepared,
        LobsterHandoffSuccessorCreateAuthorization creation,
        LobsterHandoffSuccessorAcknowledgement acknowledgement,
        LobsterHandoffTrustedTargetEvidence targets,
        CancellationToken cancellationToken)
    {
        var claim = _store.ClaimVerification(creation, acknowledgement, _timeProvider.GetUtcNow());
        // A recorded terminal verdict is replayed without calling the verifier. A Terminal
        // disposition with a null record falls through to the invalid-claim branch.
        if (claim.Disposition == LobsterHandoffVerificationClaimDisposition.Terminal
            && claim.Terminal is not null)
        {
            return ResultFromTerminal(claim.Terminal, request, prepared, creation, acknowledgement);
        }
        // Another caller holds the claim, so the state is reported as Unknown and nothing is
        // released.
        if (claim.Disposition == LobsterHandoffVerificationClaimDisposition.Busy)
        {
            return new LobsterLightweightHandoffResult(
                LobsterLightweightHandoffState.Unknown,
                "handoff_verification_in_progress",
                request,
                prepared,
                creation,
                acknowledgement,
                null);
        }
        if (claim.Disposition != LobsterHandoffVerificationClaimDisposition.Claimed
            || claim.Claim is null
            || claim.ExecutionLease is null)
        {
            // Any lease that came with an unusable claim is disposed before returning, since the
            // finally block below does not cover this path.
            claim.ExecutionLease?.Dispose();
            return new LobsterLightweightHandoffResult(
                LobsterLightweightHandoffState.Unknown,
                claim.Disposition == LobsterHandoffVerificationClaimDisposition.Unavailable
                    ? "handoff_verification_claim_unavailable"
                    : "handoff_verification_claim_invalid",
                request,
                prepared,
                creation,
                acknowledgement,
                null);
        }

        var verificationClaim = claim.Claim;
        var verificationLease = claim.ExecutionLease;
        // From here on, the finally block disposes the lease on every path, including success.
        try
        {
            LobsterHandoffFreshVerification? freshVerification;
            try
            {
                // If the verifier throws, the claim is released so a later call can claim it
                // again. Cancellation is released first and then rethrown.
                freshVerification = await _verifier.VerifyAsync(creation, acknowledgement, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                _store.ReleaseVerificationClaim(verificationClaim, verificationLease, _timeProvider.GetUtcNow());
                throw;
            }
            catch
            {
                _store.ReleaseVerificationClaim(verificationClaim, verificationLease, _timeProvider.GetUtcNow());
                return new LobsterLightweightHandoffResult(
                    LobsterLightweightHandoffState.Unknown,
                    "handoff_verifier_unavailable",
                    request,
                    prepared,
                    creation,
                    acknowledgement,
                    null);
            }

            var completedAt = _timeProvider.GetUtcNow();
            var outcome = ResolveVerificationState(
                freshVerification,
                request,
                targets,
                creation,
                acknowledgement,
                completedAt);
            // Unknown means the evidence could not be judged, so the claim is released rather than
            // turned into a terminal record.
            if (outcome == LobsterLightweightHandoffState.Unknown)
            {
                _store.ReleaseVerificationClaim(verificationClaim, verificationLease, completedAt);
                return new LobsterLightweightHandoffResult(
                    LobsterLightweightHandoffState.Unknown,
                    "handoff_metadata_unknown",
                    request,
                    prepared,
                    creation,
                    acknowledgement,
                    freshVerification);
            }

            // ResolveVerificationState returns Unknown for null evidence, so freshVerification is
            // non-null here. The evidence ids are copied into a new array for the record.
            var terminal = new LobsterHandoffVerificationTerminal
            {
                CreatedAt = completedAt,
                ObservedAt = freshVerification!.ObservedAt,
                OriginalTaskId = creation.OriginalTaskId,
                RepairTaskId = creation.RepairTaskId,
                SuccessorTaskId = acknowledgement.SuccessorTaskId,
                HandoffId = creation.HandoffId,
                ArtifactId = creation.ArtifactId,
                ArtifactSha256 = creation.ArtifactSha256,
                PreparationId = creation.PreparationId,
                CreationAuthorizationId = creation.CreationAuthorizationId,
                CreationAuthorizationSha256 = creation.CreationAuthorizationSha256,
                AcknowledgementId = acknowledgement.AcknowledgementId,
                VerificationClaimId = verificationClaim.VerificationClaimId,
                Outcome = outcome == LobsterLightweightHandoffState.Verified ? "verified" : "failed",
                EvidenceIds = freshVerification.EvidenceIds.ToArray()
            };
            // When completion is refused, the claim is not released on this path; the lease is
            // still disposed in finally.
            if (!_store.CompleteVerification(verificationClaim, verificationLease, terminal))
            {
                return new LobsterLightweightHandoffResult(
                    LobsterLightweightHandoffState.Unknown,
                    "handoff_verification_completion_conflict",
                    request,
                    prepared,
                    creation,
                    acknowledgement,
                    freshVerification);
            }
            // Outcome here is Verified or Failed, and Failed is reported as
            // handoff_metadata_conflict.
            return new LobsterLightweightHandoffResult(
                outcome,
                outcome == LobsterLightweightHandoffState.Verified
                    ? "handoff_metadata_verified"
                    : outcome == LobsterLightweightHandoffState.Failed
                        ? "handoff_metadata_conflict"
                        : "handoff_metadata_unknown",
                request,
                prepared,
                creation,
                acknowledgement,
                freshVerification);
        }
        finally
        {
            verificationLease.Dispose();
        }
    }

    /// <summary>
    /// Uses two tiers. Evidence that is missing, stale or malformed gives Unknown, meaning no
    /// verdict. Well-formed evidence that contradicts the handoff gives Failed. Only evidence that
    /// passes both tiers gives Verified.
    /// </summary>
    private static LobsterLightweightHandoffState ResolveVerificationState(
        LobsterHandoffFreshVerification? verification,
        LobsterHandoffPrepareRequest request,
        LobsterHandoffTrustedTargetEvidence targets,
        LobsterHandoffSuccessorCreateAuthorization creation,
        LobsterHandoffSuccessorAcknowledgement acknowledgement,
        DateTimeOffset validationTime)
    {
        // All observations must fall between the acknowledgement time and the validation time, and
        // within MaximumEvidenceAge. For example, with an acknowledgement at 10:00 and validation
        // at 10:06, an observation at 10:05 passes if the maximum age is at least one minute,
        // while one at 9:59 gives Unknown.
        if (verification is null
            || !verification.EvidenceAvailable
            || !verification.IsFresh
            || verification.ObservedAt < acknowledgement.AcknowledgedAt
            || verification.ObservedAt > validationTime
            || validationTime - verification.ObservedAt > LobsterLightweightHandoffProtocol.MaximumEvidenceAge
            || !LobsterLightweightHandoffProtocol.IsValidVerificationEvidenceIds(verification.EvidenceIds)
            || !LobsterLightweightHandoffProtocol.IsValidExactTaskEvidence(verification.OriginalTask, verification.ObservedAt)
            || !LobsterLightweightHandoffProtocol.IsValidExactTaskEvidence(verification.RepairChannelTask, verification.ObservedAt)
            || !LobsterLightweightHandoffProtocol.IsValidExactTaskEvidence(verification.SuccessorTask, verification.ObservedAt)
            || verification.OriginalTask.ObservedAt < acknowledgement.AcknowledgedAt
            || verification.RepairChannelTask.ObservedAt < acknowledgement.AcknowledgedAt
            || verification.SuccessorTask.ObservedAt < acknowledgement.AcknowledgedAt
            || !LobsterLightweightHandoffProtocol.IsValidEntrypointObservation(
                verification.EntrypointObservation,
                acknowledgement.AcknowledgedAt,
                verification.ObservedAt))
        {
            return LobsterLightweightHandoffState.Unknown;
        }
        // Each task must match its creation, request and target records, and the successor must
        // match its acknowledgement. The three task ids and the three correlation ids must each be
        // pairwise distinct, so a successor reusing the original's id gives Failed. Artifact
        // hashes are compared without regard to case. The original must still be active, no
        // archive may have been attempted, and the entrypoint must equal the one in the creation's
        // capability observation.
        if (!string.Equals(verification.OriginalTask.TaskId, creation.OriginalTaskId, StringComparison.Ordinal)
            || !string.Equals(verification.OriginalTask.TaskId, targets.Original.TaskId, StringComparison.Ordinal)
            || !string.Equals(verification.OriginalTask.CorrelationId, request.OriginalTargetCorrelationId, StringComparison.Ordinal)
            || !string.Equals(verification.OriginalTask.CorrelationId, targets.Original.CorrelationId, StringComparison.Ordinal)
            || !string.Equals(verification.RepairChannelTask.TaskId, creation.RepairTaskId, StringComparison.Ordinal)
            || !string.Equals(verification.RepairChannelTask.TaskId, targets.RepairChannel.TaskId, StringComparison.Ordinal)
            || !string.Equals(verification.RepairChannelTask.CorrelationId, request.RepairTargetCorrelationId, StringComparison.Ordinal)
            || !string.Equals(verification.RepairChannelTask.CorrelationId, targets.RepairChannel.CorrelationId, StringComparison.Ordinal)
            || !string.Equals(verification.SuccessorTask.TaskId, acknowledgement.SuccessorTaskId, StringComparison.Ordinal)
            || !string.Equals(verification.SuccessorTask.CorrelationId, acknowledgement.SuccessorTargetCorrelationId, StringComparison.Ordinal)
            || new[] { verification.OriginalTask.TaskId, verification.RepairChannelTask.TaskId, verification.SuccessorTask.TaskId }.Distinct(StringComparer.Ordinal).Count() != 3
            || new[] { verification.OriginalTask.CorrelationId, verification.RepairChannelTask.CorrelationId, verification.SuccessorTask.CorrelationId }.Distinct(StringComparer.Ordinal).Count() != 3
            || !string.Equals(verification.HandoffId, creation.HandoffId, StringComparison.Ordinal)
            || !string.Equals(verification.ArtifactId, creation.ArtifactId, StringComparison.Ordinal)
            || !string.Equals(verification.ArtifactSha256, creation.ArtifactSha256, StringComparison.OrdinalIgnoreCase)
            || !verification.OriginalStillActive
            || !verification.SuccessorAcknowledgedExactArtifact
            || verification.ArchiveAttempted
            || !string.Equals(
                verification.EntrypointObservation.EntrypointId,
                creation.CapabilityObservation.EntrypointId,
                StringComparison.Ordinal))
        {
            return LobsterLightweightHandoffState.Failed;
        }
        return LobsterLightweightHandoffState.Verified;
    }

    /// <summary>
    /// Rebuilds a result from a stored terminal record. Any outcome string other than verified or
    /// failed maps to Unknown, and no fresh verification is attached.
    /// </summary>
    private static LobsterLightweightHandoffResult ResultFromTerminal(
        LobsterHandoffVerificationTerminal terminal,
        LobsterHandoffPrepareRequest request,
        LobsterHandoffPrepared prepared,
        LobsterHandoffSuccessorCreateAuthorization creation,
        LobsterHandoffSuccessorAcknowledgement acknowledgement)
    {
        var state = terminal.Outcome switch
        {
            "verified" => LobsterLightweightHandoffState.Verified,
            "failed" => LobsterLightweightHandoffState.Failed,
            _ => LobsterLightweightHandoffState.Unknown
        };
        return new LobsterLightweightHandoffResult(
            state,
            state == LobsterLightweightHandoffState.Verified
                ? "handoff_already_verified"
                : "handoff_verification_terminal",
            request,
            prepared,
            creation,
            acknowledgement,
            null);
    }

    /// <summary>
    /// Builds a result that carries at most the request; the prepared, creation, acknowledgement
    /// and verification slots are left null.
    /// </summary>
    private static LobsterLightweightHandoffResult Result(
        LobsterLightweightHandoffState state,
        string reasonCode,
        LobsterHandoffPrepareRequest? request = null)
    {
        return new LobsterLightweightHandoffResult(state, reasonCode, request, null, null, null, null);
    }
}
