/*
 * Records for what a Linux-side process learns about its Windows host through a bridge directory,
 * and for the repair request it sends and the response it gets back. The evidence record holds a
 * summary of the host's snapshot, collector and finding counts, and flags for which repairs the
 * host supports. A request and its response both carry RequestId, ToolId and DryRun.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CodexWatchdog.Core;

public sealed record WslHostBridgeEvidence(
    string State,
    string BridgeDirectory,
    DateTimeOffset? LastCheckedAt,
    string HostId,
    string HostPlatformKind,
    string HostMonitoringMode,
    string HostSnapshotId,
    string HostOverallStatus,
    int HostCollectorCount,
    int HostFindingCount,
    string TargetId,
    bool SupportsDryRunRepair,
    bool SupportsVisibleDelivery,
    IReadOnlyList<string> Warnings)
{
    /// <summary>
    /// Shared instance for a guest that is not WSL, with State "not_wsl". Every string is empty
    /// rather than null, counts are zero, no capabilities are set and there are no warnings.
    /// </summary>
    public static WslHostBridgeEvidence NotWsl { get; } = new(
        "not_wsl",
        "",
        null,
        "",
        "",
        "",
        "",
        "",
        0,
        0,
        "",
        false,
        false,
        Array.Empty<string>());

    /// <summary>
    /// Unlike NotWsl, this is built on each call because it keeps the directory that was searched.
    /// It sets State to "bridge_missing" and adds one warning.
    /// </summary>
    public static WslHostBridgeEvidence Missing(string bridgeDirectory) => new(
        "bridge_missing",
        bridgeDirectory,
        null,
        "",
        "",
        "",
        "",
        "",
        0,
        0,
        "",
        false,
        false,
        ["Windows host bridge status was not found."]);
}

public sealed record WslHostBridgeRepairRequest(
    string RequestId,
    DateTimeOffset CreatedAt,
    string ToolId,
    string Reason,
    bool DryRun,
    bool OwnerApproved);

/// <summary>
/// OutputPath is the only nullable field. Executed is separate from DryRun, so a response can say
/// whether anything actually ran.
/// </summary>
public sealed record WslHostBridgeRepairResponse(
    string RequestId,
    DateTimeOffset CreatedAt,
    string ToolId,
    string Decision,
    string SafetyLevel,
    bool DryRun,
    bool Executed,
    string Message,
    string? OutputPath);
