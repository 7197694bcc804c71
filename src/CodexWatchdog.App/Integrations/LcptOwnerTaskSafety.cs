/*
 * Positional records that carry work receipt, target, device and owner-task view data, with no
 * logic of their own; as records they compare by value, so two instances whose fields are all
 * equal count as equal.
 */
namespace CodexWatchdog.App.Integrations;

public sealed record LcptWorkReceipt(
	string ReceiptId,
	string State,
	long Attempt,
	string ReadbackEvidenceId,
	string ResolutionKind);

public sealed record LcptWorkTarget(
	string TargetId,
	string AccountId,
	string DeviceId,
	string ConversationId,
	long Revision,
	string TargetFingerprint,
	DateTimeOffset ExpiresAt,
	string RecordSha256);

public sealed record LcptWorkDevice(
	string DeviceId,
	long Revision,
	DateTimeOffset ExpiresAt,
	string RecordSha256);

/// <summary>
/// Groups the turn, context and generation records so that a view carries them as a single value.
/// </summary>
public sealed record LcptOwnerTaskRecords(
	LcptWorkTurn Turn,
	LcptWorkContext Context,
	LcptWorkGeneration Generation);

public sealed record LcptOwnerTaskView(
	string AccountId,
	string InstanceId,
	string WorkId,
	string SnapshotId,
	LcptOwnerTaskRecords Records,
	IReadOnlyList<LcptOwnerTaskStage> AvailableStages,
	bool PadConfigured);
