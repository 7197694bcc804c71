using CodexWatchdog.Core;

namespace CodexWatchdog.Collectors;

/// <summary>
/// 旧検出を、自動対策へ渡せない反証済み観測として正規化する。
/// 第三者制御値を一次証拠へ昇格しないことを構造で固定する。
/// </summary>
public static class LegacyFindingProblemAdapter
{
    /// <summary>
    /// Any change to how legacy findings are mapped needs a new value here, so results built under
    /// different rules can be told apart.
    /// </summary>
    private const string RuleVersion = "legacy.2026.07.30.1";

    public static ProblemAdjudicationResult Adapt(Finding finding, DateTimeOffset evaluatedAt)
    {
        ArgumentNullException.ThrowIfNull(finding);
        // Both ids come from FindingId, so the same finding always maps to the same problem and
        // evidence ids.
        var problemId = "problem.legacy." + finding.FindingId;
        var evidenceId = "ev.legacy." + finding.FindingId;
        // The only evidence is low-tier metadata marked as a contradiction, and the request says
        // no baseline is ready. A legacy finding therefore enters adjudication only
        // as low-trust input and never as primary evidence.
        return ProblemAdjudicationPolicy.Evaluate(new ProblemAdjudicationRequest(
            new ProblemEvidenceContract(
                problemId,
                RuleVersion,
                new[] { evidenceId },
                TimeSpan.FromMinutes(1),
                TimeSpan.Zero,
                BaselineRequired: true),
            new[]
            {
                new ProblemEvidenceReference(
                    evidenceId,
                    "cwd.legacy_finding",
                    ProblemEvidenceTier.StatisticalDeviation,
                    ProblemEvidenceRole.Contradiction,
                    evaluatedAt,
                    "metadata_only")
            },
            evaluatedAt,
            evaluatedAt,
            BaselineReady: false));
    }
}
