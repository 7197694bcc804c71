/*
 * Declares the options for stalled-conversation liveness checks, with defaults and a validity
 * check, plus records that carry desktop target metadata, one conversation activity sample and a
 * liveness verdict with its reason.
 */
using System.Text.Json;

namespace CodexWatchdog.Core;


public sealed record StalledConversationLivenessOptions(TimeSpan MinimumPendingAge, TimeSpan MinimumQuietAge, TimeSpan MinimumObservationGap, TimeSpan PollInterval, TimeSpan MaximumObservationDuration)
{
    /// <summary>
    /// Six minutes of observation covers eighteen 20-second polls, so these defaults pass Validate.
    /// </summary>
    public static StalledConversationLivenessOptions Default { get; } = new(
        TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(5), TimeSpan.FromSeconds(20),
        TimeSpan.FromSeconds(20), TimeSpan.FromMinutes(6));

    public void Validate()
    {
        // The maximum duration needs no positivity test of its own, because it must be at least
        // the gap, which is already required to be positive.
        if (MinimumPendingAge <= TimeSpan.Zero || MinimumQuietAge <= TimeSpan.Zero || MinimumObservationGap <= TimeSpan.Zero ||
            PollInterval <= TimeSpan.Zero || MaximumObservationDuration < MinimumObservationGap || MaximumObservationDuration < PollInterval)
            throw new ArgumentException("Stalled-conversation liveness options are invalid.");
    }
}

public sealed record ChatGptDesktopTargetMetadata(string TargetId, string TargetKind, string ThreadId,
    string ConversationName, string DesktopUri);
public sealed record ChatGptDesktopTargetMetadataResult(bool Available, string Reason, ChatGptDesktopTargetMetadata? Target);

public sealed record ConversationActivitySample(
    string LoopId, string RoundId, string TargetFingerprint, string ThreadFingerprint,
    DateTimeOffset ObservedAt, DateTimeOffset PendingSince, ConversationBoxState BoxState,
    bool RuntimeVerified, bool AppServerVerified, bool RolloutFound,
    long RolloutLength, DateTimeOffset RolloutLastWriteUtc);

public sealed record StalledConversationLivenessResult(StalledConversationLivenessState State, string Reason);
