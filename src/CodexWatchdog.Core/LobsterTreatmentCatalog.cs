/*
 * Holds a fixed, read-only catalog of treatment guidance keyed by situation ids and picks the
 * guidance that matches a set of situations. Six known situation ids key two parallel lookups: one
 * names the evidence each situation needs, and the other names the finding ids it may produce. A
 * nine-rule protocol and five guidance entries are built once in static initializers, and each is
 * stamped with a version constant. SelectGuidance checks caller-supplied ids against the known set
 * and returns the matching guidance entries in catalog order.
 */
using System.Collections.ObjectModel;

namespace CodexWatchdog.Core;

/// <summary>
/// SelectGuidance matches against SituationIds, so one entry can answer several situations.
/// </summary>
public sealed record LobsterPresetGuidance(
    string GuidanceId,
    string Version,
    string Classification,
    string Title,
    IReadOnlyList<string> SituationIds,
    IReadOnlyList<string> InvestigationSteps,
    IReadOnlyList<LobsterGuidanceSolution> CandidateSolutions);

public static class LobsterTreatmentCatalog
{
    /// <summary>
    /// Every MandatoryProtocol rule is stamped with this constant; it has the same value as
    /// GuidanceVersion, but the two are referenced separately, so changing one leaves the other as
    /// it is.
    /// </summary>
    public const string ProtocolVersion = "2026.07.17.1";
    public const string GuidanceVersion = "2026.07.17.1";

    /// <summary>
    /// SelectGuidance accepts only the ids in this list; an id added to a guidance entry or to the
    /// dictionaries below is never selected unless it is also listed here.
    /// </summary>
    public static IReadOnlyList<string> KnownSituationIds { get; } =
        ReadOnly(
            "situation.session_pressure",
            "situation.provider_index_drift",
            "situation.visibility_index_gap",
            "situation.stalled_conversation",
            "situation.cybersecurity_policy_pause",
            "situation.visible_repair_channel");

    /// <summary>
    /// The dictionary uses the same six ids as keys with ordinal comparison, so lookups are
    /// case-sensitive; the ReadOnlyDictionary wrapper stops callers from adding or replacing
    /// entries.
    /// </summary>
    public static IReadOnlyDictionary<string, IReadOnlyList<string>> RequiredEvidenceBySituation { get; } =
        new ReadOnlyDictionary<string, IReadOnlyList<string>>(
            new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal)
            {
                ["situation.session_pressure"] = ReadOnly("ev.session.file_count", "ev.session.max_bytes"),
                ["situation.provider_index_drift"] = ReadOnly("ev.resume.sqlite_thread_count", "ev.resume.missing_provider_count", "ev.config.provider_count"),
                ["situation.visibility_index_gap"] = ReadOnly("ev.resume.sqlite_thread_count", "ev.resume.jsonl_session_meta_count", "ev.resume.visibility_gap"),
                ["situation.stalled_conversation"] = ReadOnly("ev.conversation.liveness_state"),
                ["situation.cybersecurity_policy_pause"] = ReadOnly("ev.diagnostics.cyber_policy_signal_count"),
                ["situation.visible_repair_channel"] = ReadOnly("ev.bom.target_state")
            });

    /// <summary>
    /// The keys match RequiredEvidenceBySituation, and each situation maps to one or two finding
    /// ids; for example, session pressure allows F_PROJECT_PRESSURE_RISING and F_SESSION_BLOAT.
    /// </summary>
    public static IReadOnlyDictionary<string, IReadOnlyList<string>> AllowedFindingIdsBySituation { get; } =
        new ReadOnlyDictionary<string, IReadOnlyList<string>>(
            new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal)
            {
                ["situation.session_pressure"] = ReadOnly("F_PROJECT_PRESSURE_RISING", "F_SESSION_BLOAT"),
                ["situation.provider_index_drift"] = ReadOnly("F_SESSION_PROVIDER_INDEX_DRIFT", "F_SESSION_RESUME_PROVIDER_DRIFT"),
                ["situation.visibility_index_gap"] = ReadOnly("F_SESSION_VISIBILITY_INDEX_GAP"),
                ["situation.stalled_conversation"] = ReadOnly("F_CODEX_CONVERSATION_STALLED"),
                ["situation.cybersecurity_policy_pause"] = ReadOnly("F_CYBERSECURITY_POLICY_PAUSE"),
                ["situation.visible_repair_channel"] = ReadOnly("F_BOM_TARGET_ARCHIVED", "F_BOM_TARGET_MISSING")
            });

    /// <summary>
    /// The sequence numbers 1 through 9 match list position, so inserting a rule means renumbering
    /// the rules after it to keep them aligned.
    /// </summary>
    public static IReadOnlyList<LobsterProtocolRule> MandatoryProtocol { get; } = Array.AsReadOnly<LobsterProtocolRule>(
    [
        new(1, "lobster.rule.01.investigate_real_problem", ProtocolVersion, "Investigate sufficiently and locate the real problem before making changes."),
        new(2, "lobster.rule.02.one_step", ProtocolVersion, "Perform only one step at a time."),
        new(3, "lobster.rule.03.feedback_confirmation", ProtocolVersion, "Return feedback and obtain confirmation for every step."),
        new(4, "lobster.rule.04.backup_rollback", ProtocolVersion, "Back up before changes whenever applicable and keep rollback available."),
        new(5, "lobster.rule.05.no_command_chain", ProtocolVersion, "Do not issue or execute a long chain of commands as one step."),
        new(6, "lobster.rule.06.no_guessing", ProtocolVersion, "Do not guess paths, ports, proxies, identities, capabilities, or environment state."),
        new(7, "lobster.rule.07.preserve_reasoning_quality", ProtocolVersion, "Do not panic, scramble the procedure, or degrade the quality of reasoning."),
        new(8, "lobster.rule.08.prefer_official_paths", ProtocolVersion, "Prefer official diagnostics and official handling paths when they exist."),
        new(9, "lobster.rule.09.verify_final_objective", ProtocolVersion, "Never report a partially working state as complete; verify the final user-visible objective.")
    ]);

    /// <summary>
    /// SelectGuidance returns entries in this order; guidance.index_integrity is the only entry
    /// that covers two situations, so either provider drift or a visibility gap selects it.
    /// </summary>
    public static IReadOnlyList<LobsterPresetGuidance> Guidance { get; } = Array.AsReadOnly(
    [
        GuidanceDefinition(
            "guidance.session_pressure",
            "Session pressure",
            ["situation.session_pressure"],
            [
                "Review the bounded session-pressure evidence and verify that it identifies the exact Codex target before proposing target-specific work.",
                "Compare a fresh metadata-only observation with the supplied pressure evidence; do not read conversation bodies."
            ],
            [
                new("solution.context_slimming", "Evaluate a bounded context-slimming plan that preserves verified facts, decisions, risks, and the next single step.", false, "action.prepare_context_slimming", "A2", false, true, true),
                new("solution.prepare_lightweight_handoff", "Evaluate preparation of a metadata-only lightweight handoff for the exact Codex target; successor creation and archive remain separate actions.", true, "action.prepare_lightweight_handoff", "A2", false, true, true)
            ]),
        GuidanceDefinition(
            "guidance.index_integrity",
            "Index integrity",
            ["situation.provider_index_drift", "situation.visibility_index_gap"],
            [
                "Compare bounded metadata across the supported list and index sources without reading conversation bodies.",
                "Identify the exact inconsistent layer and keep any repair plan narrower than the observed mismatch."
            ],
            [
                new("solution.prepare_index_repair_plan", "Evaluate a read-only index repair plan with backup, rollback, and fresh verification requirements before any mutation.", false, "action.prepare_index_repair_plan", "A4", true, true, true)
            ]),
        GuidanceDefinition(
            "guidance.stalled_conversation",
            "Stalled conversation",
            ["situation.stalled_conversation"],
            [
                "Require an exact correlated Stalled result from fresh bounded liveness observations.",
                "Treat stop and continue as separate steps, each followed by feedback and verification."
            ],
            [
                new("solution.review_stalled_stop_step", "Evaluate whether one exact stop step is appropriate for the directly observed stalled Codex target.", true, "action.stop_stalled_conversation", "A3", true, false, true)
            ]),
        GuidanceDefinition(
            "guidance.policy_pause",
            "Policy pause",
            ["situation.cybersecurity_policy_pause"],
            [
                "Distinguish an observed policy pause from a local runtime fault using official diagnostics when available.",
                "Preserve the authorized defensive scope and stop when the policy boundary is uncertain."
            ],
            [
                new("solution.prepare_policy_pause_review", "Evaluate a bounded policy-pause review without weakening or bypassing defensive controls.", false, "action.prepare_policy_pause_review", "A1", false, false, false)
            ]),
        GuidanceDefinition(
            "guidance.repair_channel",
            "Repair channel",
            ["situation.visible_repair_channel"],
            [
                "Verify the dedicated repair-channel identity and capability from bounded metadata before proposing a channel change.",
                "Do not infer availability from a process, account, or unrelated Chat or Work surface."
            ],
            [
                new("solution.prepare_repair_channel_plan", "Evaluate a repair-channel creation or re-registration plan; no channel operation is authorized by this package.", true, "action.prepare_repair_channel_plan", "A2", true, false, false)
            ])
    ]);

    /// <summary>
    /// Wraps a single id in an array, so one unknown or invalid id yields an empty result rather
    /// than an error.
    /// </summary>
    public static IReadOnlyList<LobsterPresetGuidance> SelectGuidance(string situationId) =>
        SelectGuidance(new[] { situationId });

    /// <summary>
    /// Returns each matching guidance entry at most once and in catalog order, even when several
    /// selected ids point at the same entry.
    /// </summary>
    public static IReadOnlyList<LobsterPresetGuidance> SelectGuidance(IEnumerable<string> situationIds)
    {
        // A null sequence throws here; an empty sequence passes and ends with an empty array.
        ArgumentNullException.ThrowIfNull(situationIds);
        // Rebuilt on each call from the static list, using ordinal comparison to match the
        // dictionaries' keys.
        var known = KnownSituationIds.ToHashSet(StringComparer.Ordinal);
        // Ids that fail CwdTreatmentBoxProtocol.IsValidCorrelationId or are not in
        // KnownSituationIds are dropped silently, and the hash set collapses duplicates. For
        // example, ["situation.provider_index_drift", "situation.visibility_index_gap",
        // "situation.unknown"] keeps the first two ids.
        var selected = situationIds
            .Where(CwdTreatmentBoxProtocol.IsValidCorrelationId)
            .Where(known.Contains)
            .ToHashSet(StringComparer.Ordinal);

        // In that example, both kept ids belong to guidance.index_integrity, so the result holds
        // that one entry; ToArray materializes the result so it no longer depends on the local
        // set.
        return Guidance
            .Where(guidance => guidance.SituationIds.Any(selected.Contains))
            .ToArray();
    }

    /// <summary>
    /// Every guidance entry is built here, so each gets GuidanceVersion and the fixed
    /// "advisory_not_diagnosis" classification. The arrays are wrapped read-only without copying,
    /// and the collection expressions at each call site create fresh arrays that nothing else
    /// references.
    /// </summary>
    private static LobsterPresetGuidance GuidanceDefinition(
        string guidanceId,
        string title,
        string[] situationIds,
        string[] investigationSteps,
        LobsterGuidanceSolution[] candidateSolutions) =>
        new(
            guidanceId,
            GuidanceVersion,
            "advisory_not_diagnosis",
            title,
            Array.AsReadOnly(situationIds),
            Array.AsReadOnly(investigationSteps),
            Array.AsReadOnly(candidateSolutions));

    /// <summary>
    /// Each call here creates a fresh params array, so wrapping it without copying leaves no
    /// outside reference that could change the list.
    /// </summary>
    private static ReadOnlyCollection<string> ReadOnly(params string[] values) => Array.AsReadOnly(values);
}
