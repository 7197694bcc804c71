/*
 * Immutable request for one reversible file action; init-only flags default to false and carry
 * confirmations and dry-run.
 */
namespace CodexWatchdog.Core;

public sealed record ReversibleFileActionRequest(
    string OperationId,
    string ToolId,
    string TargetPath,
    ToolActionDecision Decision,
    ActionSafetyLevel SafetyLevel)
{
    public bool UserConfirmed { get; init; }
    public bool ActiveTaskDetected { get; init; }
    public bool ActiveTaskConfirmed { get; init; }
    /// <summary>
    /// Nullable, so callers may leave the hash unset.
    /// </summary>
    public string? ExpectedTargetSha256 { get; init; }
    public bool DryRun { get; init; }
}
