/*
 * Holds the automatic round cap and loop states, plus an audit store that appends rounds and
 * rollbacks, reads rounds by loop, and finds the latest awaiting round for a target.
 */
namespace CodexWatchdog.Core;

public static class TreatmentLoopLimits
{
    public const int MaxAutomaticRounds = 3;
}

public enum TreatmentLoopState
{
    AwaitingResult,
    NeedsOwnerConfirmation,
    Unknown,
    StillPresent,
    Resolved,
    Exhausted,
    Failed,
}

public interface ITreatmentLoopAuditStore
{
    void AppendRound(TreatmentRoundAuditEntry entry);

    void AppendRollback(TreatmentLoopRollbackAuditEntry entry);

    IReadOnlyList<TreatmentRoundAuditEntry> ReadRounds(string loopId);

    TreatmentRoundAuditEntry? FindLatestAwaiting(string targetId, IReadOnlyList<string> findingIds);
}
