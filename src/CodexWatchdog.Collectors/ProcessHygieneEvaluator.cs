/*
 * Maps the orphan app-server count from process evidence to at most one warning finding, with a
 * fixed 0.85 confidence.
 */
using CodexWatchdog.Core;

namespace CodexWatchdog.Collectors;

public static class ProcessHygieneEvaluator
{
    public static Finding[] Evaluate(CodexProcessEvidence evidence)
    {
        // Zero or negative counts give no finding; any positive count, e.g. 3, still yields only
        // one finding.
        if (evidence.OrphanAppServerCount <= 0)
        {
            return [];
        }

        return
        [
            new Finding(
                FindingId: "F_ORPHAN_APP_SERVER",
                Title: "Orphan Codex app-server process detected",
                Severity: FindingSeverity.Warning,
                Dimension: "process_hygiene",
                Confidence: 0.85,
                Impact: "A Codex app-server process without a live parent can consume resources or confuse service routing.")
        ];
    }
}
