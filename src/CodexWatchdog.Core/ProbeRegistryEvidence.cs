/*
 * Models the probe catalog. Each ProbeDefinition is an immutable record of one probe's source,
 * confidence, privacy level and approval flags. ProbeRegistryEvidence wraps a list of these and
 * derives summary counts by re-enumerating the list on every access, so the counts always match
 * the list they hold. ProbeRegistryCatalog.BuildDefault creates a new registry with the fixed
 * nine-probe list each time it is called.
 */
namespace CodexWatchdog.Core;

/// <summary>
/// Confidence and PrivacyLevel are free strings and the record does not check them. In the default
/// catalog, OwnerApprovalReason is empty exactly when RequiresOwnerApproval is false.
/// </summary>
public sealed record ProbeDefinition(
    string ProbeId,
    string DisplayName,
    string Category,
    string Source,
    string Confidence, // Exact, Observed, Inferred, Missing
    string PrivacyLevel, // MetadataOnly, NoSecrets, NoRawLogs, LocalPathsOnly
    bool RequiresOwnerApproval,
    bool IsAvailableByDefault,
    string OwnerApprovalReason,
    string Description);

public sealed record ProbeRegistryEvidence(
    IReadOnlyList<ProbeDefinition> Probes)
{
    /// <summary>
    /// Counts only probes with IsAvailableByDefault set, so the default catalog gives 7 of 9.
    /// </summary>
    public int ActiveProbeCount => Probes.Count(probe => probe.IsAvailableByDefault);
    /// <summary>
    /// Counted separately from the active count. The default catalog gives 2, and those two are
    /// also the only probes that are off by default.
    /// </summary>
    public int OwnerApprovalRequiredCount => Probes.Count(probe => probe.RequiresOwnerApproval);
    /// <summary>
    /// The match is ordinal and ignores case, so "metadataonly" also counts. Any other spelling is
    /// left out. The default catalog gives 6.
    /// </summary>
    public int MetadataOnlyCount => Probes.Count(probe => string.Equals(probe.PrivacyLevel, "MetadataOnly", StringComparison.OrdinalIgnoreCase));
}

public static class ProbeRegistryCatalog
{
    public static ProbeRegistryEvidence BuildDefault() => new(
    [
        new ProbeDefinition("token.ledger", "Token ledger", "token", "Codex rollout token_count events", "Exact", "MetadataOnly", false, true, "", "Aggregates token_count metadata without collecting prompts or responses."),
        new ProbeDefinition("token.live_sample", "Live token sample", "token", "Observed rollout deltas during sampling window", "Observed", "MetadataOnly", false, true, "", "Compares live observed token deltas with recorded ledger totals."),
        new ProbeDefinition("session.resume_provider_index", "Session resume provider index", "session", "SQLite threads + JSONL session_meta + config providers", "Exact", "LocalPathsOnly", false, true, "", "Detects provider-index drift without modifying JSONL content."),
        new ProbeDefinition("configuration.codex", "Codex configuration", "configuration", "config.toml metadata and provider names", "Exact", "NoSecrets", false, true, "", "Reads configuration shape while excluding secret values."),
        new ProbeDefinition("operational.log_keywords", "Operational log keywords", "logs", "AppData log keyword counts", "Inferred", "NoRawLogs", false, true, "", "Counts error-like keywords without storing raw log lines."),
        new ProbeDefinition("platform.profile", "Platform profile", "platform", "OS/runtime environment and platform defaults", "Exact", "MetadataOnly", false, true, "", "Identifies Windows, macOS, Linux, and WSL capability mode."),
        new ProbeDefinition("project.pressure", "Project pressure", "project", "Project file counts, source bytes, context-map and CodeGraph status", "Observed", "MetadataOnly", false, true, "", "Estimates repository pressure without reading source bodies into evidence."),
        new ProbeDefinition("agents.global_metadata_markers", "AGENTS.md metadata markers", "agent", "Owner-installed global AGENTS.md guidance", "Observed", "MetadataOnly", true, false, "Requires owner to add guidance to the global AGENTS.md file.", "Lets Codex record safe metadata markers for repeated failures, context pressure, and configuration anomalies."),
        new ProbeDefinition("codex.source_patch_manifest", "Codex source patch manifest", "source", "Owner-reviewed Codex source patch manifest", "Missing", "MetadataOnly", true, false, "Requires owner approval before any Codex source change is applied.", "Describes optional source-level metadata probes; it never patches Codex automatically."),
    ]);
}
