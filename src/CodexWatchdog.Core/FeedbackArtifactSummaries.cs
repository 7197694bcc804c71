/*
 * Defines immutable summary records whose properties are all init-only, so a value is fixed once
 * it is built and a changed variant needs an object initializer or a with-expression. Each record
 * exposes a shared Empty instance holding its defaults: zero counts, false flags, a null
 * timestamp, empty strings and empty arrays.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CodexWatchdog.Core;

public sealed record FeedbackTokenSummary
{
    /// <summary>
    /// This instance is shared by every caller, and its init-only properties mean no caller can
    /// alter it.
    /// </summary>
    public static FeedbackTokenSummary Empty { get; } = new();

    public int SessionCount { get; init; }

    public int SessionsWithUsageCount { get; init; }

    public long TotalTokens { get; init; }

    public long InputTokens { get; init; }

    public long CachedInputTokens { get; init; }

    public long OutputTokens { get; init; }

    public long ReasoningOutputTokens { get; init; }
}

public sealed record FeedbackProjectPressureSummary
{
    public static FeedbackProjectPressureSummary Empty { get; } = new();

    public bool Exists { get; init; }

    public int FileCount { get; init; }

    public int SourceFileCount { get; init; }

    public long SourceBytes { get; init; }

    public int HeavyDirectoryCount { get; init; }

    public bool CodeGraphAvailable { get; init; }

    public bool CodeGraphHasIndex { get; init; }
}

public sealed record FeedbackOperationalDiagnosticsSummary
{
    public static FeedbackOperationalDiagnosticsSummary Empty { get; } = new();

    public int ErrorLikeLineCount { get; init; }

    /// <summary>
    /// Starts as an empty array, so callers can enumerate it without a null check. Record equality
    /// compares this array by reference, not by its elements.
    /// </summary>
    public FeedbackKeywordCount[] KeywordCounts { get; init; } = Array.Empty<FeedbackKeywordCount>();

    /// <summary>
    /// Null unless set, so Empty has no window start.
    /// </summary>
    public DateTimeOffset? RecentWindowStartedAt { get; init; }

    public int RecentLogFileCount { get; init; }

    public int RecentScannedLineCount { get; init; }

    public int RecentErrorLikeLineCount { get; init; }

    public int RecentWarningLikeLineCount { get; init; }

    public FeedbackKeywordCount[] RecentKeywordCounts { get; init; } = Array.Empty<FeedbackKeywordCount>();
}

/// <summary>
/// The positional parameters become init-only properties, and equality compares Keyword and Count
/// by value.
/// </summary>
public sealed record FeedbackKeywordCount(string Keyword, int Count);

public sealed record FeedbackCodexErrorReportSummary
{
    public static FeedbackCodexErrorReportSummary Empty { get; } = new();

    /// <summary>
    /// Every string here defaults to empty rather than null, including in Empty.
    /// </summary>
    public string ReportType { get; init; } = "";

    public string MachineLabel { get; init; } = "";

    public string DirectErrorKind { get; init; } = "";

    public string ExitHex { get; init; } = "";

    public string LatestTarget { get; init; } = "";

    public string LatestMessage { get; init; } = "";

    public string SanitizedSummary { get; init; } = "";

    public string[] BackgroundErrorKinds { get; init; } = Array.Empty<string>();

    public string[] SourceHashes { get; init; } = Array.Empty<string>();
}
