/*
 * Holds one bridge status snapshot as a positional immutable record whose constructor parameters
 * become its public init-only properties.
 */
namespace CodexWatchdog.Core;

public sealed record WslHostBridgeStatus(
    int ProtocolVersion,
    DateTimeOffset GeneratedAt,
    string HostId,
    string HostPlatformKind,
    string HostMonitoringMode,
    string SnapshotId,
    string OverallStatus,
    int CollectorCount,
    int FindingCount,
    string TargetId,
    bool SupportsDryRunRepair,
    bool SupportsVisibleDelivery,
    IReadOnlyList<string> Warnings);
