/*
 * Immutable positional records hold status snapshots: one for a recovery incident with counters,
 * phase and its step list, and one for model, diagnostics and key state.
 */
namespace CodexWatchdog.App.Integrations;

public sealed record LcptRecoveryView(string AccountId, string IncidentId, string State, string Phase,
    string ReasonCode, string PendingTool, long ModelCalls, long ToolSteps,
    DateTimeOffset? UpdatedAt, IReadOnlyList<LcptRecoveryStep> Steps);

public sealed record LcptValleliaView(string State, long Revision, string ModelId, DateTimeOffset? CheckedAt,
    bool DiagnosticsEnabled, long DiagnosticsAccounts, string KeyHint, string KeyState, DateTimeOffset? KeyCheckedAt);
