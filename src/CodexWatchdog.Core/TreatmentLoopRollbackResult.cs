/*
 * Immutable record of a treatment loop rollback: its state, per-artifact results, external action
 * ids and notes.
 */
namespace CodexWatchdog.Core;

public sealed record TreatmentLoopRollbackResult(
    TreatmentLoopRollbackState State,
    string LoopId,
    IReadOnlyList<TreatmentRoundArtifactRollbackResult> ArtifactResults,
    IReadOnlyList<string> ExternalActionIds,
    IReadOnlyList<string> RollbackNotes,
    string Reason);
