/*
 * Holds one immutable summary: the window and entry count come through the constructor, and every
 * other figure is an init-only property set by an object initializer or a with expression. Nothing
 * here computes or checks values, so the code that builds the record decides how the counts and
 * totals relate.
 */
namespace CodexWatchdog.Core;

/// <summary>
/// As a record it gets value equality over all positional and init properties, but the list
/// properties compare by reference, so two summaries holding equal yet separate lists are not
/// equal.
/// </summary>
public sealed record MonitoringDataExportSummary(
    MonitoringDataPeriod Period,
    DateTimeOffset WindowStart,
    DateTimeOffset WindowEndExclusive,
    string TimeZoneId,
    int EntryCount)
{
    public string LatestSnapshotId { get; init; } = "";

    public DateTimeOffset? LatestSnapshotAt { get; init; }

    public int OkCount { get; init; }

    public int WarnCount { get; init; }

    public int DegradedCount { get; init; }

    public int CriticalCount { get; init; }

    public int UnknownStatusCount { get; init; }

    public int TotalFindingCount { get; init; }

    public int MaxFindingCount { get; init; }

    public int MaxCollectorCount { get; init; }

    public long InputTokens { get; init; }

    public long CachedInputTokens { get; init; }

    public long OutputTokens { get; init; }

    public long ReasoningOutputTokens { get; init; }

    public long TotalTokens { get; init; }

    public bool TokenUsageAvailable { get; init; }

    public CrossSourceVerificationState TokenVerificationState { get; init; }

    /// <summary>
    /// Defaults to an empty list, and a with copy shares the same list instance.
    /// </summary>
    public IReadOnlyList<TokenModelUsage> ModelUsages { get; init; } = [];

    public double? CacheHitRate { get; init; }

    public string TopTokenSessionId { get; init; } = "";

    public long TopTokenSessionTokens { get; init; }

    public bool LatestProjectExists { get; init; }

    public int LatestProjectFileCount { get; init; }

    public int LatestProjectSourceFileCount { get; init; }

    public long LatestProjectSourceBytes { get; init; }

    public bool LatestProjectHasContextMap { get; init; }

    public bool LatestProjectHasFreshContextMap { get; init; }

    public bool LatestCodeGraphAvailable { get; init; }

    public bool LatestCodeGraphHasIndex { get; init; }

    public int LatestProjectHeavyDirectoryCount { get; init; }

    public int TotalRepairSuggestionCount { get; init; }

    public string TopRepairSuggestionId { get; init; } = "";

    public string TopRepairSuggestionTitle { get; init; } = "";

    public string TopRepairSuggestionActionId { get; init; } = "";

    public IReadOnlyList<string> TargetIds { get; init; } = [];
}
