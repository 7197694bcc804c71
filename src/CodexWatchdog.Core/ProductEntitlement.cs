/*
 * Holds one account's plan, status and feature rights, and offers two shared preset instances that
 * the resolver returns as-is, so callers read them rather than build their own.
 */
namespace CodexWatchdog.Core;

public sealed record ProductEntitlement(
    string Plan,
    string Status,
    bool AllowsBomForCodex,
    bool AllowsBomMethodUpdates,
    int MaxDevicesOrWorkspaces,
    bool AllowsLocalTelemetry,
    bool AllowsDataExport,
    bool AllowsUpdates)
{
    public static ProductEntitlement Free { get; } = new(
        Plan: "free",
        Status: "active",
        AllowsBomForCodex: true,
        AllowsBomMethodUpdates: true,
        MaxDevicesOrWorkspaces: 5,
        AllowsLocalTelemetry: true,
        AllowsDataExport: true,
        AllowsUpdates: true);

    /// <summary>
    /// The resolver matches an account's plan against this Plan value, so changing it changes which
    /// accounts qualify.
    /// </summary>
    public static ProductEntitlement ProActive { get; } = new(
        Plan: "pro",
        Status: "active",
        AllowsBomForCodex: true,
        AllowsBomMethodUpdates: true,
        MaxDevicesOrWorkspaces: 5,
        AllowsLocalTelemetry: true,
        AllowsDataExport: true,
        AllowsUpdates: true);
}
