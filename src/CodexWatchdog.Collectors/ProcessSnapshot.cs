/*
 * Per-process snapshot row: identity, parent, command line, working set and start time.
 */
namespace CodexWatchdog.Collectors;

public sealed record ProcessSnapshot(
    int ProcessId,
    int? ParentProcessId,
    string ProcessName,
    string ExecutablePath,
    string CommandLine,
    long WorkingSetBytes,
    DateTimeOffset? StartedAt);
