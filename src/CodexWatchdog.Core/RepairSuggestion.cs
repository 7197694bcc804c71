/*
 * Immutable record of one proposed repair, its action, safety level and priority.
 */
namespace CodexWatchdog.Core;

public sealed record RepairSuggestion(
    string SuggestionId,
    string Title,
    string Detail,
    string ActionId,
    ActionSafetyLevel SafetyLevel,
    bool RequiresUserConfirmation,
    int Priority);
