/*
 * One line of the action history: what ran (or was dry-run), with which decision and safety level,
 * where it wrote, and how it can be undone and verified.
 */
namespace CodexWatchdog.Core;

public sealed record ActionHistoryEntry(
    DateTimeOffset CreatedAt,
    string Mode,
    string ToolId,
    ToolActionDecision Decision,
    ActionSafetyLevel SafetyLevel,
    bool Executed,
    bool DryRun,
    string OutputPath,
    string OperationId = "",
    bool Reversible = false,
    string RollbackStatus = "",
    string BackupPath = "",
    string UndoStrategy = "",
    string UndoTargetPath = "",
    string ResultStatus = "",
    string ResetPointStatus = "",
    string ResetPointPath = "",
    string PreconditionStatus = "",
    string ActiveTaskStatus = "",
    string VerificationStatus = "",
    string RollbackVerificationStatus = "",
    string OriginalHash = "",
    string ResultHash = "",
    string ParentOperationId = "");
