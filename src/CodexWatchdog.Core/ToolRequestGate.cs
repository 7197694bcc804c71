/*
 * The allowlist gate every tool request passes before anything runs: unknown tools are blocked,
 * read-only and low-risk exports are ready, and guarded actions on processes or the session index
 * are planned as dry runs only (a request for the real action needs the owner's confirmation).
 */
namespace CodexWatchdog.Core;

public sealed record ToolRequest(
    string ToolId,
    string Reason,
    bool Approved = false,
    bool DryRunOnly = false);

public sealed record ToolActionPlan(IReadOnlyList<ToolActionPlanItem> Items);

public static class ToolRequestGate
{
    private static readonly IReadOnlyDictionary<string, ActionSafetyLevel> AllowedTools =
        new Dictionary<string, ActionSafetyLevel>(StringComparer.OrdinalIgnoreCase)
        {
            ["A_OPENTUN_STATUS"] = ActionSafetyLevel.A1,
            ["A_CSD_HEALTH"] = ActionSafetyLevel.A1,
            ["A_CODEXSWITCH_STATUS"] = ActionSafetyLevel.A1,
            ["A_CODEGRAPH_STATUS"] = ActionSafetyLevel.A1,
            ["A_EXPORT_FORENSIC_REPORT"] = ActionSafetyLevel.A2,
            ["A_EXPORT_CONTINUATION_PACK"] = ActionSafetyLevel.A2,
            ["A_EXPORT_REPAIR_PACKAGE"] = ActionSafetyLevel.A2,
            ["A_EXPORT_DAILY_DATA"] = ActionSafetyLevel.A2,
            ["A_EXPORT_WEEKLY_DATA"] = ActionSafetyLevel.A2,
            ["A_EXPORT_MONTHLY_DATA"] = ActionSafetyLevel.A2,
            ["A_BUILD_BIG_PROJECT_CONTEXT_PACK"] = ActionSafetyLevel.A2,
            ["A_REPAIR_SQLITE_THREAD_PROVIDER_INDEX"] = ActionSafetyLevel.A4,
            ["A_KILL_ORPHAN_APP_SERVER"] = ActionSafetyLevel.A4,
        };

    public static ToolActionPlan CreatePlan(IEnumerable<ToolRequest> requests)
    {
        ArgumentNullException.ThrowIfNull(requests);
        return new ToolActionPlan(requests.Select(Evaluate).ToArray());
    }

    private static ToolActionPlanItem Evaluate(ToolRequest request)
    {
        var toolId = request.ToolId?.Trim() ?? "";
        if (!AllowedTools.TryGetValue(toolId, out var level))
        {
            return new ToolActionPlanItem(
                toolId, request.Reason ?? "", ActionSafetyLevel.Unknown, ToolActionDecision.Blocked,
                "Tool is not on the allowlist.", CanAutoRun: false, DryRunRequired: false, RequiresUserConfirmation: false);
        }

        // Guarded actions change processes or the session index: only their dry-run planners may
        // run, and a request for the real action needs the owner's confirmation, approved or not.
        if (level == ActionSafetyLevel.A4)
        {
            return new ToolActionPlanItem(
                toolId, request.Reason ?? "", level,
                request.DryRunOnly ? ToolActionDecision.DryRunOnly : ToolActionDecision.NeedsConfirmation,
                "Guarded action: only a dry run is allowed; owner confirmation is required before any change.",
                CanAutoRun: false, DryRunRequired: true, RequiresUserConfirmation: true);
        }

        // Read-only checks run on their own; low-risk exports run on their own once approved.
        return new ToolActionPlanItem(
            toolId, request.Reason ?? "", level, ToolActionDecision.Ready,
            level == ActionSafetyLevel.A1 ? "Read-only tool." : "Low-risk local export.",
            CanAutoRun: level == ActionSafetyLevel.A1 || request.Approved,
            DryRunRequired: request.DryRunOnly,
            RequiresUserConfirmation: false);
    }
}
