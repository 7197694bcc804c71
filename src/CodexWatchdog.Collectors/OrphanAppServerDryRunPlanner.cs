/*
 * Plans cleanup of orphaned app-server processes without acting: from one process snapshot it
 * keeps assistant-related stdio app servers with no live parent and returns them in a result
 * marked dry-run and not executing.
 */
namespace CodexWatchdog.Collectors;

public static class OrphanAppServerDryRunPlanner
{
    public static async Task<GuardedActionDryRunResult> PlanAsync(IProcessSnapshotSource source, CancellationToken cancellationToken)
    {
        var processes = await source.ListAsync(cancellationToken);
        var liveProcessIds = processes.Select(process => process.ProcessId).ToHashSet();
        var candidates = processes
            .Where(IsCodexRelated)
            .Where(IsAppServer)
            .Where(process => process.ParentProcessId is null || !liveProcessIds.Contains(process.ParentProcessId.Value))
            .Select(process => new GuardedProcessCandidate(process.ProcessId, process.ProcessName, process.WorkingSetBytes))
            .ToArray();

        return new GuardedActionDryRunResult(
            ToolId: "A_KILL_ORPHAN_APP_SERVER",
            Executed: false,
            RequiresUserConfirmation: true,
            CandidateCount: candidates.Length,
            Candidates: candidates);
    }

    internal static bool IsCodexRelated(ProcessSnapshot process)
        => ContainsCodex(process.ProcessName) || ContainsCodex(process.ExecutablePath) || ContainsCodex(process.CommandLine);

    /// <summary>
    /// Both substrings must appear in the command line, ignoring case.
    /// </summary>
    internal static bool IsAppServer(ProcessSnapshot process)
        => process.CommandLine.Contains("app-server", StringComparison.OrdinalIgnoreCase)
           && process.CommandLine.Contains("stdio://", StringComparison.OrdinalIgnoreCase);

    private static bool ContainsCodex(string value)
        => value.Contains("codex", StringComparison.OrdinalIgnoreCase);
}
