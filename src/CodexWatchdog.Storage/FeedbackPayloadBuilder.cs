using CodexWatchdog.Core;
using CodexWatchdog.Platform;

namespace CodexWatchdog.Storage;

/// <summary>
/// Builds the feedback report that is queued and later posted: the user's message and the
/// finding titles pass through FeedbackSanitizer; the rest is counts, flags and ids from the
/// snapshot. No session text, paths or config values other than the anonymous install id go in.
/// </summary>
public static class FeedbackPayloadBuilder
{
    /// <summary>The platform's kind, mode and capability flags, as feedback reports and heartbeats carry them.</summary>
    public static FeedbackPlatformSummary SummarizePlatform(CodexWatchdogPlatformProfile profile) => new()
    {
        Kind = profile.Kind.ToString(),
        MonitoringMode = profile.MonitoringMode.ToString(),
        IsWsl = profile.IsWsl,
        SupportsCodexDesktopHost = profile.SupportsCodexDesktopHost,
        SupportsProcessEnumeration = profile.SupportsProcessEnumeration,
        SupportsRepairExecution = profile.SupportsRepairExecution
    };

    public static FeedbackReport Build(
        FeedbackReportKind kind,
        string message,
        EvidenceSnapshot snapshot,
        string overallStatus,
        WatchdogConfig config,
        CodexWatchdogPlatformProfile platformProfile)
    {
        var createdAt = DateTimeOffset.Now;
        var sessions = snapshot.SessionLedger;
        var project = snapshot.ProjectPressure;
        var diagnostics = snapshot.OperationalDiagnostics;
        return new FeedbackReport
        {
            ReportId = $"feedback-{createdAt.UtcDateTime:yyyyMMddHHmmss}-{Guid.NewGuid().ToString("N")[..8]}",
            Kind = kind,
            CreatedAt = createdAt,
            Version = ProductInfo.Version,
            Channel = ProductInfo.Channel,
            Status = overallStatus,
            AnonymousInstallId = config.Feedback.AnonymousInstallId,
            Message = FeedbackSanitizer.Redact(message),
            Platform = SummarizePlatform(platformProfile),
            Snapshot = new FeedbackSnapshotSummary
            {
                SnapshotId = snapshot.SnapshotId,
                CreatedAt = snapshot.CreatedAt,
                CollectMode = snapshot.CollectMode,
                OverallStatus = overallStatus,
                FindingCount = snapshot.Findings.Length,
                CollectorCount = snapshot.CollectorResults.Length
            },
            Findings = snapshot.Findings.Select(finding => new FeedbackFindingSummary
            {
                FindingId = finding.FindingId,
                Title = FeedbackSanitizer.Redact(finding.Title),
                Severity = finding.Severity.ToString(),
                Dimension = finding.Dimension,
                Confidence = finding.Confidence,
                Impact = FeedbackSanitizer.Redact(finding.Impact)
            }).ToArray(),
            TokenUsage = new FeedbackTokenSummary
            {
                SessionCount = sessions.Length,
                SessionsWithUsageCount = sessions.Count(session => session.TokenEventCount > 0),
                TotalTokens = sessions.Sum(session => session.TotalUsage.TotalTokens),
                InputTokens = sessions.Sum(session => session.TotalUsage.InputTokens),
                CachedInputTokens = sessions.Sum(session => session.TotalUsage.CachedInputTokens),
                OutputTokens = sessions.Sum(session => session.TotalUsage.OutputTokens),
                ReasoningOutputTokens = sessions.Sum(session => session.TotalUsage.ReasoningOutputTokens)
            },
            ProjectPressure = project is null
                ? FeedbackProjectPressureSummary.Empty
                : new FeedbackProjectPressureSummary
                {
                    Exists = project.Exists,
                    FileCount = project.FileCount,
                    SourceFileCount = project.SourceFileCount,
                    SourceBytes = project.SourceBytes,
                    HeavyDirectoryCount = project.HeavyDirectories.Count,
                    CodeGraphAvailable = project.CodeGraph.IsAvailable,
                    CodeGraphHasIndex = project.CodeGraph.HasProjectIndex
                },
            OperationalDiagnostics = diagnostics is null
                ? FeedbackOperationalDiagnosticsSummary.Empty
                : new FeedbackOperationalDiagnosticsSummary
                {
                    ErrorLikeLineCount = diagnostics.ErrorLikeLineCount,
                    KeywordCounts = diagnostics.KeywordCounts.Select(item => new FeedbackKeywordCount(item.Keyword, item.Count)).ToArray(),
                    RecentWindowStartedAt = diagnostics.RecentWindowStartedAt,
                    RecentLogFileCount = diagnostics.RecentLogFileCount,
                    RecentScannedLineCount = diagnostics.RecentScannedLineCount,
                    RecentErrorLikeLineCount = diagnostics.RecentErrorLikeLineCount,
                    RecentWarningLikeLineCount = diagnostics.RecentWarningLikeLineCount,
                    RecentKeywordCounts = diagnostics.RecentKeywordCounts.Select(item => new FeedbackKeywordCount(item.Keyword, item.Count)).ToArray()
                }
        };
    }
}
