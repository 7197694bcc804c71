/*
 * Turns operational log diagnostics into at most one warning finding for safety-policy pauses,
 * summing hit counts of two policy phrases and attaching the total as direct, metadata-only
 * evidence.
 */
using CodexWatchdog.Core;

namespace CodexWatchdog.Collectors;

public static class OperationalDiagnosticsEvaluator
{
    public static IReadOnlyList<Finding> Evaluate(CodexOperationalDiagnosticsEvidence evidence)
    {
        // Missing diagnostics or no log directory yields no findings, rather than a finding with a
        // zero count.
        if (!evidence.Exists || !evidence.HasLogDirectory)
        {
            return [];
        }

        // When RecentWindowStartedAt is set, only the recent-window counts are summed; otherwise
        // the all-time counts are used. Keyword comparison ignores case.
        var count = (evidence.RecentWindowStartedAt is null ? evidence.KeywordCounts : evidence.RecentKeywordCounts)
            .Where(keywordCount => CyberPolicyKeywords.Contains(keywordCount.Keyword, StringComparer.OrdinalIgnoreCase))
            .Sum(keywordCount => keywordCount.Count);
        if (count <= 0)
        {
            return [];
        }

        // Confidence is 0.9 for two or more hits and 0.82 for exactly one. The evidence timestamp
        // is the window start, which is null when all-time counts were used.
        return
        [
            new Finding(
                FindingId: "F_CYBERSECURITY_POLICY_PAUSE",
                Title: "Codex safety policy pause",
                Severity: FindingSeverity.Warning,
                Dimension: "policy_pause",
                Confidence: count >= 2 ? 0.9 : 0.82,
                Impact: "Codex appears paused by a cybersecurity safety check. Treat this as a policy pause, preserve context, and continue only with safe, authorized, defensive scope or the Trusted Access path; LCwd must leave safety controls intact.")
            {
                Evidence =
                [
                    new FindingEvidenceFact(
                        EvidenceId: "ev.diagnostics.cyber_policy_signal_count",
                        SourceId: "codex.operational_diagnostics",
                        Field: "cyber_policy_signal_count",
                        Value: count.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        Unit: "count",
                        ObservedAt: evidence.RecentWindowStartedAt,
                        Quality: FindingEvidenceQuality.Exact,
                        PrivacyBoundary: "metadata_only")
                ]
            }
        ];
    }

    private static readonly string[] CyberPolicyKeywords =
    [
        "possible cybersecurity risk",
        "trusted access for cyber"
    ];
}
