/*
 * Raises a warning finding when running under WSL without usable host-bridge evidence, reusing the
 * platform's operator guidance as the explanation.
 */
using CodexWatchdog.Core;
using CodexWatchdog.Platform;

namespace CodexWatchdog.Collectors;

public static class PlatformEnvironmentEvaluator
{
    public static IEnumerable<Finding> Evaluate(PlatformEnvironmentEvidence evidence, WslHostBridgeEvidence? wslHostBridge = null)
    {
        if (evidence.IsWsl && !HasHostBridgeEvidence(wslHostBridge))
        {
            yield return new Finding(
                FindingId: "F_WSL_HOST_MONITOR_REQUIRED",
                Title: "WSL host ChatGPT Desktop requires Windows Watchdog",
                Severity: FindingSeverity.Warning,
                Dimension: "platform",
                Confidence: 0.95,
                Impact: evidence.OperatorGuidance);
        }
    }

    /// <summary>
    /// Only the three listed bridge states count. A null bridge, a null state or any other state
    /// means the host monitor is still required.
    /// </summary>
    private static bool HasHostBridgeEvidence(WslHostBridgeEvidence? evidence)
        => evidence?.State is
            "bridge_readonly"
            or "bridge_repair_dry_run"
            or "bridge_owner_approved";
}
