/*
 * Immutable record of a process's id, name and working-set bytes.
 */
namespace CodexWatchdog.Collectors;

public sealed record GuardedProcessCandidate(int ProcessId, string ProcessName, long WorkingSetBytes);
