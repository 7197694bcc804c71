using CodexWatchdog.Core;

namespace CodexWatchdog.Collectors;

public static class RepairSuggestionEvaluator
{
    private const int LargeProjectSourceFileCount = 1000;
    private const long LargeProjectSourceBytes = 50L * 1024 * 1024;

    public static IReadOnlyList<RepairSuggestion> Evaluate(EvidenceSnapshot snapshot)
    {
        var suggestions = new List<RepairSuggestion>();
        var reasonCodes = snapshot.HealthSummary?.ReasonCodes ?? Array.Empty<string>();
        var findingIds = snapshot.Findings.Select(static finding => finding.FindingId).ToArray();

        if (ContainsAny(reasonCodes, "TOKEN_SURGE_1H", "TOKEN_PRESSURE", "TOKEN_NOTICE") ||
            ContainsAny(findingIds, "F_SESSION_BLOAT") ||
            ProjectNeedsLowTokenPack(snapshot.ProjectPressure))
        {
            AddUnique(suggestions, new RepairSuggestion(
                SuggestionId: "R_BUILD_LOW_TOKEN_PACK",
                Title: "Build low-token project pack",
                Detail: "Use project memory, focused file lists, and CodeGraph status before continuing large-project construction.",
                ActionId: "A_BUILD_BIG_PROJECT_CONTEXT_PACK",
                SafetyLevel: ActionSafetyLevel.A1,
                RequiresUserConfirmation: false,
                Priority: 100));
        }

        if (ContainsAny(findingIds, "F_CACHE_PRESSURE"))
        {
            AddUnique(suggestions, new RepairSuggestion(
                SuggestionId: "R_CLEAR_CACHE_DRY_RUN",
                Title: "Dry-run Codex cache cleanup",
                Detail: "Prepare a user-confirmed cache cleanup plan; do not clear cache while Codex is active.",
                ActionId: "A_CLEAR_ELECTRON_CACHE_WHEN_CLOSED",
                SafetyLevel: ActionSafetyLevel.A3,
                RequiresUserConfirmation: true,
                Priority: 80));
        }

        if (ContainsAny(findingIds, "F_SESSION_PROVIDER_INDEX_DRIFT"))
        {
            AddUnique(suggestions, new RepairSuggestion(
                SuggestionId: "R_REPAIR_SESSION_PROVIDER_INDEX",
                Title: "Dry-run session provider index repair",
                Detail: "Prepare a backup-first SQLite provider repair plan. Do not edit JSONL or mtimes.",
                ActionId: "A_REPAIR_SQLITE_THREAD_PROVIDER_INDEX",
                SafetyLevel: ActionSafetyLevel.A4,
                RequiresUserConfirmation: true,
                Priority: 95));
        }

        if (ContainsAny(reasonCodes, "LOG_ERRORS", "TOOL_FAILURES", "MCP_COMMAND_MISSING", "SESSION_JSON_ERRORS"))
        {
            AddUnique(suggestions, new RepairSuggestion(
                SuggestionId: "R_EXPORT_REPAIR_PACKAGE",
                Title: "Export repair package",
                Detail: "Create a sanitized repair package for Codex/BoM review without raw prompts, source, logs, or secrets.",
                ActionId: "A_EXPORT_REPAIR_PACKAGE",
                SafetyLevel: ActionSafetyLevel.A1,
                RequiresUserConfirmation: false,
                Priority: 70));
        }

        if (ContainsAny(findingIds, "F_ORPHAN_APP_SERVER"))
        {
            AddUnique(suggestions, new RepairSuggestion(
                SuggestionId: "R_ORPHAN_APP_SERVER_DRY_RUN",
                Title: "Dry-run orphan app-server cleanup",
                Detail: "Prepare a user-confirmed process cleanup plan for orphan Codex app-server processes.",
                ActionId: "A_KILL_ORPHAN_APP_SERVER",
                SafetyLevel: ActionSafetyLevel.A4,
                RequiresUserConfirmation: true,
                Priority: 60));
        }

        return suggestions
            .OrderByDescending(static suggestion => suggestion.Priority)
            .ThenBy(static suggestion => suggestion.SuggestionId, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    private static bool ProjectNeedsLowTokenPack(ProjectPressureEvidence? evidence)
    {
        if (evidence is null || !evidence.Exists)
        {
            return false;
        }

        var largeMaterialProject = evidence.SourceFileCount >= LargeProjectSourceFileCount
            || evidence.SourceBytes >= LargeProjectSourceBytes
            || evidence.HeavyDirectories.Count > 0;
        return largeMaterialProject && (!evidence.HasContextMap || !evidence.HasFreshContextMap || !evidence.CodeGraph.IsAvailable);
    }

    private static bool ContainsAny(IReadOnlyList<string> values, params string[] candidates)
    {
        return values.Any(value => candidates.Contains(value, StringComparer.OrdinalIgnoreCase));
    }

    private static void AddUnique(List<RepairSuggestion> suggestions, RepairSuggestion suggestion)
    {
        if (suggestions.Any(existing => string.Equals(existing.SuggestionId, suggestion.SuggestionId, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        suggestions.Add(suggestion);
    }
}
