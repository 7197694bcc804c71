/*
 * Classifies a pending conversation from its latest activity sample and an optional earlier one.
 * Checks run in a fixed order and the first one that matches decides the state. Unknown marks
 * missing or inconsistent evidence, and Observing means more time or another sample is needed.
 * Active means the rollout changed between samples. Stalled requires all of these: two correlated,
 * valid samples far enough apart, an unchanged rollout length and write time, and a quiet period
 * at least MinimumQuietAge long.
 */
namespace CodexWatchdog.Core;

public static class StalledConversationEvaluator
{
    public static StalledConversationLivenessResult Evaluate(
        ConversationActivitySample current,
        ConversationActivitySample? previous,
        StalledConversationLivenessOptions options)
    {
        ArgumentNullException.ThrowIfNull(current);
        ArgumentNullException.ThrowIfNull(options);
        // Options are validated before any sample is inspected, so a bad threshold surfaces even
        // when a result is already available.
        options.Validate();
        if (current.BoxState == ConversationBoxState.ResultAvailable)
            return Result(
                StalledConversationLivenessState.ResultAvailable,
                "cwd_box_result_available");
        // Any box state other than ResultAvailable and Pending is reported as Unknown.
        if (current.BoxState != ConversationBoxState.Pending)
            return Result(
                StalledConversationLivenessState.Unknown,
                "cwd_box_state_unknown");
        // Only the current sample is validated here; the previous one is validated with the
        // correlation checks below.
        if (!IsValidSample(current))
            return Result(
                StalledConversationLivenessState.Unknown,
                "conversation_probe_sample_invalid");
        if (!current.RuntimeVerified)
            return Result(
                StalledConversationLivenessState.Unknown,
                "runtime_not_verified");
        if (!current.AppServerVerified)
            return Result(
                StalledConversationLivenessState.Unknown,
                "app_server_not_verified");
        if (!current.RolloutFound)
            return Result(
                StalledConversationLivenessState.Unknown,
                "target_rollout_metadata_missing");
        // A pending start or rollout write later than the observation time would make the age
        // calculations below negative, so the sample is rejected.
        if (current.PendingSince > current.ObservedAt ||
            current.RolloutLastWriteUtc > current.ObservedAt)
            return Result(
                StalledConversationLivenessState.Unknown,
                "conversation_probe_timestamp_invalid");
        // Example: pending since 10:00, observed at 10:03, with a five-minute minimum gives three
        // minutes, which is below the threshold, so the state is Observing.
        if (current.ObservedAt - current.PendingSince <
            options.MinimumPendingAge)
            return Result(
                StalledConversationLivenessState.Observing,
                "pending_age_below_stall_threshold");
        // One sample cannot show whether the rollout moved, so the caller must supply an earlier
        // sample for the same round.
        if (previous is null)
            return Result(
                StalledConversationLivenessState.Observing,
                "second_correlated_sample_required");
        // All four identifiers must match ordinally; otherwise the two samples may describe
        // different loops, rounds, targets or threads, and comparing their rollouts would be
        // meaningless.
        if (!IsValidSample(previous) ||
            !string.Equals(current.LoopId, previous.LoopId, StringComparison.Ordinal) ||
            !string.Equals(current.RoundId, previous.RoundId, StringComparison.Ordinal) ||
            !string.Equals(current.TargetFingerprint, previous.TargetFingerprint, StringComparison.Ordinal) ||
            !string.Equals(current.ThreadFingerprint, previous.ThreadFingerprint, StringComparison.Ordinal))
            return Result(
                StalledConversationLivenessState.Unknown,
                "conversation_probe_correlation_mismatch");
        var observationGap = current.ObservedAt - previous.ObservedAt;
        // A previous sample that is newer than the current one cannot be ordered, so the result is
        // Unknown.
        if (observationGap < TimeSpan.Zero)
            return Result(
                StalledConversationLivenessState.Unknown,
                "conversation_probe_timestamp_invalid");
        if (observationGap < options.MinimumObservationGap)
            return Result(
                StalledConversationLivenessState.Observing,
                "observation_gap_below_threshold");
        // Any difference in length or last write time counts as progress, including a shrinking
        // length.
        if (current.RolloutLength != previous.RolloutLength ||
            current.RolloutLastWriteUtc != previous.RolloutLastWriteUtc)
            return Result(
                StalledConversationLivenessState.Active,
                "target_rollout_progress_observed");
        // Example: last write at 10:00, observed at 10:04, with a five-minute quiet age gives
        // Observing; the same data observed at 10:06 gives Stalled.
        return current.ObservedAt - current.RolloutLastWriteUtc <
               options.MinimumQuietAge
            ? Result(
                StalledConversationLivenessState.Observing,
                "target_rollout_quiet_age_below_threshold")
            : Result(
                StalledConversationLivenessState.Stalled,
                "target_rollout_progress_stalled");
    }

    /// <summary>
    /// A sample is valid when both correlation ids pass the protocol check, both fingerprints are
    /// 64 hex digits and the rollout length is not negative.
    /// </summary>
    private static bool IsValidSample(ConversationActivitySample sample) =>
        CwdTreatmentBoxProtocol.IsValidCorrelationId(sample.LoopId) &&
        CwdTreatmentBoxProtocol.IsValidCorrelationId(sample.RoundId) &&
        ConversationFingerprint.IsValid(sample.TargetFingerprint) &&
        ConversationFingerprint.IsValid(sample.ThreadFingerprint) &&
        sample.RolloutLength >= 0;

    private static StalledConversationLivenessResult Result(
        StalledConversationLivenessState state,
        string reason) => new(state, reason);
}
