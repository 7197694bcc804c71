/*
 * Immutable records that only hold peer data: permission flags, a peer's capability card, a
 * package's hashes and artifact count, and a dispatch's queue, receipt and task state.
 */
using System.Collections.Generic;

namespace CodexWatchdog.App.Integrations;

public sealed record LcptPeerPermissions(
    bool View,
    bool Manage,
    bool Export,
    bool Send,
    bool Recover);

/// <summary>
/// RequirementsMet is stored as given and is never checked against Skills or RequiredSkills.
/// </summary>
public sealed record LcptPeerCard(
    string AgentId,
    string Revision,
    string CardSha256,
    string ProtocolVersion,
    IReadOnlyList<string> Skills,
    IReadOnlyList<string> RequiredSkills,
    bool RequirementsMet);

public sealed record LcptPeerPackage(
    string DecisionId,
    string PackageId,
    string PackageSha256,
    string ContentSha256,
    long ArtifactCount);

/// <summary>
/// State, ReceiptState and TaskState are plain strings, so any value is accepted.
/// </summary>
public sealed record LcptPeerDispatch(
    string DispatchId,
    string MessageId,
    long Revision,
    string State,
    long QueuePosition,
    string MessageSha256,
    string ReceiptId,
    string CorrelationId,
    string ReceiptState,
    string TaskId,
    string TaskState,
    string WlaAssignmentId,
    bool RemoteCompleted);
