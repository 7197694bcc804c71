/*
 * Immutable dry-run outcome for a tool: flags, candidate count and candidates.
 */
namespace CodexWatchdog.Collectors;

public sealed record GuardedActionDryRunResult(
    string ToolId,
    bool Executed,
    bool RequiresUserConfirmation,
    int CandidateCount,
    IReadOnlyList<GuardedProcessCandidate> Candidates);
