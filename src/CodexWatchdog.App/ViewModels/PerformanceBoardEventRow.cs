/*
 * Immutable display row for one performance-board event: preformatted text fields plus the numeric
 * token total.
 */
namespace CodexWatchdog.App.ViewModels;

/// <summary>
/// As a positional record, two rows are equal only when all eight values match.
/// </summary>
public sealed record PerformanceBoardEventRow(
    string TimeText,
    string ModelText,
    string SessionText,
    string TokenText,
    string CacheHitText,
    string StatusText,
    string IssueText,
    long TotalTokens);
