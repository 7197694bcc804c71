namespace CodexWatchdog.App.ViewModels;

/// <summary>
/// What one UI tool action did: the fields the action history records, in its order.
/// </summary>
public sealed record UiActionRunResult(
    bool Executed,
    string Message,
    string OutputPath,
    string OperationId,
    bool Reversible,
    string RollbackStatus,
    string BackupPath,
    string UndoStrategy,
    string UndoTargetPath,
    string ResultStatus,
    string ResetPointStatus,
    string ResetPointPath);

/// <summary>The stored words of the action history's undo, rollback and reset-point columns.</summary>
public static class UndoStrategy
{
    public const string NoChange = "NoChange";
}

public static class ReversibleRollbackStatus
{
    public const string Unavailable = "Unavailable";
}

public static class ResetPointStatus
{
    public const string Missing = "Missing";
}

public static class ReversibleActionResultStatus
{
    public const string NeedsConfirmation = "NeedsConfirmation";
}
