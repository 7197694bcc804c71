/*
 * Names one environment variable the agent's configuration sets, with flags only: its value is
 * never read into evidence.
 */
namespace CodexWatchdog.Core;

public sealed record SafeEnvironmentVariableStatus(
    string Name,
    bool IsSet);
