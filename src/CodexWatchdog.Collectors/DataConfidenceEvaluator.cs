/*
 * Builds a fixed array of nine confidence signals from one evidence snapshot, one per data source,
 * always in the same order. Each signal pairs an id, a label and a source description with a
 * confidence word (Exact, Observed, Inferred, Conflict or Missing), a cross-check hint, a scope
 * tag, an availability flag and a readable detail. Most values come from presence checks on the
 * snapshot. The token cross-source and WSL bridge signals go through switch helpers that map one
 * state to confidence, availability and detail. Source probes are always reported as Missing and
 * unavailable.
 */
using CodexWatchdog.Core;

namespace CodexWatchdog.Collectors;

public static class DataConfidenceEvaluator
{
    public static DataConfidenceEvidence Evaluate(EvidenceSnapshot snapshot)
    {
        // Only the snapshot itself is null-checked; TokenLedger, SessionLedger and TokenTrend are
        // dereferenced directly, while the other nested evidence objects are treated as nullable.
        ArgumentNullException.ThrowIfNull(snapshot);

        var bridge = snapshot.WslHostBridge;
        // Only rollout last or total usage entries count as live; the count is computed once and
        // reused for the confidence, the availability flag and the detail of the live sample.
        var liveTokenEvents = snapshot.TokenLedger.Count(IsLiveTokenEvent);
        var tokenVerificationState = snapshot.TokenTrend.VerificationState;
        // Within each entry, the confidence and the availability come from the same condition, so
        // they always agree. For example, three sessions with token events give Exact, true and "3
        // sessions with token_count events". N0 formats counts with the current culture's group
        // separators, so 1234 renders as 1,234 in English cultures.
        var signals = new[]
        {
            new DataConfidenceSignal(
                "token_ledger",
                "Token ledger",
                "Codex rollout token_count",
                snapshot.SessionLedger.Any(session => session.TokenEventCount > 0) ? "Exact" : "Missing",
                "Cross-check with live token sample window",
                "MetadataOnly",
                snapshot.SessionLedger.Any(session => session.TokenEventCount > 0),
                $"{snapshot.SessionLedger.Count(session => session.TokenEventCount > 0):N0} sessions with token_count events"),
            new DataConfidenceSignal(
                "live_token_sample",
                "Live token sample",
                "Observed input/output deltas during sampling window",
                liveTokenEvents > 0 ? "Observed" : "Missing",
                "Cross-check against token ledger totals",
                "MetadataOnly",
                liveTokenEvents > 0,
                liveTokenEvents > 0 ? $"{liveTokenEvents:N0} live token events in the current snapshot" : "No live token sample has been captured in this snapshot"),
            new DataConfidenceSignal(
                "token_cross_source",
                "Token cross-source verification",
                "Canonical token ledger and live token events",
                ResolveTokenVerificationConfidence(tokenVerificationState),
                "Match surface, session, turn, and sequence without summing duplicate observations",
                "MetadataOnly",
                tokenVerificationState is CrossSourceVerificationState.Verified or CrossSourceVerificationState.Partial,
                ResolveTokenVerificationDetail(tokenVerificationState))
            {
                VerificationState = tokenVerificationState
            },
            new DataConfidenceSignal(
                "session_resume",
                "Session resume",
                "SQLite threads + JSONL session_meta",
                snapshot.SessionResume?.Exists == true && snapshot.SessionResume.HasStateDatabase ? "Exact" : "Missing",
                "Cross-check with config model providers and app-server read/resume behavior",
                "LocalPathsOnly",
                snapshot.SessionResume?.Exists == true && snapshot.SessionResume.HasStateDatabase,
                snapshot.SessionResume is null ? "No session resume evidence" : $"{snapshot.SessionResume.SqliteThreadCount:N0} indexed threads"),
            new DataConfidenceSignal(
                "platform_profile",
                "Platform profile",
                "OS/runtime environment and platform defaults",
                snapshot.PlatformEnvironment is null ? "Missing" : "Exact",
                "Cross-check with process source and default paths",
                "MetadataOnly",
                snapshot.PlatformEnvironment is not null,
                snapshot.PlatformEnvironment?.MonitoringMode ?? "No platform evidence"),
            new DataConfidenceSignal(
                "wsl_host_bridge",
                "WSL host bridge",
                "Windows host status bridge",
                ResolveWslHostBridgeConfidence(bridge),
                "Cross-check with host snapshot id, collector count, and dry-run response queue",
                "MetadataOnly",
                ResolveWslHostBridgeAvailable(bridge),
                ResolveWslHostBridgeDetail(bridge)),
            new DataConfidenceSignal(
                "operational_logs",
                "Operational logs",
                "App log keyword counts",
                snapshot.OperationalDiagnostics?.Exists == true && snapshot.OperationalDiagnostics.HasLogDirectory ? "Inferred" : "Missing",
                "Cross-check with findings and session resume failures",
                "NoRawLogs",
                snapshot.OperationalDiagnostics?.Exists == true && snapshot.OperationalDiagnostics.HasLogDirectory,
                snapshot.OperationalDiagnostics is null ? "No operational diagnostics" : $"{snapshot.OperationalDiagnostics.ErrorLikeLineCount:N0} error-like lines"),
            new DataConfidenceSignal(
                "probe_registry",
                "Probe registry",
                "Static metadata-only probe catalog",
                snapshot.ProbeRegistry is null ? "Missing" : "Exact",
                "Cross-check owner-approved and default probe counts",
                "MetadataOnly",
                snapshot.ProbeRegistry is not null,
                snapshot.ProbeRegistry is null ? "No probe registry" : $"{snapshot.ProbeRegistry.ActiveProbeCount:N0} default probes; {snapshot.ProbeRegistry.OwnerApprovalRequiredCount:N0} owner-approved probes"),
            new DataConfidenceSignal(
                "source_probes",
                "Source probes",
                "Owner-approved Codex source patch manifest",
                "Missing",
                "Cross-check against source-probe manifest approval",
                "MetadataOnly",
                false,
                "Source probes are disabled until the owner reviews and applies a manifest")
        };

        return new DataConfidenceEvidence(signals);
    }

    /// <summary>
    /// Predicate passed to Count; any other TokenUsageSource value is excluded from the live
    /// sample.
    /// </summary>
    private static bool IsLiveTokenEvent(TokenLedgerEntry entry)
    {
        return entry.Source is TokenUsageSource.RolloutLastTokenUsage or TokenUsageSource.RolloutTotalTokenUsage;
    }

    /// <summary>
    /// Verified maps to Exact and Partial to Observed, Conflict keeps its own word, and
    /// any other state falls to Missing. The call site marks the signal available only for Verified
    /// or Partial, so a Conflict signal reads Conflict but is unavailable.
    /// </summary>
    private static string ResolveTokenVerificationConfidence(CrossSourceVerificationState state)
    {
        return state switch
        {
            CrossSourceVerificationState.Verified => "Exact",
            CrossSourceVerificationState.Partial => "Observed",
            CrossSourceVerificationState.Conflict => "Conflict",
            _ => "Missing"
        };
    }

    /// <summary>
    /// Mirrors the confidence switch case by case, so the two must change together whenever states
    /// are added or renamed.
    /// </summary>
    private static string ResolveTokenVerificationDetail(CrossSourceVerificationState state)
    {
        return state switch
        {
            CrossSourceVerificationState.Verified => "Matching token events were observed by independent source families",
            CrossSourceVerificationState.Partial => "Token evidence is available from one source family or has no overlapping cross-check",
            CrossSourceVerificationState.Conflict => "Token source conflict: matching event identities report different totals or deltas",
            _ => "No token evidence is available for cross-source verification"
        };
    }

    /// <summary>
    /// A null evidence or null State falls to Missing through the null-conditional. The three
    /// bridge states are Observed, while not_wsl is Exact because a native host needs no bridge.
    /// </summary>
    private static string ResolveWslHostBridgeConfidence(WslHostBridgeEvidence? evidence)
    {
        return evidence?.State switch
        {
            "bridge_readonly" or "bridge_repair_dry_run" or "bridge_owner_approved" => "Observed",
            "not_wsl" => "Exact",
            _ => "Missing"
        };
    }

    /// <summary>
    /// Uses the same state set as the Observed and Exact branches of the confidence switch, so
    /// bridge_missing, null and unknown states give false.
    /// </summary>
    private static bool ResolveWslHostBridgeAvailable(WslHostBridgeEvidence? evidence)
    {
        return evidence?.State is "bridge_readonly" or "bridge_repair_dry_run" or "bridge_owner_approved" or "not_wsl";
    }

    /// <summary>
    /// In the bridge branches, evidence is known to be non-null because its State matched a
    /// constant, so the snapshot id and status can be read directly. bridge_missing gets its own
    /// text here, yet its confidence is still Missing.
    /// </summary>
    private static string ResolveWslHostBridgeDetail(WslHostBridgeEvidence? evidence)
    {
        return evidence?.State switch
        {
            "bridge_readonly" or "bridge_repair_dry_run" or "bridge_owner_approved" => $"{evidence.State}: host snapshot {evidence.HostSnapshotId}; host status {evidence.HostOverallStatus}",
            "not_wsl" => "Native host path; bridge is not required",
            "bridge_missing" => "WSL bridge status is missing",
            _ => "No WSL host bridge evidence"
        };
    }
}
