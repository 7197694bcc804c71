namespace CodexWatchdog.Core;

public static class RepairMethodPackCatalog
{
	public const string DefaultVersion = "2026.06.11.0";

	public static DateTimeOffset DefaultPublishedAt { get; } =
		DateTimeOffset.Parse("2026-06-11T00:00:00+08:00");

	public static RepairMethodPackManifest BuildDefault(
		string? version = null,
		DateTimeOffset? publishedAt = null)
	{
		return new RepairMethodPackManifest
		{
			LatestVersion = string.IsNullOrWhiteSpace(version) ? DefaultVersion : version,
			PublishedAt = publishedAt ?? DefaultPublishedAt,
			Summary = "Built-in ChatGPT Desktop health and repair handling methods.",
			Methods =
			[
				new RepairMethodDefinition
				{
					MethodId = "codex.session.provider_index_drift",
					Title = "SQLite provider index drift",
					AppliesToFindingIds =
					[
						"F_SESSION_RESUME_PROVIDER_DRIFT",
						"F_SESSION_PROVIDER_INDEX_DRIFT"
					],
					AppliesToDimensions = ["session_resume"],
					SafetyLevel = "A4",
					RequiresOwnerConfirmation = true,
					Trigger = "The ChatGPT Desktop Codex surface can list/read a task but resume fails because threads.model_provider references a missing provider.",
					Handling = "Repair the SQLite index layer only after evidence proves JSONL content is intact and the provider is missing from config.",
					Steps =
					[
						"Back up state_5.sqlite before any SQLite write.",
						"Confirm the missing provider in Codex logs, config, SQLite provider counts, and JSONL session_meta.",
						"Dry-run the affected threads.model_provider rows.",
						"Update only proven rows to the configured provider, then verify thread/list and thread/read.",
						"Restart ChatGPT Desktop if the Codex renderer keeps flashing.",
					],
					DoNotDo =
					[
						"Do not edit JSONL bodies.",
						"Do not change JSONL mtime.",
						"Do not clear caches before the data layer is proven repaired.",
					],
				},
				new RepairMethodDefinition
				{
					MethodId = "codex.session.visibility_index_gap",
					Title = "Session visibility index gap",
					AppliesToFindingIds = ["F_SESSION_VISIBILITY_INDEX_GAP"],
					AppliesToDimensions = ["session_visibility"],
					SafetyLevel = "A4",
					RequiresOwnerConfirmation = true,
					Trigger = "Codex session JSONL metadata exists in greater quantity than SQLite thread index rows, so project conversations may disappear while files still exist.",
					Handling = "Treat this as an index-layer visibility problem until proven otherwise. Preserve JSONL bodies and mtimes, back up state_5.sqlite, and cross-check app-server thread/list and thread/read before any repair.",
					Steps =
					[
						"Back up state_5.sqlite and record JSONL/session counts before any write.",
						"Compare SQLite thread rows, JSONL session_meta rows, app-server thread/list, and visible project sidebar state.",
						"If JSONL is intact and the index is missing rows, prepare an owner-approved index rebuild or BoM repair package.",
						"Verify thread/list, thread/read, and desktop sidebar after repair.",
					],
					DoNotDo =
					[
						"Do not rewrite JSONL bodies.",
						"Do not change JSONL mtime.",
						"Do not archive active conversations as the first repair.",
					],
				},
				new RepairMethodDefinition
				{
					MethodId = "codex.project.low_token_mode",
					Title = "Large project pressure reduction",
					AppliesToFindingIds =
					[
						"F_PROJECT_PRESSURE_RISING",
						"F_SESSION_BLOAT"
					],
					AppliesToDimensions = ["project_pressure", "session_pressure"],
					SafetyLevel = "A2",
					RequiresOwnerConfirmation = false,
					Trigger = "Project size, context churn, or session token pace suggests Codex is wasting context.",
					Handling = "Generate a low-token project pack and prefer indexed/context-map navigation before any archive-first action.",
					Steps =
					[
						"Build or refresh the low-token project pack.",
						"Prefer context maps, CodeGraph, targeted search, and metadata summaries.",
						"Keep archive as a last resort when active construction must continue.",
					],
					DoNotDo =
					[
						"Do not archive active construction sessions as the first response.",
						"Do not include raw source, prompts, secrets, cookies, or tokens in handoff packages.",
					],
				},
				new RepairMethodDefinition
				{
					MethodId = "codex.policy.cybersecurity_pause",
					Title = "Cybersecurity policy pause explanation",
					AppliesToFindingIds = ["F_CYBERSECURITY_POLICY_PAUSE"],
					AppliesToDimensions = ["policy_pause"],
					SafetyLevel = "A2",
					RequiresOwnerConfirmation = false,
					Trigger = "Codex reports a possible cybersecurity risk pause.",
					Handling = "Explain that this is a policy/safety pause, preserve context, and help the owner continue only with clearly authorized defensive scope or the Trusted Access path.",
					Steps =
					[
						"Show the pause as a policy state rather than a local Codex failure.",
						"Summarize the benign owner intent and authorized defensive scope if applicable.",
						"Suggest rephrasing toward allowed defensive maintenance, diagnostics, or configuration work.",
						"Point to the Trusted Access path when the owner needs authorized security work.",
					],
					DoNotDo =
					[
						"Do not hide the policy pause.",
						"Do not automate prohibited cyber work.",
						"Do not alter prompts to evade safety controls.",
					],
				},
				new RepairMethodDefinition
				{
					MethodId = "codex.visible_repair_channel",
					Title = "Visible BoM repair channel hygiene",
					AppliesToFindingIds =
					[
						"F_BOM_TARGET_MISSING",
						"F_BOM_TARGET_ARCHIVED"
					],
					AppliesToDimensions = ["bom_light", "repair_channel"],
					SafetyLevel = "A2",
					RequiresOwnerConfirmation = true,
					Trigger = "The registered ChatGPT Desktop repair channel is missing, archived, or not a verified visible route.",
					Handling = "Use the owner-approved global Chats bootstrap and register the discovered thread as the daily CWd target.",
					Steps =
					[
						"Do not create project-scoped repair turns.",
						"Open global Chats with Ctrl+Alt+N.",
						"Name the reusable channel Codex Repair Channel (Do Not Archive) or the localized equivalent.",
						"If the channel was archived or deleted, detect it and run the bootstrap again with owner approval.",
					],
					DoNotDo =
					[
						"Do not fake conversation history.",
						"Do not write cookies, sessions, tokens, profiles, history, or _bom_outbox as a substitute for a visible conversation.",
					],
				},
			],
		};
	}
}
