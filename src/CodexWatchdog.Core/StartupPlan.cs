/*
 * Immutable record holding a startup task name, three paths and an interval in seconds.
 */
namespace CodexWatchdog.Core;

public sealed record StartupPlan(
    string TaskName,
    string DotnetPath,
    string CliProjectPath,
    string HistoryPath,
    int IntervalSeconds);
