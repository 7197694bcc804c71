/*
 * Formats the reported state of the bridge from the Linux subsystem to its Windows host as
 * labelled lines. Each text property is derived on read from the record values and substitutes
 * "none" or a similar placeholder for null, empty or whitespace input. Flags map to fixed Yes/No
 * wording.
 */
namespace CodexWatchdog.App.ViewModels;

public sealed record WslHostBridgeSummaryViewModel(
    string State,
    string BridgeDirectory,
    string HostPlatformKind,
    string HostMonitoringMode,
    string HostSnapshotId,
    string HostOverallStatus,
    int HostCollectorCount,
    int HostFindingCount,
    string TargetId,
    bool SupportsDryRunRepair,
    bool SupportsVisibleDelivery)
{
    /// <summary>
    /// Placeholder with all strings blank, counts zero and flags false, so StateText reads "no
    /// bridge evidence" and the counts read "0/0".
    /// </summary>
    public static WslHostBridgeSummaryViewModel Empty { get; } = new(
        "",
        "",
        "",
        "",
        "",
        "",
        0,
        0,
        "",
        false,
        false);

    public string StateText => string.IsNullOrWhiteSpace(State) ? "no bridge evidence" : State;

    public string DirectoryText => string.IsNullOrWhiteSpace(BridgeDirectory)
        ? "Bridge: none"
        : $"Bridge: {BridgeDirectory}";

    /// <summary>
    /// "Host: none" appears only when both parts are blank; if just one is set, Blank fills the
    /// other slot, e.g. "Host: Windows / none".
    /// </summary>
    public string HostText => string.IsNullOrWhiteSpace(HostPlatformKind) && string.IsNullOrWhiteSpace(HostMonitoringMode)
        ? "Host: none"
        : $"Host: {Blank(HostPlatformKind)} / {Blank(HostMonitoringMode)}";

    public string HostStatusText => string.IsNullOrWhiteSpace(HostOverallStatus)
        ? "Host status: none"
        : $"Host status: {HostOverallStatus}";

    public string SnapshotText => string.IsNullOrWhiteSpace(HostSnapshotId)
        ? "Host Snapshot: none"
        : $"Host Snapshot: {HostSnapshotId}";

    /// <summary>
    /// Counts have no placeholder and always show, even at zero, with N0 grouping.
    /// </summary>
    public string HostCountText => $"Host collectors/findings: {HostCollectorCount:N0}/{HostFindingCount:N0}";

    public string TargetText => string.IsNullOrWhiteSpace(TargetId)
        ? "Target: none"
        : $"Target: {TargetId}";

    public string DryRunRepairText => SupportsDryRunRepair
        ? "Dry-run: Yes"
        : "Dry-run: No";

    public string VisibleDeliveryText => SupportsVisibleDelivery
        ? "Visible: Yes"
        : "Visible: No";

    /// <summary>
    /// Constant text, independent of every record value.
    /// </summary>
    public string BoundaryText =>
        "Metadata-only bridge; no raw prompts, responses, logs, secrets, cookies, or tokens.";

    private static string Blank(string value) => string.IsNullOrWhiteSpace(value) ? "none" : value;
}
