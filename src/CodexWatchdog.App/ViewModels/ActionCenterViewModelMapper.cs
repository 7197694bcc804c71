/*
 * Turns a tool action plan into display rows for an action center. Each plan item is checked
 * against the optional account's product access, then its decision, dry-run flag and tool id are
 * mapped to status, mode and command-label strings. CreateDefaultRows builds a fixed list of
 * requests through ToolRequestGate and passes the resulting plan to FromPlan.
 */
using CodexWatchdog.Core;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CodexWatchdog.App.ViewModels;

public static class ActionCenterViewModelMapper
{
    public static IReadOnlyList<ActionRowViewModel> FromPlan(ToolActionPlan plan, IUiActionRunner? actionRunner = null, AccountConfig? account = null)
    {
        // Rows keep the order of plan.Items, and ToArray builds them once rather than on each
        // enumeration.
        return plan.Items.Select(item =>
        {
            var access = ResolveAccess(item, account);
            // A DryRunOnly item stays enabled; only a denied account or a Blocked decision
            // disables the row.
            var enabled = access.Allowed && item.Decision != ToolActionDecision.Blocked;
            // When access is denied, the status, mode, command label and reason come from the
            // access decision instead of the item, so the required action shows as both status and
            // label, while the confirmation flag still comes from the item.
            return new ActionRowViewModel(
                item.ToolId,
                item.SafetyLevel.ToString(),
                access.Allowed ? item.Decision.ToString() : access.RequiredAction.ToString(),
                access.Allowed ? ResolveMode(item) : "Account required",
                item.RequiresUserConfirmation,
                access.Allowed ? ResolvePrimaryCommandLabel(item) : access.RequiredAction.ToString(),
                enabled,
                access.Allowed ? item.DecisionReason : access.Reason,
                actionRunner);
        }).ToArray();
    }

    public static IReadOnlyList<ActionRowViewModel> CreateDefaultRows(IUiActionRunner? actionRunner = null, AccountConfig? account = null)
    {
        // Only the forensic report request is approved, and only the last two are marked
        // dry-run-only.
        var plan = ToolRequestGate.CreatePlan(
        [
            new ToolRequest("A_EXPORT_FORENSIC_REPORT", "Export a sanitized evidence report.", Approved: true, DryRunOnly: false),
            new ToolRequest("A_EXPORT_CONTINUATION_PACK", "Export a continuation pack.", Approved: false, DryRunOnly: false),
            new ToolRequest("A_EXPORT_REPAIR_PACKAGE", "Export a BoM repair package.", Approved: false, DryRunOnly: false),
            new ToolRequest("A_EXPORT_DAILY_DATA", "Export natural-day monitoring data.", Approved: false, DryRunOnly: false),
            new ToolRequest("A_EXPORT_WEEKLY_DATA", "Export natural-week monitoring data.", Approved: false, DryRunOnly: false),
            new ToolRequest("A_EXPORT_MONTHLY_DATA", "Export natural-month monitoring data.", Approved: false, DryRunOnly: false),
            new ToolRequest("A_BUILD_BIG_PROJECT_CONTEXT_PACK", "Build a low-token project pack.", Approved: false, DryRunOnly: false),
            new ToolRequest("A_OPENTUN_STATUS", "Check OpenTun status.", Approved: false, DryRunOnly: false),
            new ToolRequest("A_CSD_HEALTH", "Check CSd health.", Approved: false, DryRunOnly: false),
            new ToolRequest("A_CODEXSWITCH_STATUS", "Check CodexSwitch status.", Approved: false, DryRunOnly: false),
            new ToolRequest("A_CODEGRAPH_STATUS", "Check CodeGraph tool status.", Approved: false, DryRunOnly: false),
            new ToolRequest("A_REPAIR_SQLITE_THREAD_PROVIDER_INDEX", "Dry-run SQLite provider index repair.", Approved: false, DryRunOnly: true),
            new ToolRequest("A_KILL_ORPHAN_APP_SERVER", "Dry-run orphan app-server cleanup.", Approved: false, DryRunOnly: true)
        ]);

        return FromPlan(plan, actionRunner, account);
    }

    private static ProductAccessDecision ResolveAccess(ToolActionPlanItem item, AccountConfig? account)
    {
        // With no account, every item passes, so only the plan's own decision shapes the row.
        if (account is null)
        {
            return ProductAccessDecision.Allow;
        }

        // External-tool prefixes are tested before the export prefix. Any other id, such as
        // A_BUILD_BIG_PROJECT_CONTEXT_PACK or A_KILL_ORPHAN_APP_SERVER, falls through to
        // LocalRecovery.
        if (IsExternalTool(item.ToolId))
        {
            return ProductAccessPolicy.Evaluate(account, ProductFeature.ExternalTools);
        }

        if (item.ToolId.StartsWith("A_EXPORT_", StringComparison.OrdinalIgnoreCase))
        {
            return ProductAccessPolicy.Evaluate(account, ProductFeature.DiagnosticPackaging);
        }

        return ProductAccessPolicy.Evaluate(account, ProductFeature.LocalRecovery);
    }

    private static bool IsExternalTool(string toolId)
    {
        // Prefix matches ignore case, so "a_csd_health" also counts as external.
        return toolId.StartsWith("A_OPENTUN_", StringComparison.OrdinalIgnoreCase)
            || toolId.StartsWith("A_CSD_", StringComparison.OrdinalIgnoreCase)
            || toolId.StartsWith("A_CODEXSWITCH_", StringComparison.OrdinalIgnoreCase)
            || toolId.StartsWith("A_CODEGRAPH_", StringComparison.OrdinalIgnoreCase);
    }

    private static string ResolveMode(ToolActionPlanItem item)
    {
        // Blocked reads as N/A even when a dry run is also required.
        if (item.Decision == ToolActionDecision.Blocked)
        {
            return "N/A";
        }

        if (item.DryRunRequired)
        {
            // For example, a Ready item with DryRunRequired gives "Dry Run", while a DryRunOnly
            // item gives "Dry Run required".
            return item.Decision == ToolActionDecision.DryRunOnly ? "Dry Run required" : "Dry Run";
        }

        return "Standard";
    }

    private static string ResolvePrimaryCommandLabel(ToolActionPlanItem item)
    {
        // The special labels apply only to Ready items; any other decision uses the generic switch
        // below.
        if (string.Equals(item.ToolId, "A_BUILD_BIG_PROJECT_CONTEXT_PACK", StringComparison.OrdinalIgnoreCase)
            && item.Decision == ToolActionDecision.Ready)
        {
            return "Build Pack";
        }

        // A_EXPORT_DAILY_DATA in the Ready state gives "Export", but A_EXPORT_FORENSIC_REPORT
        // lacks the _DATA suffix and gives "Run" or "Run Dry Run".
        if (item.ToolId.StartsWith("A_EXPORT_", StringComparison.OrdinalIgnoreCase)
            && item.ToolId.EndsWith("_DATA", StringComparison.OrdinalIgnoreCase)
            && item.Decision == ToolActionDecision.Ready)
        {
            return "Export";
        }

        // Any decision other than Ready or DryRunOnly is labelled Blocked.
        return item.Decision switch
        {
            ToolActionDecision.Ready => item.DryRunRequired ? "Run Dry Run" : "Run",
            ToolActionDecision.DryRunOnly => "Dry Run Only",
            _ => "Blocked"
        };
    }
}
