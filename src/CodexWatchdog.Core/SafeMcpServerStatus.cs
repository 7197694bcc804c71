/*
 * Summarizes a tool-server configuration using only counts and flags, with no argument or
 * environment values.
 */
namespace CodexWatchdog.Core;

public sealed record SafeMcpServerStatus(
    string Name,
    bool HasCommand,
    string CommandFileName,
    int ArgumentCount,
    bool HasEnvironmentVariables);
