/*
 * Records one session's tallies from a rollout file, including line and parse counts,
 * per-event-type counts and tool quality.
 */
namespace CodexWatchdog.Core;

public sealed record SessionEventSummaryEntry(
    string SessionId,
    string RolloutFileName,
    int TotalLineCount,
    int ParsedEventCount,
    int InvalidJsonLineCount,
    DateTimeOffset? FirstObservedAt,
    DateTimeOffset? LastObservedAt,
    IReadOnlyList<EventTypeCount> EventTypeCounts,
    ToolQualityEvidence ToolQuality);

public sealed record EventTypeCount(
    string EventType,
    int Count);
