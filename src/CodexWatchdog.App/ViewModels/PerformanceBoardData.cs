/*
 * Holds one performance board result for a time window whose end is exclusive, with trend points,
 * per-model shares and event rows, and derives display text from the token totals and event count.
 */
using System.Globalization;
using CodexWatchdog.Core;

namespace CodexWatchdog.App.ViewModels;

public sealed record PerformanceBoardData(
    PerformanceBoardRange Range,
    DateTimeOffset WindowStart,
    DateTimeOffset WindowEndExclusive,
    TokenUsage TokenUsage,
    int TokenEventCount,
    IReadOnlyList<PerformanceBoardTrendPoint> TrendPoints,
    IReadOnlyList<PerformanceBoardModelShare> ModelShares,
    IReadOnlyList<PerformanceBoardEventRow> EventRows)
{
    public string StatusText { get; init; } = "UNKNOWN";
    public int SnapshotCount { get; init; }
    public int TaskCount { get; init; }
    public int AnomalyCount { get; init; }
    public PerformanceBoardSurfaceFilter SurfaceFilter { get; init; }
    public ActionHistoryEntry? LatestRestoreEntry { get; init; }

    public string DataQualityText => TokenEventCount <= 0
        ? "No exact token events in this range"
        : "Exact token_count delta events";
    /// <summary>
    /// Fraction of input tokens served from cache; for example 250 cached of 1000 input gives 0.25.
    /// No events or zero input tokens yield 0 instead of dividing by zero.
    /// </summary>
    public double CacheHitRate => TokenEventCount > 0 && TokenUsage.InputTokens > 0
        ? (double)TokenUsage.CachedInputTokens / TokenUsage.InputTokens
        : 0d;
    /// <summary>
    /// No events shows Unknown, whereas events with zero input tokens show 0%.
    /// </summary>
    public string CacheHitRateText => TokenEventCount > 0 ? FormatPercent(CacheHitRate) : "Unknown";
    public string WindowText => $"{WindowStart:yyyy-MM-dd HH:mm} - {WindowEndExclusive:yyyy-MM-dd HH:mm}";

    /// <summary>
    /// Zero or negative values print as a bare 0% without a decimal place.
    /// </summary>
    private static string FormatPercent(double value) =>
        value <= 0 ? "0%" : (value * 100d).ToString("0.0", CultureInfo.InvariantCulture) + "%";
}

public sealed record PerformanceBoardTrendPoint(
    string Label,
    DateTimeOffset Start,
    DateTimeOffset EndExclusive,
    TokenUsage TokenUsage,
    int EventCount);

public sealed record PerformanceBoardModelShare(
    string ModelText,
    TokenUsage Usage,
    double SharePercent)
{
    /// <summary>
    /// SharePercent is already in percent units, unlike CacheHitRate, so 12.34 renders as 12.3%
    /// without scaling.
    /// </summary>
    public string ShareText => SharePercent.ToString("0.0", CultureInfo.InvariantCulture) + "%";
}
