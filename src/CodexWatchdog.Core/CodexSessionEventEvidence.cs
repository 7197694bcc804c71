/*
 * Bundles counts from session logs at SessionsPath: lines, parsed events, invalid JSON lines, tool
 * quality, per-type tallies, top sessions and warnings.
 */
namespace CodexWatchdog.Core;

public sealed record CodexSessionEventEvidence(
    string SessionsPath,
    bool Exists,
    int SessionCount,
    int TotalLineCount,
    int ParsedEventCount,
    int InvalidJsonLineCount,
    ToolQualityEvidence ToolQuality,
    IReadOnlyList<EventTypeCount> EventTypeCounts,
    IReadOnlyList<SessionEventSummaryEntry> TopSessions,
    IReadOnlyList<string> Warnings);
