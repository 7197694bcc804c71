/*
 * Supplies fixed reference data for diagnostic handoffs: a method version tag, an ordered list of
 * procedural rules, and two lookup tables of verification questions and advisory suggestions. Both
 * tables are built once during static initialization through ReadOnly, so each is keyed by item id
 * and callers cannot modify it.
 */
using System.Collections.ObjectModel;

namespace CodexWatchdog.Core;

public static class CodexDiagnosticCatalog
{
    /// <summary>
    /// Versioned identifier for the rule set below. Because it is a const, its value is compiled
    /// into referencing assemblies, so changing it requires rebuilding them.
    /// </summary>
    public const string MethodVersion = "cwd.big-lobster.v1";

    /// <summary>
    /// Entries keep the order written here, and Array.AsReadOnly wraps the array so callers cannot
    /// replace or reorder them through the returned list.
    /// </summary>
    public static IReadOnlyList<string> BigLobsterRules { get; } = Array.AsReadOnly(new[]
    {
        "Investigate sufficiently and locate the real problem before making changes.",
        "Perform only one step at a time.",
        "Return feedback and obtain confirmation for every step.",
        "Back up before changes whenever applicable and keep rollback available.",
        "Do not issue or execute a long chain of commands as one step.",
        "Do not guess paths, ports, proxies, identities, capabilities, or environment state.",
        "Keep the procedure orderly and preserve reasoning quality.",
        "Prefer official diagnostics and official handling paths when they exist.",
        "Never report a partially working state as complete; verify the final user-visible objective."
    });

    /// <summary>
    /// Builds an id-keyed table from the items. ToDictionary throws on a duplicate ItemId, and
    /// because this runs inside static initializers, a duplicate surfaces as a
    /// TypeInitializationException on first use of the class. Keys compare ordinally, so lookups
    /// are case-sensitive and culture-independent.
    /// </summary>
    private static IReadOnlyDictionary<string, CodexDiagnosticCatalogItem> ReadOnly(
        IEnumerable<CodexDiagnosticCatalogItem> items)
        => new ReadOnlyDictionary<string, CodexDiagnosticCatalogItem>(
            items.ToDictionary(item => item.ItemId, StringComparer.Ordinal));

    /// <summary>
    /// Four question items whose ids share the question. prefix. Dictionary enumeration order is
    /// not guaranteed to match the order listed here.
    /// </summary>
    public static IReadOnlyDictionary<string, CodexDiagnosticCatalogItem> VerificationQuestions { get; }
        = ReadOnly(new[]
        {
            new CodexDiagnosticCatalogItem("question.confirm_evidence",
                "Confirm whether the supplied evidence supports LCwd's preliminary classification."),
            new CodexDiagnosticCatalogItem("question.check_contradictions",
                "Check the supplied exclusions and contradictions before selecting a cause."),
            new CodexDiagnosticCatalogItem("question.identify_root_cause",
                "Identify the root cause that best explains the correlated evidence."),
            new CodexDiagnosticCatalogItem("question.define_verification",
                "Name the fresh, supported observation LCwd should use to verify the outcome.")
        });

    /// <summary>
    /// Five advisory items, each id naming a problem area and then an action, for example
    /// advisory.window_hang.official_diagnostics.
    /// </summary>
    public static IReadOnlyDictionary<string, CodexDiagnosticCatalogItem> AdvisorySuggestions { get; }
        = ReadOnly(new[]
        {
            new CodexDiagnosticCatalogItem("advisory.resource_pressure.verify_contention",
                "Verify exact contention and user-visible impact before changing resource settings."),
            new CodexDiagnosticCatalogItem("advisory.session_pressure.lightweight_handoff",
                "If exact target and material context degradation are proven, consider a lightweight successor handoff while preserving the original."),
            new CodexDiagnosticCatalogItem("advisory.window_hang.official_diagnostics",
                "Use official Windows responsiveness diagnostics and distinguish a bounded timeout from legitimate work."),
            new CodexDiagnosticCatalogItem("advisory.conversation_progress.stop_continue",
                "Only after an exact stalled state is proven, consider stop and continue as separate observable steps."),
            new CodexDiagnosticCatalogItem("advisory.channel.verify_supported_route",
                "Verify the supported Codex diagnostic route and exact target before attempting delivery or recovery.")
        });
}
