/*
 * Counts the agent's processes in one snapshot of the process list: every process whose name, path
 * or command line names codex (the watchdog's own process aside), the app servers among them, the
 * app servers whose parent is gone, and the processes that run from the official desktop package.
 * App servers and orphans are judged as OrphanAppServerDryRunPlanner judges them, so an orphan
 * counted here is a candidate there.
 */
using CodexWatchdog.Core;

namespace CodexWatchdog.Collectors;

public sealed class CodexProcessCollector
{
    private readonly IProcessSnapshotSource _source;

    public CodexProcessCollector(IProcessSnapshotSource source)
    {
        _source = source;
    }

    public async Task<CollectorOutput<CodexProcessEvidence>> CollectAsync(CancellationToken cancellationToken)
    {
        var started = DateTimeOffset.Now;
        var processes = await _source.ListAsync(cancellationToken);
        var liveProcessIds = processes.Select(process => process.ProcessId).ToHashSet();
        var codex = processes
            .Where(process => process.ProcessId != Environment.ProcessId && OrphanAppServerDryRunPlanner.IsCodexRelated(process))
            .ToArray();
        var appServers = codex.Where(OrphanAppServerDryRunPlanner.IsAppServer).ToArray();
        var official = codex.Where(IsOfficialPackageProcess).ToArray();
        var evidence = new CodexProcessEvidence(
            codex.Length,
            appServers.Length,
            appServers.Count(process => process.ParentProcessId is null || !liveProcessIds.Contains(process.ParentProcessId.Value)),
            codex.Length == 0 ? 0 : codex.Max(process => process.WorkingSetBytes))
        {
            SupportedHostCount = official.Length,
            SupportedAppServerCount = official.Count(OrphanAppServerDryRunPlanner.IsAppServer),
            LegacyStandaloneProcessCount = codex.Length - official.Length
        };
        return new CollectorOutput<CodexProcessEvidence>(
            new CollectorResult("codex.processes", CollectorStatus.Ok, started, DateTimeOffset.Now, codex.Length, []),
            evidence);
    }

    /// <summary>
    /// A packaged app runs from a folder named after its package and publisher id, such as
    /// WindowsApps\OpenAI.Codex_1.0.0.0_x64__2p2nqsd0c76g0.
    /// </summary>
    private static bool IsOfficialPackageProcess(ProcessSnapshot process)
    {
        var source = ChatGptDesktopOfficialPolicy.Source;
        var publisherId = source.PackageFamilyName[(source.PackageFamilyName.LastIndexOf('_') + 1)..];
        return process.ExecutablePath.Contains(source.PackageName + "_", StringComparison.OrdinalIgnoreCase)
            && process.ExecutablePath.Contains("__" + publisherId, StringComparison.OrdinalIgnoreCase);
    }
}
