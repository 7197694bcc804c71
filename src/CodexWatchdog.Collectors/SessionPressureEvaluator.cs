/*
 * Turns Codex home evidence about the largest session file into at most one F_SESSION_BLOAT
 * finding. Evaluate drops missing or small data, and ResolveSeverity picks Warning or Critical
 * from the file's size and recency. The finding carries the session file count and the largest
 * size as exact metadata facts.
 */
using System.Globalization;
using CodexWatchdog.Core;

namespace CodexWatchdog.Collectors;

public static class SessionPressureEvaluator
{
    /// <summary>
    /// Exactly 150 MiB (157,286,400 bytes) still yields no finding; one byte more does.
    /// </summary>
    private const long OptimizationSessionBytes = 150L * 1024 * 1024;
    private const long ActiveCriticalSessionBytes = 300L * 1024 * 1024;
    private const long ExtremeCriticalSessionBytes = 500L * 1024 * 1024;
    private static readonly TimeSpan ActiveWindow = TimeSpan.FromHours(24);

    public static Finding[] Evaluate(CodexHomeEvidence evidence)
    {
        if (!evidence.Exists || evidence.MaxSessionBytes <= OptimizationSessionBytes)
        {
            return Array.Empty<Finding>();
        }

        // Severity and confidence go together: Critical uses 0.95, Warning uses 0.85.
        var severity = ResolveSeverity(evidence);
        var title = severity == FindingSeverity.Critical
            ? "Active Codex session file is very large"
            : "Large session can use low-token mode";
        var recommendation = severity == FindingSeverity.Critical
            ? "A very large active rollout JSONL can slow current Codex restore, thread listing, or context loading."
            : "A large rollout JSONL is present. Prefer low-token construction tools before considering archive or deletion.";
        return new[]
        {
            new Finding(
                "F_SESSION_BLOAT",
                title,
                severity,
                "session_pressure",
                severity == FindingSeverity.Critical ? 0.95 : 0.85,
                recommendation)
            {
                // Counts use the invariant culture, so they carry no group separators. Both facts
                // use the largest file's write time as their timestamp.
                Evidence = new[]
                {
                    new FindingEvidenceFact(
                        "ev.session.file_count",
                        "codex.home",
                        "session_file_count",
                        evidence.SessionFileCount.ToString(CultureInfo.InvariantCulture),
                        "count",
                        evidence.MaxSessionLastWriteTime,
                        FindingEvidenceQuality.Exact,
                        "metadata_only"),
                    new FindingEvidenceFact(
                        "ev.session.max_bytes",
                        "codex.home",
                        "max_session_bytes",
                        evidence.MaxSessionBytes.ToString(CultureInfo.InvariantCulture),
                        "bytes",
                        evidence.MaxSessionLastWriteTime,
                        FindingEvidenceQuality.Exact,
                        "metadata_only")
                }
            }
        };
    }

    /// <summary>
    /// Size alone gives Critical at 500 MiB or more; between 300 and 500 MiB the file must also
    /// have been written within 24 hours. For example, 350 MiB written 2 hours ago is Critical, the
    /// same file written 3 days ago is Warning, and 200 MiB is always Warning.
    /// </summary>
    private static FindingSeverity ResolveSeverity(CodexHomeEvidence evidence)
    {
        if (evidence.MaxSessionBytes >= ExtremeCriticalSessionBytes)
        {
            return FindingSeverity.Critical;
        }

        if (evidence.MaxSessionBytes >= ActiveCriticalSessionBytes && IsRecentlyActive(evidence.MaxSessionLastWriteTime))
        {
            return FindingSeverity.Critical;
        }

        return FindingSeverity.Warning;
    }

    private static bool IsRecentlyActive(DateTimeOffset? lastWriteTime)
    {
        // A null write time counts as inactive, so a 400 MiB file with unknown time stays Warning.
        return lastWriteTime.HasValue && DateTimeOffset.Now - lastWriteTime.Value <= ActiveWindow;
    }
}
