/*
 * Immutable outcome of one file action; both path fields may be null.
 */
namespace CodexWatchdog.Core;

public sealed record ReversibleFileActionResult(
    string OperationId,
    bool Executed,
    ReversibleActionState State,
    string? TargetPath,
    string? RestorePointPath,
    string Message);
