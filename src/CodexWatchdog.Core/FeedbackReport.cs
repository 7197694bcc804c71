/*
 * Immutable records that carry a feedback report: identity, product, version, status and message
 * fields, plus nested summaries of the platform, a diagnostic snapshot, individual findings, token
 * usage, project pressure, operational diagnostics and a Codex error report. Every string defaults
 * to empty and every nested summary defaults to its type's Empty value, so a report built without
 * setting them has no null members. All values are fixed through init accessors, so changed
 * reports are made as copies with with-expressions.
 */
namespace CodexWatchdog.Core;

public sealed record FeedbackReport
{
    public int SchemaVersion { get; init; } = 1;

    public string ReportId { get; init; } = "";

    public FeedbackReportKind Kind { get; init; }

    public DateTimeOffset CreatedAt { get; init; }

    public string Product { get; init; } = "CodexWatchdog";

    public string Version { get; init; } = "";

    public string Channel { get; init; } = "";

    public string Status { get; init; } = "";

    public string AnonymousInstallId { get; init; } = "";

    public string Message { get; init; } = "";

    public FeedbackPlatformSummary Platform { get; init; } = FeedbackPlatformSummary.Empty;

    public FeedbackSnapshotSummary Snapshot { get; init; } = FeedbackSnapshotSummary.Empty;

    /// <summary>
    /// Starts as an empty array rather than null, so it can be enumerated without a null check.
    /// </summary>
    public FeedbackFindingSummary[] Findings { get; init; } = [];

    public FeedbackTokenSummary TokenUsage { get; init; } = FeedbackTokenSummary.Empty;

    public FeedbackProjectPressureSummary ProjectPressure { get; init; } = FeedbackProjectPressureSummary.Empty;

    public FeedbackOperationalDiagnosticsSummary OperationalDiagnostics { get; init; } = FeedbackOperationalDiagnosticsSummary.Empty;

    public FeedbackCodexErrorReportSummary CodexErrorReport { get; init; } = FeedbackCodexErrorReportSummary.Empty;
}

public sealed record FeedbackPlatformSummary
{
    public string Kind { get; init; } = "";

    public string MonitoringMode { get; init; } = "";

    public bool IsWsl { get; init; }

    public bool SupportsCodexDesktopHost { get; init; }

    public bool SupportsProcessEnumeration { get; init; }

    public bool SupportsRepairExecution { get; init; }

    /// <summary>
    /// Created once and returned on every access. Because its properties are init-only, it cannot
    /// be altered, only copied.
    /// </summary>
    public static FeedbackPlatformSummary Empty { get; } = new();
}

public sealed record FeedbackSnapshotSummary
{
    public string SnapshotId { get; init; } = "";

    public DateTimeOffset CreatedAt { get; init; }

    public string CollectMode { get; init; } = "";

    public string OverallStatus { get; init; } = "";

    public int FindingCount { get; init; }

    public int CollectorCount { get; init; }

    public static FeedbackSnapshotSummary Empty { get; } = new();
}

public sealed record FeedbackFindingSummary
{
    public string FindingId { get; init; } = "";

    public string Title { get; init; } = "";

    public string Severity { get; init; } = "";

    public string Dimension { get; init; } = "";

    /// <summary>
    /// No range is enforced here; any double value is accepted as given.
    /// </summary>
    public double Confidence { get; init; }

    public string Impact { get; init; } = "";
}
