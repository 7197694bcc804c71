/*
 * Holds one log scan of an app data folder: totals for the whole scan come through the
 * constructor, and the recent-window figures are optional init properties.
 */
namespace CodexWatchdog.Core;

public sealed record CodexOperationalDiagnosticsEvidence(
    string AppDataPath,
    bool Exists,
    bool HasLogDirectory,
    int LogFileCount,
    int ScannedLineCount,
    int ErrorLikeLineCount,
    int WarningLikeLineCount,
    IReadOnlyList<DiagnosticKeywordCount> KeywordCounts,
    IReadOnlyList<LogFileDiagnosticEntry> TopLogFiles,
    IReadOnlyList<string> Warnings)
{
    /// <summary>
    /// Nullable, so a scan without a recent window can leave it unset, and the recent counts then
    /// stay zero.
    /// </summary>
    public DateTimeOffset? RecentWindowStartedAt { get; init; }

    public int RecentLogFileCount { get; init; }

    public int RecentScannedLineCount { get; init; }

    public int RecentErrorLikeLineCount { get; init; }

    public int RecentWarningLikeLineCount { get; init; }

    /// <summary>
    /// Defaults to an empty list, so it is never null when left unset.
    /// </summary>
    public IReadOnlyList<DiagnosticKeywordCount> RecentKeywordCounts { get; init; } =
        [];
}
