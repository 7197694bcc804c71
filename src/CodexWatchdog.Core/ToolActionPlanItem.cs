/*
 * Holds one planned tool action as an immutable value compared field by field.
 */
namespace CodexWatchdog.Core;

/// <summary>
/// The three flags are stored as passed, with no check against Decision or SafetyLevel.
/// </summary>
public sealed record ToolActionPlanItem(
    string ToolId,
    string Reason,
    ActionSafetyLevel SafetyLevel,
    ToolActionDecision Decision,
    string DecisionReason,
    bool CanAutoRun,
    bool DryRunRequired,
    bool RequiresUserConfirmation);
