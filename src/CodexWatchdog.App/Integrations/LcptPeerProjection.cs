/*
 * Immutable records describe one peer's state as a single view, with queue and history items
 * nested inside it, and the view can reduce itself to the four identifiers that make up a
 * selection.
 */
namespace CodexWatchdog.App.Integrations;

public sealed record LcptPeerQueueItem(
    string DispatchId,
    string MessageId,
    string PackageId,
    long Revision,
    string State);

public sealed record LcptPeerHistoryItem(
    long Revision,
    string Kind,
    string State);

public sealed record LcptPeerSelection(
    string OwnerId,
    string AccountId,
    string PeerId,
    string ProfileId);

public sealed record LcptPeerView(
    string OwnerId,
    string AccountId,
    string PeerId,
    string ProfileId,
    long PeerRevision,
    string PeerState,
    DateTimeOffset ExpiresAt,
    LcptPeerCard Card,
    string ProfileState,
    LcptPeerPermissions Permissions,
    string TransportState,
    LcptPeerPackage Package,
    LcptPeerDispatch Dispatch,
    IReadOnlyList<LcptPeerQueueItem> Queue,
    long QueueCount,
    IReadOnlyList<LcptPeerHistoryItem> History,
    bool RemoteCompleted,
    string StateSha256,
    string SnapshotId,
    bool Authorized)
{
    /// <summary>
    /// Built anew on each access from the view's four identifier fields, so it always matches them;
    /// being a record, selections from views with equal identifiers compare equal by value.
    /// </summary>
    public LcptPeerSelection Selection => new(
        OwnerId,
        AccountId,
        PeerId,
        ProfileId);
}
