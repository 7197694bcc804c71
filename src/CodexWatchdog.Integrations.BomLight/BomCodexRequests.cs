using CodexWatchdog.Core;

namespace CodexWatchdog.Integrations.BomLight;

/// <summary>
/// The body of POST /api/services/codex/send, written with WatchdogJson.Options, so its names go
/// out in snake_case. The CwdBox comes from CwdTreatmentBoxProtocol's own builders, so its ids and
/// bounds are checked before a request exists.
/// </summary>
public sealed record BomCodexSendRequest(
    string TargetId,
    string PackagePath,
    bool Execute,
    bool OwnerConfirmed,
    bool OneTimeOwnerApproved,
    CwdTreatmentBoxRequest CwdBox,
    string PackageSha256 = "")
{
    /// <summary>
    /// A dry run: no execute or owner flag is set, and no package hash is carried.
    /// </summary>
    public static BomCodexSendRequest Create(
        string targetId,
        string packagePath,
        string roundId,
        IEnumerable<string>? findingIds = null,
        IEnumerable<string>? recommendedMethodIds = null) =>
        new(targetId, packagePath, false, false, false, CwdTreatmentBoxProtocol.CreateRequest(
            targetId, roundId, CwdTreatmentBoxProtocol.TreatmentRequestMessageType, findingIds, recommendedMethodIds));

    public static BomCodexSendRequest CreateOwnerApprovedTreatment(
        string targetId,
        string packagePath,
        string packageSha256,
        string roundId,
        IEnumerable<string> findingIds,
        IEnumerable<string> recommendedMethodIds,
        CwdTreatmentBoxContext context) =>
        new(targetId, packagePath, true, true, true, CwdTreatmentBoxProtocol.CreateRequest(
            targetId, roundId, CwdTreatmentBoxProtocol.TreatmentRequestMessageType, findingIds, recommendedMethodIds, context), packageSha256);

    public static BomCodexSendRequest CreateOwnerApprovedRecovery(
        string targetId,
        string packagePath,
        string packageSha256,
        string roundId) =>
        new(targetId, packagePath, true, true, true,
            CwdTreatmentBoxProtocol.CreateConversationRecoveryRequest(targetId, roundId), packageSha256);
}

/// <summary>
/// The body of POST /api/services/codex/receive: which target's round to read back.
/// </summary>
public sealed record BomCodexReceiveRequest(string TargetId, string RoundId)
{
    public static BomCodexReceiveRequest Create(string targetId, string roundId) => new(targetId, roundId);
}
