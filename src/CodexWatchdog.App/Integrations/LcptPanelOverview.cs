/*
 * Immutable records with value equality carry a panel overview snapshot: per-category counts,
 * supervisor status and per-account rows, plus a separate readiness record.
 */
namespace CodexWatchdog.App.Integrations;

/// <summary>
/// Every count is nullable, so each one can be absent on its own.
/// </summary>
public sealed record LcptOverviewCounts(
    long? Accounts,
    long? Conversations,
    long? Messages,
    long? AssetRefs,
    long? ArchivedRefs,
    long? PendingRefs,
    long? PendingActions,
    long? OwnerInbox,
    long? PeerQueue);

public sealed record LcptSupervisor(string? State, long Attempts, string? ReasonCode);
public sealed record LcptOverviewAccount(
    string AccountId,
    string? DisplayName,
    long ScopeCount,
    string State,
    DateTimeOffset? LastCaptureAt,
    string RecoveryState,
    string? ReasonCode);

/// <summary>
/// Record equality compares Accounts by list reference, not element by element.
/// </summary>
public sealed record LcptPanelOverview(
    string State,
    LcptActivity Activity,
    DateTimeOffset? LastCaptureAt,
    LcptOverviewCounts Counts,
    LcptSupervisor Supervisor,
    IReadOnlyList<LcptOverviewAccount> Accounts);

public sealed record LcptReadiness(string State, string? ReasonCode, DateTimeOffset? LastSuccessAt);
