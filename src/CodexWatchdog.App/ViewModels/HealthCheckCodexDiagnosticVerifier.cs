using CodexWatchdog.Collectors;
using CodexWatchdog.Core;
using CodexWatchdog.Platform;

namespace CodexWatchdog.App.ViewModels;

/// <summary>
/// Answers a diagnostic receipt with a fresh quick health scan: the same problem and rule version
/// still adjudicated as present is Unresolved, adjudicated as not detected is Resolved, and a scan
/// that does not evaluate the problem leaves it Unknown.
/// </summary>
public sealed class HealthCheckCodexDiagnosticVerifier(
    string codexHomePath,
    string codexAppDataPath,
    IProcessSnapshotSource processSource,
    CodexWatchdogPlatformProfile platformProfile) : ICodexDiagnosticVerifier
{
    public async Task<ProblemAdjudicationResult> VerifyAsync(
        CodexDiagnosticVerificationRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        var result = await new HealthCheckRunner(processSource).RunAsync(new HealthCheckOptions(
            "quick",
            codexHomePath,
            codexAppDataPath,
            "",
            platformProfile), cancellationToken);
        var fresh = result.Snapshot.ProblemAdjudications
            .Where(item => string.Equals(item.ProblemId, request.ProblemId, StringComparison.Ordinal)
                && string.Equals(item.RuleVersion, request.RuleVersion, StringComparison.Ordinal))
            .ToArray();
        if (fresh.Length != 1)
            return new ProblemAdjudicationResult(request.ProblemId, request.RuleVersion, ProblemAdjudicationState.Unknown,
                "fresh_scan_problem_not_evaluated", request.OriginalEvidenceIds, result.Snapshot.CreatedAt);
        var (state, reason) = fresh[0].State switch
        {
            ProblemAdjudicationState.NotDetected or ProblemAdjudicationState.Resolved =>
                (ProblemAdjudicationState.Resolved, "fresh_scan_problem_absent"),
            ProblemAdjudicationState.Unknown => (ProblemAdjudicationState.Unknown, "fresh_scan_problem_unknown"),
            _ => (ProblemAdjudicationState.Unresolved, "fresh_scan_problem_present")
        };
        return new ProblemAdjudicationResult(request.ProblemId, request.RuleVersion, state, reason,
            fresh[0].EvidenceIds.Count > 0 ? fresh[0].EvidenceIds : request.OriginalEvidenceIds, fresh[0].EvaluatedAt);
    }
}
