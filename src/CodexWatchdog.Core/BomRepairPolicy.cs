/*
 * Rules for the BoM repair lane: the daily target id, whether a dry-run send or receive may reach
 * the local relay, and the folder plan that prepares a BoM project for the watchdog.
 */
namespace CodexWatchdog.Core;

public static class BomRepairTargetPolicy
{
    /// <summary>
    /// One target per calendar day, in BomLightConfig.TargetIdPattern's form "CWd-{yyyyMMdd}".
    /// </summary>
    public static string BuildTargetId(DateOnly date) => $"CWd-{date:yyyyMMdd}";
}

public sealed record BomRepairPolicyDecision(bool Allowed, string Reason);

public static class BomRepairPolicy
{
    /// <summary>
    /// Both the BoM link and the repair chat must be switched on, and the entitlement (the
    /// account's own when none is given) must allow BoM for Codex.
    /// </summary>
    public static BomRepairPolicyDecision EvaluateDryRun(WatchdogConfig config, ProductEntitlement? entitlement = null)
    {
        ArgumentNullException.ThrowIfNull(config);
        if (!config.BomLight.Enabled)
        {
            return new BomRepairPolicyDecision(false, "BoM-light integration is disabled.");
        }

        if (!config.BomLight.RepairChatEnabled)
        {
            return new BomRepairPolicyDecision(false, "BoM repair chat is disabled.");
        }

        var rights = entitlement ?? ProductEntitlementResolver.FromAccount(config.Account);
        return rights.AllowsBomForCodex
            ? new BomRepairPolicyDecision(true, "BoM dry-run is allowed.")
            : new BomRepairPolicyDecision(false, "The current plan does not include BoM for Codex.");
    }
}

/// <summary>
/// Where the day's repair packages and replies live inside the BoM-light folder for one project.
/// Nothing is created: the plan only names the folders.
/// </summary>
public sealed record BomRepairBootstrapPlan(
    string TargetId,
    string ProjectId,
    string ProjectPath,
    string BomLightPath,
    string ProjectRoot,
    string InboxPath,
    string OutboxPath)
{
    public static BomRepairBootstrapPlan Create(DateOnly date, string bomLightPath, string projectId, string projectPath)
    {
        var projectRoot = Path.Combine(bomLightPath, "projects", projectId);
        return new BomRepairBootstrapPlan(
            BomRepairTargetPolicy.BuildTargetId(date),
            projectId,
            projectPath,
            bomLightPath,
            projectRoot,
            Path.Combine(projectRoot, "inbox"),
            Path.Combine(projectRoot, "outbox"));
    }
}
