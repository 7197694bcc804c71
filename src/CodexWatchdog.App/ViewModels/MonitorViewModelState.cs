/*
 * Immutable dashboard records hold precomputed counts for the probe registry, the session-resume
 * index check and data-signal confidence, and turn them into display strings. Each record has a
 * shared Empty instance for use before any data is loaded. Every text property is computed on each
 * read from the record's fields and formats counts with N0 group separators under the current
 * culture.
 */
namespace CodexWatchdog.App.ViewModels;

public sealed record ProbeRegistrySummaryViewModel(
    int ProbeCount,
    int ActiveProbeCount,
    int OwnerApprovalRequiredCount,
    bool SourcePatchDisabled)
{
    /// <summary>
    /// Empty reports the source patch as disabled, so a dashboard with no registry data shows
    /// "Source patch disabled".
    /// </summary>
    public static ProbeRegistrySummaryViewModel Empty { get; } = new(0, 0, 0, true);

    public string StatusText => $"{ActiveProbeCount:N0} active / {OwnerApprovalRequiredCount:N0} owner-approved";
    public string ProbeCountText => $"{ProbeCount:N0} probes registered";
    public string SourcePatchStatusText => SourcePatchDisabled ? "Source patch disabled" : "Source patch enabled";
}

public sealed record SessionResumeSummaryViewModel(
    bool Exists,
    bool HasStateDatabase,
    int SqliteThreadCount,
    string SqliteProviderText,
    int JsonlSessionMetaCount,
    string JsonlProviderText,
    int MissingProviderThreadCount,
    string MissingProviderText,
    int WarningCount)
{
    public static SessionResumeSummaryViewModel Empty { get; } =
        new(false, false, 0, "No provider data", 0, "No provider data", 0, "No missing provider", 0);

    /// <summary>
    /// Checks run in priority order, and the first match wins: with Exists and the index present, 2
    /// missing-provider threads and 5 warnings give "Provider drift detected", not "Probe partial".
    /// </summary>
    public string StatusText =>
        !Exists
            ? "Codex home unavailable"
            : !HasStateDatabase
                ? "SQLite index missing"
                : MissingProviderThreadCount > 0
                    ? "Provider drift detected"
                    : WarningCount > 0
                        ? "Probe partial"
                        : "Resume index aligned";
    public string SqliteThreadText => HasStateDatabase ? $"{SqliteThreadCount:N0} SQLite threads" : "No SQLite index";
    /// <summary>
    /// A zero count shows the sample message instead of "0 JSONL meta".
    /// </summary>
    public string JsonlMetaText => JsonlSessionMetaCount > 0 ? $"{JsonlSessionMetaCount:N0} JSONL meta" : "No JSONL meta sample";
    public string MissingProviderSummaryText =>
        MissingProviderThreadCount > 0
            ? $"{MissingProviderThreadCount:N0} affected: {MissingProviderText}"
            : "No missing provider";
}

public sealed record DataConfidenceSummaryViewModel(
    int SignalCount,
    int ExactCount,
    int ObservedCount,
    int InferredCount,
    int MissingCount,
    IReadOnlyList<DataConfidenceSignalViewModel> Signals,
    string TopSignalId,
    string TopSignalConfidence)
{
    public static DataConfidenceSummaryViewModel Empty { get; } =
        new(0, 0, 0, 0, 0, Array.Empty<DataConfidenceSignalViewModel>(), "", "");

    /// <summary>
    /// Counts are shown as given; nothing ties them to SignalCount.
    /// </summary>
    public string StatusText => $"Exact {ExactCount:N0} / Observed {ObservedCount:N0} / Inferred {InferredCount:N0} / Missing {MissingCount:N0}";
    /// <summary>
    /// Empty's blank id, or any whitespace-only id, gives "Top: no signal".
    /// </summary>
    public string TopSignalText => string.IsNullOrWhiteSpace(TopSignalId)
        ? "Top: no signal"
        : $"Top: {TopSignalId} ({TopSignalConfidence})";
}

public sealed record DataConfidenceSignalViewModel(
    string DisplayName,
    string Source,
    string Confidence,
    string CrossCheck,
    string PrivacyBoundary);
