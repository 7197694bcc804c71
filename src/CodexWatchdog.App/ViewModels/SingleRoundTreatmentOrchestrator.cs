/*
 * Runs one treatment round and, separately, watches a pending conversation for stalls. For a
 * round, the request is validated and then sent through the transport, either as an owner-approved
 * dispatch or as a dry run. The returned box result must match the request's situation and
 * evidence IDs exactly. A fresh health check then decides whether the requested findings are still
 * present, and that decides the final state. The recovery coordinator polls for the box result and
 * samples activity until the evaluator reports a stall. It then re-checks the target, stops it,
 * confirms the stop through two rollout samples, and sends a one-line continue package, auditing
 * each outcome. Every failure except cancellation is returned as a Failed result rather than
 * thrown.
 */
using System.Security.Cryptography;
using System.Text;
using CodexWatchdog.Collectors;
using CodexWatchdog.Core;
using CodexWatchdog.Platform;
using CodexWatchdog.Platform.Windows;

namespace CodexWatchdog.App.ViewModels;

/// <summary>
/// Holds only its two injected dependencies, so calls share no state between rounds. Sending,
/// receiving and scanning all go through the transport and the verifier, while the mapping to a
/// final state happens here.
/// </summary>
public sealed class SingleRoundTreatmentOrchestrator(
    IUiBomRepairSender transport,
    ISingleRoundTreatmentVerifier verifier) : ISingleRoundTreatmentOrchestrator
{
    private readonly IUiBomRepairSender transport = transport;
    private readonly ISingleRoundTreatmentVerifier verifier = verifier;

    /// <summary>
    /// Validates the request, then sends it as an owner-approved dispatch or as a dry run. A
    /// rejected send returns Failed at once, with no receive attempted. An accepted send goes on to
    /// the shared receive-and-verify path, which also gets the send result so it appears in the
    /// outcome. Context is asserted non-null for the owner-approved branch because Validate throws
    /// when that flag is set and Context is null.
    /// </summary>
    public async Task<SingleRoundTreatmentResult> RunAsync(
        SingleRoundTreatmentRequest request,
        CancellationToken cancellationToken)
    {
        try
        {
            Validate(request);
            var sent = request.OwnerApprovedDispatch
                ? await transport.SendOwnerApprovedTreatmentAsync(
                    request.BaseUrl,
                    request.PackagePath,
                    request.ExpectedPackageSha256,
                    request.Date,
                    request.RoundId,
                    request.FindingIds,
                    request.RecommendedMethodIds,
                    request.Context!,
                    cancellationToken)
                : await transport.SendDryRunAsync(
                    request.BaseUrl,
                    request.PackagePath,
                    request.Date,
                    request.RoundId,
                    request.FindingIds,
                    request.RecommendedMethodIds,
                    cancellationToken);
            // A rejection with a blank reason is reported as bom_send_rejected, so every Failed
            // result still carries a reason.
            if (!sent.Accepted)
            {
                return new SingleRoundTreatmentResult(
                    SingleRoundTreatmentState.Failed,
                    Blank(sent.Reason, "bom_send_rejected"),
                    sent,
                    null,
                    null);
            }
            return await ReceiveAndVerifyAsync(request, sent, cancellationToken);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // The filter lets cancellation propagate to the caller. Any other exception, including
            // the ArgumentException from Validate, becomes Failed with the type name appended, for
            // example single_round_failed:ArgumentException.
            return new SingleRoundTreatmentResult(
                SingleRoundTreatmentState.Failed,
                $"single_round_failed:{exception.GetType().Name}",
                null,
                null,
                null);
        }
    }

    /// <summary>
    /// Picks up a round whose package was already sent: it validates, skips sending and passes a
    /// null send result. Validate still requires a non-blank PackagePath even though this path
    /// never reads the package.
    /// </summary>
    public async Task<SingleRoundTreatmentResult> ResumeAsync(
        SingleRoundTreatmentRequest request,
        CancellationToken cancellationToken)
    {
        try
        {
            Validate(request);
            return await ReceiveAndVerifyAsync(request, null, cancellationToken);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            return new SingleRoundTreatmentResult(
                SingleRoundTreatmentState.Failed,
                $"single_round_resume_failed:{exception.GetType().Name}",
                null,
                null,
                null);
        }
    }

    /// <summary>
    /// Order matters: receive, check correlation, run a fresh scan, and only then look at the box's
    /// own status. AdjudicationValid is set true only on results reached after the correlation
    /// check passes, so the two earlier exits leave it at its default.
    /// </summary>
    private async Task<SingleRoundTreatmentResult> ReceiveAndVerifyAsync(
        SingleRoundTreatmentRequest request,
        UiBomRepairSendResult? sent,
        CancellationToken cancellationToken)
    {
        var received = await transport.ReceiveAsync(
            request.BaseUrl,
            request.Date,
            request.RoundId,
            cancellationToken);
        // With no usable result, a 204 or a pending or missing reason means the box has simply not
        // answered yet (AwaitingResult). Anything else is Unknown. A blank reason is replaced by a
        // fallback that matches the chosen state.
        if (!received.Received || received.Result is null)
        {
            var state = IsAwaitingResult(received)
                ? SingleRoundTreatmentState.AwaitingResult
                : SingleRoundTreatmentState.Unknown;
            return new SingleRoundTreatmentResult(
                state,
                Blank(received.Reason, state == SingleRoundTreatmentState.AwaitingResult
                    ? "cwd_box_result_pending"
                    : "cwd_box_result_unknown"),
                sent,
                received,
                null);
        }
        CwdTreatmentBoxResult box = received.Result;
        // A box result that does not match the request's context is reported as Unknown, and the
        // verifier is never called, so no scan runs for an uncorrelated answer.
        if (!HasExactAdjudicationCorrelation(request, box))
        {
            return new SingleRoundTreatmentResult(
                SingleRoundTreatmentState.Unknown,
                "cwd_box_diagnosis_correlation_invalid",
                sent,
                received,
                null);
        }
        // The fresh scan is the ground truth for whether findings remain. What the box says it did
        // is not trusted on its own.
        var verification = await verifier.VerifyAsync(request.FindingIds, cancellationToken);
        // When the scan gives no evidence, the state is Unknown even though the correlation
        // already passed.
        if (!verification.EvidenceAvailable)
        {
            return new SingleRoundTreatmentResult(
                SingleRoundTreatmentState.Unknown,
                Blank(verification.Reason, "fresh_scan_unknown"),
                sent,
                received,
                verification)
            { AdjudicationValid = true };
        }
        // The box status is only consulted while findings remain. If the scan shows none, the
        // result is Resolved whatever the box reported, so a box status of failed plus an empty
        // scan still ends Resolved.
        if (verification.RemainingFindingIds.Count > 0)
        {
            // Precedence when findings remain: owner confirmation (flag or status), then failed,
            // then unknown, and any other status counts as StillPresent. Status strings are
            // matched exactly and case-sensitively.
            if (box.NeedsOwnerConfirmation || string.Equals(box.Status, "needs_owner_confirmation", StringComparison.Ordinal))
            {
                return new SingleRoundTreatmentResult(
                    SingleRoundTreatmentState.NeedsOwnerConfirmation,
                    "cwd_box_owner_confirmation_required",
                    sent,
                    received,
                    verification)
                { AdjudicationValid = true };
            }
            if (string.Equals(box.Status, "failed", StringComparison.Ordinal))
            {
                return new SingleRoundTreatmentResult(
                    SingleRoundTreatmentState.Failed,
                    "cwd_box_reported_failed",
                    sent,
                    received,
                    verification)
                { AdjudicationValid = true };
            }
            if (string.Equals(box.Status, "unknown", StringComparison.Ordinal))
            {
                return new SingleRoundTreatmentResult(
                    SingleRoundTreatmentState.Unknown,
                    "cwd_box_reported_unknown",
                    sent,
                    received,
                    verification)
                { AdjudicationValid = true };
            }
            // With the health-check verifier, a non-empty remaining list always comes with the
            // reason observed_present, so the fallback only applies to verifiers that return a
            // blank reason.
            return new SingleRoundTreatmentResult(
                SingleRoundTreatmentState.StillPresent,
                Blank(verification.Reason, "finding_still_present"),
                sent,
                received,
                verification)
            { AdjudicationValid = true };
        }
        return new SingleRoundTreatmentResult(
            SingleRoundTreatmentState.Resolved,
            Blank(verification.Reason, "findings_observed_absent"),
            sent,
            received,
            verification)
        { AdjudicationValid = true };
    }

    /// <summary>
    /// Throws ArgumentException for unusable input. The callers catch it and turn it into a Failed
    /// result. BaseUrl must parse as an absolute URI and PackagePath must be non-blank for both
    /// dispatch modes.
    /// </summary>
    private static void Validate(SingleRoundTreatmentRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (!Uri.TryCreate(request.BaseUrl, UriKind.Absolute, out _)
            || string.IsNullOrWhiteSpace(request.PackagePath))
        {
            throw new ArgumentException(
                "Single-round treatment transport input is invalid.",
                nameof(request));
        }
        // The built protocol request is thrown away. Only an exception from building it has any
        // effect here, and that ends the round as Failed in the caller.
        CwdTreatmentBoxProtocol.CreateRequest(
            BomRepairTargetPolicy.BuildTargetId(request.Date),
            request.RoundId,
            "treatment_request",
            request.FindingIds,
            request.RecommendedMethodIds,
            request.Context);
        // Owner-approved dispatch also needs at least one finding, method, situation and evidence
        // ID, plus a SHA-256 hex digest: exactly 64 characters, each of which Uri.IsHexDigit
        // accepts in either letter case.
        if (request.OwnerApprovedDispatch)
        {
            if (request.Context is null
                || request.FindingIds.Count == 0
                || request.RecommendedMethodIds.Count == 0
                || request.Context.SituationIds.Count == 0
                || request.Context.EvidenceIds.Count == 0
                || request.ExpectedPackageSha256.Length != 64
                || !request.ExpectedPackageSha256.All(Uri.IsHexDigit))
            {
                throw new ArgumentException(
                    "Owner-approved single-round input is invalid.",
                    nameof(request));
            }
        }
    }

    /// <summary>
    /// Checks that the box adjudicated exactly the situations the request supplied. Every evidence
    /// reference must come from the request. Actions may only target confirmed situations using
    /// recommended methods, while lessons may also use corrected situations. Without a context
    /// holding both situation and evidence IDs, no box result can correlate.
    /// </summary>
    private static bool HasExactAdjudicationCorrelation(
        SingleRoundTreatmentRequest request,
        CwdTreatmentBoxResult box)
    {
        if (request.Context is null
            || request.Context.SituationIds.Count == 0
            || request.Context.EvidenceIds.Count == 0)
        {
            return false;
        }
        HashSet<string> expectedSituations = new(request.Context.SituationIds, StringComparer.Ordinal);
        HashSet<string> expectedEvidence = new(request.Context.EvidenceIds, StringComparer.Ordinal);
        // Counting reviews against the distinct expected situations rejects duplicates. For
        // example, expected {A,B} with reviews for A, A and B gives a count of 3, which is not 2,
        // so the result is false. Set equality then rejects reviews for any situation outside the
        // request.
        if (box.DiagnosisReviews.Count != expectedSituations.Count
            || !box.DiagnosisReviews
                .Select(static review => review.SituationId)
                .ToHashSet(StringComparer.Ordinal)
                .SetEquals(expectedSituations)
            || box.DiagnosisReviews.Any(review => review.EvidenceRefs.Any(reference =>
                !expectedEvidence.Contains(reference))))
        {
            return false;
        }

        // Starts from every expected situation and adds each corrected replacement, so lessons may
        // name either the original or the corrected situation.
        HashSet<string> adjudicatedSituations = new(expectedSituations, StringComparer.Ordinal);
        // Only reviews whose decision is exactly confirmed make a situation eligible for actions.
        // Corrected or other decisions do not.
        HashSet<string> confirmedSituations = box.DiagnosisReviews
            .Where(static review => string.Equals(review.Decision, "confirmed", StringComparison.Ordinal))
            .Select(static review => review.SituationId)
            .ToHashSet(StringComparer.Ordinal);
        // Method IDs compare case-insensitively, while situation and evidence IDs compare
        // ordinally, so a method written in a different letter case still matches.
        HashSet<string> recommendedMethods = new(
            request.RecommendedMethodIds,
            StringComparer.OrdinalIgnoreCase);
        foreach (string correctedSituation in box.DiagnosisReviews
                     .Where(static review => string.Equals(review.Decision, "corrected", StringComparison.Ordinal))
                     .Select(static review => review.CorrectedSituationId!))
        {
            adjudicatedSituations.Add(correctedSituation);
        }
        // All is true on an empty sequence, so a box with no actions and no lessons passes once
        // the reviews match.
        return box.ActionsTaken.All(action =>
                confirmedSituations.Contains(action.SituationId)
                && recommendedMethods.Contains(action.ActionId)
                && action.EvidenceRefs.All(expectedEvidence.Contains))
            && box.ReusableLessons.All(lesson =>
                adjudicatedSituations.Contains(lesson.SituationId)
                && recommendedMethods.Contains(lesson.MethodId)
                && lesson.EvidenceRefs.All(expectedEvidence.Contains));
    }

    /// <summary>
    /// Treats 204, or the missing or pending reasons, as "not yet answered". The same rule appears
    /// as IsPending in the coordinator below.
    /// </summary>
    private static bool IsAwaitingResult(UiBomRepairReceiveResult result)
        => result.StatusCode == 204
            || string.Equals(result.Reason, "cwd_box_result_missing", StringComparison.Ordinal)
            || string.Equals(result.Reason, "cwd_box_result_pending", StringComparison.Ordinal);

    /// <summary>
    /// Returns the fallback when the value is null, empty or whitespace.
    /// </summary>
    private static string Blank(string? value, string fallback)
        => string.IsNullOrWhiteSpace(value) ? fallback : value;
}

/// <summary>
/// Answers the verifier question by running a fresh quick health check against the given paths and
/// reducing its findings to present, absent or unknown.
/// </summary>
public sealed class HealthCheckSingleRoundTreatmentVerifier(
    string codexHomePath,
    string codexAppDataPath,
    IProcessSnapshotSource processSource,
    CodexWatchdogPlatformProfile platformProfile) : ISingleRoundTreatmentVerifier
{
    private readonly string codexHomePath = codexHomePath;
    private readonly string codexAppDataPath = codexAppDataPath;
    private readonly IProcessSnapshotSource processSource = processSource;
    private readonly CodexWatchdogPlatformProfile platformProfile = platformProfile;

    public async Task<SingleRoundTreatmentVerification> VerifyAsync(
        IReadOnlyList<string> findingIds,
        CancellationToken cancellationToken)
    {
        // Builds a new runner for each call and passes empty strings and false for the options
        // this check does not use.
        var result = await new HealthCheckRunner(processSource).RunAsync(new HealthCheckOptions(
            "quick",
            codexHomePath,
            codexAppDataPath,
            "",
            platformProfile,
            "",
            false), cancellationToken);
        return Evaluate(result, findingIds);
    }

    /// <summary>
    /// Public and static, so a health-check result can be judged without running a scan. Finding
    /// IDs match case-insensitively, and each ID is reported at most once.
    /// </summary>
    public static SingleRoundTreatmentVerification Evaluate(
        HealthCheckResult result,
        IReadOnlyList<string> findingIds)
    {
        var requested = findingIds.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // For example, requesting [x1, X2] against scan findings x1, x2, x2, y9 gives observed
        // [x1, x2]: y9 is dropped as not requested, and the repeated x2 is removed by Distinct.
        var observed = result.Snapshot.Findings
            .Select(static finding => finding.FindingId)
            .Where(requested.Contains)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // Presence counts as evidence even when the overall status is UNKNOWN, because the scan
        // did see the finding.
        if (observed.Length > 0)
        {
            return new SingleRoundTreatmentVerification(true, observed, "observed_present");
        }
        // Absence is only trusted when the overall status is not UNKNOWN (compared
        // case-insensitively). Otherwise the verification reports no evidence.
        if (string.Equals(result.OverallStatus, "UNKNOWN", StringComparison.OrdinalIgnoreCase))
        {
            return new SingleRoundTreatmentVerification(
                false,
                Array.Empty<string>(),
                "fresh_scan_unknown");
        }
        return new SingleRoundTreatmentVerification(true, Array.Empty<string>(), "observed_absent");
    }
}

/// <summary>
/// Watches a round whose box result is still pending. When samples show the conversation has
/// stalled, it stops the target and sends a continue package. Each recovery attempt is written to
/// the store as an audit entry, and the store also holds the latest sample used for comparison.
/// </summary>
public sealed class StalledConversationRecoveryCoordinator : IStalledConversationRecoveryCoordinator
{
    /// <summary>
    /// Wait between requesting a stop and each of the two confirmation samples.
    /// </summary>
    private static readonly TimeSpan StopVerificationDelay = TimeSpan.FromSeconds(2);

    private readonly IUiBomRepairSender _transport;
    private readonly IConversationActivitySource _activitySource;
    private readonly IConversationRecoveryStore _store;
    private readonly IChatGptDesktopStopOperator _stopOperator;
    private readonly string _temporaryRoot;
    private readonly IConversationRecoveryClock _clock;
    private readonly StalledConversationLivenessOptions _options;

    /// <summary>
    /// The temporary root is made absolute once here. The clock defaults to the system clock and
    /// the options default to the standard liveness settings, so tests can inject both.
    /// </summary>
    public StalledConversationRecoveryCoordinator(
        IUiBomRepairSender transport,
        IConversationActivitySource activitySource,
        IConversationRecoveryStore store,
        IChatGptDesktopStopOperator stopOperator,
        string temporaryRoot,
        IConversationRecoveryClock? clock = null,
        StalledConversationLivenessOptions? options = null)
    {
        _transport = transport;
        _activitySource = activitySource;
        _store = store;
        _stopOperator = stopOperator;
        _temporaryRoot = Path.GetFullPath(temporaryRoot);
        _clock = clock ?? SystemConversationRecoveryClock.Instance;
        _options = options ?? StalledConversationLivenessOptions.Default;
    }

    /// <summary>
    /// Fetches the target metadata, short-circuits if the store already records a successful
    /// recovery for this loop and round, and otherwise polls until a result arrives, the state
    /// becomes unknown, a stall is found or the observation window runs out. Options are validated
    /// on every call, and a failure there becomes a Failed result.
    /// </summary>
    public async Task<StalledConversationRecoveryResult> MonitorAndRecoverAsync(
        ConversationRecoveryContext context,
        CancellationToken cancellationToken)
    {
        try
        {
            Validate(context);
            _options.Validate();
            var metadata = await _transport.GetChatGptDesktopTargetMetadataAsync(
                context.BaseUrl,
                context.TargetId,
                cancellationToken);
            if (!metadata.Available || metadata.Target is null)
            {
                return Result(
                    StalledConversationRecoveryState.Unknown,
                    Blank(metadata.Reason, "chatgpt_desktop_target_metadata_unknown"));
            }
            var target = metadata.Target;
            var targetFingerprint = ConversationFingerprint.Create(target.TargetId);
            var threadFingerprint = ConversationFingerprint.Create(target.ThreadId);
            // A recovery already recorded as successful is reported with all three flags true and
            // no polling, so a repeated call does not stop or continue the conversation a second
            // time.
            if (_store.HasSuccessfulRecovery(context.LoopId, context.RoundId))
            {
                return Result(
                    StalledConversationRecoveryState.RecoveredAwaitingResult,
                    "stalled_conversation_recovery_already_completed",
                    stopRequested: true,
                    stopVerified: true,
                    continueAccepted: true);
            }

            // The observation window is measured on the injected clock from this point, after the
            // metadata lookup.
            var observationStarted = _clock.UtcNow;
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var received = await _transport.ReceiveAsync(
                    context.BaseUrl,
                    context.Date,
                    context.RoundId,
                    cancellationToken);
                if (received.Received && received.Result is not null)
                {
                    return Result(
                        StalledConversationRecoveryState.ResultAvailable,
                        "cwd_box_result_available");
                }
                // Any receive outcome that is neither a result nor pending ends monitoring as
                // Unknown instead of sampling activity.
                if (!IsPending(received))
                {
                    return Result(
                        StalledConversationRecoveryState.Unknown,
                        Blank(received.Reason, "cwd_box_state_unknown"));
                }

                // The new sample is captured before the previous one is read, and saved only after
                // evaluation. Saving first would make the evaluator compare the sample with
                // itself.
                var sample = await _activitySource.CaptureAsync(
                    context,
                    target,
                    ConversationBoxState.Pending,
                    _clock.UtcNow,
                    cancellationToken);
                var previous = _store.ReadLatestSample(
                    context.LoopId,
                    context.RoundId,
                    targetFingerprint,
                    threadFingerprint);
                var assessment = StalledConversationEvaluator.Evaluate(sample, previous, _options);
                _store.SaveLatestSample(sample);
                // A stall hands off to recovery and the loop ends with whatever RecoverAsync
                // returns.
                if (assessment.State == StalledConversationLivenessState.Stalled)
                {
                    return await RecoverAsync(context, target, sample, cancellationToken);
                }
                if (assessment.State == StalledConversationLivenessState.Unknown)
                {
                    return Result(StalledConversationRecoveryState.Unknown, assessment.Reason);
                }
                // The window is only checked after a healthy assessment. An active conversation
                // therefore ends as Active once MaximumObservationDuration has passed, instead of
                // polling forever.
                if (_clock.UtcNow - observationStarted >= _options.MaximumObservationDuration)
                {
                    return Result(
                        StalledConversationRecoveryState.Active,
                        "conversation_observation_window_elapsed_without_stall");
                }
                await _clock.DelayAsync(_options.PollInterval, cancellationToken);
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            return Result(
                StalledConversationRecoveryState.Failed,
                $"stalled_conversation_recovery_failed:{exception.GetType().Name}");
        }
    }

    /// <summary>
    /// Recovers in order: confirm the target is unchanged, request a stop, wait and require the
    /// rollout to have changed, wait again and require it to stay unchanged, then send the continue
    /// package. Each outcome is audited against the stalled sample. Every exit before the send
    /// audits status code 0.
    /// </summary>
    private async Task<StalledConversationRecoveryResult> RecoverAsync(
        ConversationRecoveryContext context,
        ChatGptDesktopTargetMetadata target,
        ConversationActivitySample stalledSample,
        CancellationToken cancellationToken)
    {
        var metadataBeforeStop = await _transport.GetChatGptDesktopTargetMetadataAsync(
            context.BaseUrl,
            context.TargetId,
            cancellationToken);
        // If the metadata is unavailable or differs (by Equals) from the target that was sampled,
        // the stop is never requested, so a different conversation is not interrupted.
        if (!metadataBeforeStop.Available
            || metadataBeforeStop.Target is null
            || !target.Equals(metadataBeforeStop.Target))
        {
            var changed = Result(
                StalledConversationRecoveryState.Unknown,
                "conversation_target_changed_before_stop");
            AppendAudit(context, stalledSample, changed, 0);
            return changed;
        }

        // The stop must be both requested and verified in the foreground. Otherwise the result is
        // Failed, with the requested flag passed through for the audit.
        var stop = await _stopOperator.RequestStopAsync(target, cancellationToken);
        if (!stop.Requested || !stop.ForegroundVerified)
        {
            var stopFailed = Result(
                StalledConversationRecoveryState.Failed,
                Blank(stop.Reason, "conversation_stop_not_verified"),
                stopRequested: stop.Requested);
            AppendAudit(context, stalledSample, stopFailed, 0);
            return stopFailed;
        }

        await _clock.DelayAsync(StopVerificationDelay, cancellationToken);
        var afterStop = await _activitySource.CaptureAsync(
            context,
            target,
            ConversationBoxState.Pending,
            _clock.UtcNow,
            cancellationToken);
        // The stop is treated as effective when the rollout moved: it fails only when the length
        // and last-write time are both unchanged. For example, the same length with a newer write
        // time still passes. The sample must also keep the same correlation and be fully verified.
        if (!SameCorrelation(stalledSample, afterStop)
            || !afterStop.RuntimeVerified
            || !afterStop.AppServerVerified
            || !afterStop.RolloutFound
            || (afterStop.RolloutLength == stalledSample.RolloutLength
                && afterStop.RolloutLastWriteUtc == stalledSample.RolloutLastWriteUtc))
        {
            var stopNotVerified = Result(
                StalledConversationRecoveryState.Failed,
                "target_rollout_did_not_change_after_stop",
                stopRequested: true);
            AppendAudit(context, stalledSample, stopNotVerified, 0);
            return stopNotVerified;
        }

        await _clock.DelayAsync(StopVerificationDelay, cancellationToken);
        var stable = await _activitySource.CaptureAsync(
            context,
            target,
            ConversationBoxState.Pending,
            _clock.UtcNow,
            cancellationToken);
        // The second sample must match the first post-stop sample exactly, in both length and
        // last-write time. Any further growth means the conversation is still running.
        if (!SameCorrelation(afterStop, stable)
            || !stable.RuntimeVerified
            || !stable.AppServerVerified
            || !stable.RolloutFound
            || stable.RolloutLength != afterStop.RolloutLength
            || stable.RolloutLastWriteUtc != afterStop.RolloutLastWriteUtc)
        {
            var stopNotStable = Result(
                StalledConversationRecoveryState.Failed,
                "target_rollout_remained_active_after_stop",
                stopRequested: true);
            AppendAudit(context, stalledSample, stopNotStable, 0);
            return stopNotStable;
        }

        // Each package gets a unique name, the round ID plus a 32-digit hex GUID, so concurrent
        // recoveries do not collide.
        Directory.CreateDirectory(_temporaryRoot);
        var packagePath = Path.Combine(
            _temporaryRoot,
            $"continue-{context.RoundId}-{Guid.NewGuid():N}.md");
        var statusCode = 0;
        try
        {
            // Written as UTF-8 without a byte-order mark, so the hash computed next covers exactly
            // the text bytes that are sent.
            await File.WriteAllTextAsync(
                packagePath,
                "继续\n",
                new UTF8Encoding(false),
                cancellationToken);
            // The package is hashed from disk after writing, giving 64 uppercase hex characters
            // for the transport to check against the file.
            var packageHash = HashFile(packagePath);
            var continued = await _transport.SendOwnerApprovedRecoveryAsync(
                context.BaseUrl,
                context.TargetId,
                packagePath,
                packageHash,
                context.RoundId,
                cancellationToken);
            statusCode = continued.StatusCode;
            // Success needs both acceptance and an executed action. An accepted request with no
            // action is still Failed, with stop requested and verified both recorded true.
            var result = continued.Accepted && continued.ActionExecuted
                ? Result(
                    StalledConversationRecoveryState.RecoveredAwaitingResult,
                    "stalled_conversation_recovered",
                    stopRequested: true,
                    stopVerified: true,
                    continueAccepted: true)
                : Result(
                    StalledConversationRecoveryState.Failed,
                    Blank(continued.Reason, "conversation_continue_not_accepted"),
                    stopRequested: true,
                    stopVerified: true);
            AppendAudit(context, stalledSample, result, statusCode);
            return result;
        }
        finally
        {
            // The package is deleted whether the send succeeds, fails or throws, including on
            // cancellation.
            if (File.Exists(packagePath))
            {
                File.Delete(packagePath);
            }
        }
    }

    /// <summary>
    /// Audits use the fingerprints of the stalled sample and the time from the injected clock.
    /// Exits that never reach the send record status code 0.
    /// </summary>
    private void AppendAudit(
        ConversationRecoveryContext context,
        ConversationActivitySample sample,
        StalledConversationRecoveryResult result,
        int statusCode)
    {
        _store.AppendRecovery(new ConversationRecoveryAuditEntry
        {
            CreatedAt = _clock.UtcNow,
            LoopId = context.LoopId,
            RoundId = context.RoundId,
            TargetFingerprint = sample.TargetFingerprint,
            ThreadFingerprint = sample.ThreadFingerprint,
            State = result.State.ToString(),
            Reason = result.Reason,
            StopRequested = result.StopRequested,
            StopVerified = result.StopVerified,
            ContinueAccepted = result.ContinueAccepted,
            ContinueStatusCode = statusCode,
        });
    }

    /// <summary>
    /// Two samples correlate only when the loop, round, target fingerprint and thread fingerprint
    /// all match ordinally.
    /// </summary>
    private static bool SameCorrelation(
        ConversationActivitySample before,
        ConversationActivitySample after)
        => string.Equals(before.LoopId, after.LoopId, StringComparison.Ordinal)
            && string.Equals(before.RoundId, after.RoundId, StringComparison.Ordinal)
            && string.Equals(
                before.TargetFingerprint,
                after.TargetFingerprint,
                StringComparison.Ordinal)
            && string.Equals(
                before.ThreadFingerprint,
                after.ThreadFingerprint,
                StringComparison.Ordinal);

    private static bool IsPending(UiBomRepairReceiveResult result)
        => result.StatusCode == 204
            || string.Equals(result.Reason, "cwd_box_result_missing", StringComparison.Ordinal)
            || string.Equals(result.Reason, "cwd_box_result_pending", StringComparison.Ordinal);

    /// <summary>
    /// Streams the file through SHA-256 and returns the digest as uppercase hex.
    /// </summary>
    private static string HashFile(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    /// <summary>
    /// Rejects a base URL that is not absolute, loop, target or round IDs the protocol does not
    /// accept as correlation IDs, and a PendingSince left at its default value.
    /// </summary>
    private static void Validate(ConversationRecoveryContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        if (!Uri.TryCreate(context.BaseUrl, UriKind.Absolute, out _)
            || !CwdTreatmentBoxProtocol.IsValidCorrelationId(context.LoopId)
            || !CwdTreatmentBoxProtocol.IsValidCorrelationId(context.TargetId)
            || !CwdTreatmentBoxProtocol.IsValidCorrelationId(context.RoundId)
            || context.PendingSince == default)
        {
            throw new ArgumentException("Conversation recovery context is invalid.", nameof(context));
        }
    }

    /// <summary>
    /// Flags default to false, so early exits report that no stop or continue happened.
    /// </summary>
    private static StalledConversationRecoveryResult Result(
        StalledConversationRecoveryState state,
        string reason,
        bool stopRequested = false,
        bool stopVerified = false,
        bool continueAccepted = false)
        => new(state, reason, stopRequested, stopVerified, continueAccepted);

    private static string Blank(string? value, string fallback)
        => string.IsNullOrWhiteSpace(value) ? fallback : value;

    /// <summary>
    /// Default clock: real UTC time and Task.Delay. A single instance is shared through Instance.
    /// </summary>
    private sealed class SystemConversationRecoveryClock : IConversationRecoveryClock
    {
        private SystemConversationRecoveryClock()
        {
        }

        public static SystemConversationRecoveryClock Instance { get; } = new();

        public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;

        public Task DelayAsync(TimeSpan delay, CancellationToken cancellationToken)
            => Task.Delay(delay, cancellationToken);
    }
}
