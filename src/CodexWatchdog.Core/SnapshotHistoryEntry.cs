/*
 * Flattens one EvidenceSnapshot into an immutable record of plain strings, numbers and flags, one
 * record per snapshot for history tracking. FromSnapshot is the only builder shown: it totals the
 * session ledger, picks one "top" item from each of several lists through the private Resolve
 * helpers, and copies fields from optional sub-objects. When a sub-object is null, the field falls
 * back to "Unknown", an empty string, zero or false. The helpers share no state and can run in any
 * order. The one exception is tokenUsageAvailable, which is computed first and then decides the
 * verification state, the per-model breakdown and the cache-hit rate.
 */
namespace CodexWatchdog.Core;

/// <summary>
/// The positional members are the identity and headline counts that the caller or the snapshot
/// always supplies. Every init property below has a neutral default, so an entry built without
/// FromSnapshot still reads as "nothing known".
/// </summary>
public sealed record SnapshotHistoryEntry(
    string SnapshotId,
    DateTimeOffset CreatedAt,
    string CollectMode,
    string OverallStatus,
    int FindingCount,
    int CollectorCount,
    string TargetId)
{
    /// <summary>
    /// Holds a short label for the first finding only, or a fixed healthy label when the snapshot
    /// has no findings; see ResolveIssueText.
    /// </summary>
    public string IssueText { get; init; } = "";
    public int TokenSessionCount { get; init; }
    public int TokenSessionsWithUsageCount { get; init; }
    public long InputTokens { get; init; }
    public long CachedInputTokens { get; init; }
    public long OutputTokens { get; init; }
    public long ReasoningOutputTokens { get; init; }
    public long TotalTokens { get; init; }
    public bool TokenUsageAvailable { get; init; }
    public CrossSourceVerificationState TokenVerificationState { get; init; }
    /// <summary>
    /// Stays empty unless some session recorded token events; ResolveTokenModelUsages can also
    /// leave it empty when per-model data is inconsistent.
    /// </summary>
    public IReadOnlyList<TokenModelUsage> TokenModelUsages { get; init; } = Array.Empty<TokenModelUsage>();
    /// <summary>
    /// Null means "no rate", either because no session has token events or because input tokens
    /// total zero; 0.0 is a real measured rate.
    /// </summary>
    public double? CacheHitRate { get; init; }
    /// <summary>
    /// Empty string and zero tokens when the ledger is empty, because ResolveTopTokenSession falls
    /// back to a blank placeholder session.
    /// </summary>
    public string TopTokenSessionId { get; init; } = "";
    public long TopTokenSessionTokens { get; init; }
    public bool ProjectExists { get; init; }
    public int ProjectFileCount { get; init; }
    public int ProjectSourceFileCount { get; init; }
    public long ProjectSourceBytes { get; init; }
    public bool ProjectHasContextMap { get; init; }
    public bool ProjectHasFreshContextMap { get; init; }
    public bool ProjectCodeGraphAvailable { get; init; }
    public bool ProjectCodeGraphHasIndex { get; init; }
    public int ProjectHeavyDirectoryCount { get; init; }
    public int RepairSuggestionCount { get; init; }
    public string TopRepairSuggestionId { get; init; } = "";
    public string TopRepairSuggestionTitle { get; init; } = "";
    public string TopRepairSuggestionActionId { get; init; } = "";
    /// <summary>
    /// These three default to "Unknown" rather than empty, matching the fallback FromSnapshot uses
    /// when PlatformEnvironment is null.
    /// </summary>
    public string PlatformKind { get; init; } = "Unknown";
    public string PlatformMonitoringMode { get; init; } = "Unknown";
    public string PlatformDisplayName { get; init; } = "Unknown";
    public bool PlatformIsWsl { get; init; }
    public bool PlatformSupportsCodexDesktopHost { get; init; }
    public bool PlatformSupportsProcessEnumeration { get; init; }
    public bool PlatformSupportsRepairExecution { get; init; }
    public string PlatformOperatorGuidance { get; init; } = "";
    public string PlatformCodexHomePath { get; init; } = "";
    public string PlatformCodexSessionsPath { get; init; } = "";
    public int PlatformCodexAppDataCandidateCount { get; init; }
    public string PlatformConfigPath { get; init; } = "";
    public string PlatformSnapshotHistoryPath { get; init; } = "";
    public string PlatformBomLightPath { get; init; } = "";
    public string WslHostBridgeState { get; init; } = "";
    public string WslHostBridgeDirectory { get; init; } = "";
    public string WslHostBridgeHostPlatformKind { get; init; } = "";
    public string WslHostBridgeHostMonitoringMode { get; init; } = "";
    public string WslHostBridgeHostSnapshotId { get; init; } = "";
    public string WslHostBridgeHostOverallStatus { get; init; } = "";
    public int WslHostBridgeHostCollectorCount { get; init; }
    public int WslHostBridgeHostFindingCount { get; init; }
    public string WslHostBridgeTargetId { get; init; } = "";
    public bool WslHostBridgeSupportsDryRunRepair { get; init; }
    public bool WslHostBridgeSupportsVisibleDelivery { get; init; }
    public int ProbeRegistryCount { get; init; }
    public int ProbeRegistryActiveCount { get; init; }
    public int ProbeRegistryOwnerApprovalRequiredCount { get; init; }
    public int DataConfidenceSignalCount { get; init; }
    public int DataConfidenceExactCount { get; init; }
    public int DataConfidenceObservedCount { get; init; }
    public int DataConfidenceInferredCount { get; init; }
    public int DataConfidenceMissingCount { get; init; }
    public string TopDataConfidenceSignalId { get; init; } = "";
    public string TopDataConfidenceLevel { get; init; } = "";

    /// <summary>
    /// SessionLedger, Findings, CollectorResults, RepairSuggestions, TokenLedger and TokenTrend are
    /// dereferenced without null checks, so the snapshot must supply them. ProjectPressure,
    /// PlatformEnvironment, WslHostBridge, ProbeRegistry and DataConfidence may be null. Long sums
    /// use LINQ's checked arithmetic and throw OverflowException on overflow.
    /// </summary>
    public static SnapshotHistoryEntry FromSnapshot(EvidenceSnapshot snapshot, string overallStatus, string targetId)
    {
        var topTokenSession = ResolveTopTokenSession(snapshot.SessionLedger);
        var topRepairSuggestion = ResolveTopRepairSuggestion(snapshot.RepairSuggestions);
        var platform = snapshot.PlatformEnvironment;
        var wslHostBridge = snapshot.WslHostBridge;
        var topDataConfidenceSignal = ResolveTopDataConfidenceSignal(snapshot.DataConfidence?.Signals ?? Array.Empty<DataConfidenceSignal>());
        // A session counts as having usage only if it logged at least one token event; a session
        // with nonzero totals but zero events does not count.
        var tokenUsageAvailable = snapshot.SessionLedger.Any(session => session.TokenEventCount > 0);
        var totalInputTokens = snapshot.SessionLedger.Sum(session => session.TotalUsage.InputTokens);
        return new SnapshotHistoryEntry(
            snapshot.SnapshotId,
            snapshot.CreatedAt,
            snapshot.CollectMode,
            overallStatus,
            snapshot.Findings.Length,
            snapshot.CollectorResults.Length,
            targetId)
        {
            IssueText = ResolveIssueText(snapshot.Findings),
            TokenSessionCount = snapshot.SessionLedger.Length,
            TokenSessionsWithUsageCount = snapshot.SessionLedger.Count(session => session.TokenEventCount > 0),
            InputTokens = snapshot.SessionLedger.Sum(session => session.TotalUsage.InputTokens),
            CachedInputTokens = snapshot.SessionLedger.Sum(session => session.TotalUsage.CachedInputTokens),
            OutputTokens = snapshot.SessionLedger.Sum(session => session.TotalUsage.OutputTokens),
            ReasoningOutputTokens = snapshot.SessionLedger.Sum(session => session.TotalUsage.ReasoningOutputTokens),
            TotalTokens = snapshot.SessionLedger.Sum(session => session.TotalUsage.TotalTokens),
            TokenUsageAvailable = tokenUsageAvailable,
            TokenVerificationState = ResolveTokenVerificationState(snapshot, tokenUsageAvailable),
            TokenModelUsages = tokenUsageAvailable ? ResolveTokenModelUsages(snapshot) : Array.Empty<TokenModelUsage>(),
            CacheHitRate = tokenUsageAvailable && totalInputTokens > 0
                ? snapshot.SessionLedger.Sum(session => session.TotalUsage.CachedInputTokens) / (double)totalInputTokens
                : null,
            TopTokenSessionId = topTokenSession.SessionId,
            TopTokenSessionTokens = topTokenSession.TotalUsage.TotalTokens,
            ProjectExists = snapshot.ProjectPressure?.Exists ?? false,
            ProjectFileCount = snapshot.ProjectPressure?.FileCount ?? 0,
            ProjectSourceFileCount = snapshot.ProjectPressure?.SourceFileCount ?? 0,
            ProjectSourceBytes = snapshot.ProjectPressure?.SourceBytes ?? 0,
            ProjectHasContextMap = snapshot.ProjectPressure?.HasContextMap ?? false,
            ProjectHasFreshContextMap = snapshot.ProjectPressure?.HasFreshContextMap ?? false,
            ProjectCodeGraphAvailable = snapshot.ProjectPressure?.CodeGraph.IsAvailable ?? false,
            ProjectCodeGraphHasIndex = snapshot.ProjectPressure?.CodeGraph.HasProjectIndex ?? false,
            ProjectHeavyDirectoryCount = snapshot.ProjectPressure?.HeavyDirectories.Count ?? 0,
            RepairSuggestionCount = snapshot.RepairSuggestions.Length,
            TopRepairSuggestionId = topRepairSuggestion?.SuggestionId ?? "",
            TopRepairSuggestionTitle = topRepairSuggestion?.Title ?? "",
            TopRepairSuggestionActionId = topRepairSuggestion?.ActionId ?? "",
            PlatformKind = platform?.Kind ?? "Unknown",
            PlatformMonitoringMode = platform?.MonitoringMode ?? "Unknown",
            PlatformDisplayName = platform?.DisplayName ?? "Unknown",
            PlatformIsWsl = platform?.IsWsl ?? false,
            PlatformSupportsCodexDesktopHost = platform?.SupportsCodexDesktopHost ?? false,
            PlatformSupportsProcessEnumeration = platform?.SupportsProcessEnumeration ?? false,
            PlatformSupportsRepairExecution = platform?.SupportsRepairExecution ?? false,
            PlatformOperatorGuidance = platform?.OperatorGuidance ?? "",
            PlatformCodexHomePath = platform?.CodexHomePath ?? "",
            PlatformCodexSessionsPath = platform?.CodexSessionsPath ?? "",
            PlatformCodexAppDataCandidateCount = platform?.CodexAppDataCandidates.Count ?? 0,
            PlatformConfigPath = platform?.ConfigPath ?? "",
            PlatformSnapshotHistoryPath = platform?.SnapshotHistoryPath ?? "",
            PlatformBomLightPath = platform?.BomLightPath ?? "",
            WslHostBridgeState = wslHostBridge?.State ?? "",
            WslHostBridgeDirectory = wslHostBridge?.BridgeDirectory ?? "",
            WslHostBridgeHostPlatformKind = wslHostBridge?.HostPlatformKind ?? "",
            WslHostBridgeHostMonitoringMode = wslHostBridge?.HostMonitoringMode ?? "",
            WslHostBridgeHostSnapshotId = wslHostBridge?.HostSnapshotId ?? "",
            WslHostBridgeHostOverallStatus = wslHostBridge?.HostOverallStatus ?? "",
            WslHostBridgeHostCollectorCount = wslHostBridge?.HostCollectorCount ?? 0,
            WslHostBridgeHostFindingCount = wslHostBridge?.HostFindingCount ?? 0,
            WslHostBridgeTargetId = wslHostBridge?.TargetId ?? "",
            WslHostBridgeSupportsDryRunRepair = wslHostBridge?.SupportsDryRunRepair ?? false,
            WslHostBridgeSupportsVisibleDelivery = wslHostBridge?.SupportsVisibleDelivery ?? false,
            ProbeRegistryCount = snapshot.ProbeRegistry?.Probes.Count ?? 0,
            ProbeRegistryActiveCount = snapshot.ProbeRegistry?.ActiveProbeCount ?? 0,
            ProbeRegistryOwnerApprovalRequiredCount = snapshot.ProbeRegistry?.OwnerApprovalRequiredCount ?? 0,
            DataConfidenceSignalCount = snapshot.DataConfidence?.SignalCount ?? 0,
            DataConfidenceExactCount = snapshot.DataConfidence?.ExactCount ?? 0,
            DataConfidenceObservedCount = snapshot.DataConfidence?.ObservedCount ?? 0,
            DataConfidenceInferredCount = snapshot.DataConfidence?.InferredCount ?? 0,
            DataConfidenceMissingCount = snapshot.DataConfidence?.MissingCount ?? 0,
            TopDataConfidenceSignalId = topDataConfidenceSignal?.SignalId ?? "",
            TopDataConfidenceLevel = topDataConfidenceSignal?.Confidence ?? ""
        };
    }

    /// <summary>
    /// Picks the session with the most total tokens. OrderByDescending is stable, so on a tie the
    /// earliest session in ledger order wins.
    /// </summary>
    private static SessionLedgerEntry ResolveTopTokenSession(IReadOnlyList<SessionLedgerEntry> sessions)
    {
        // On an empty ledger, the placeholder with blank ids and TokenUsage.Zero keeps the caller
        // free of null checks.
        return sessions
            .OrderByDescending(session => session.TotalUsage.TotalTokens)
            .FirstOrDefault()
            ?? new SessionLedgerEntry("", "", null, null, 0, 0, TokenUsage.Zero, TokenUsage.Zero, TokenUsageConfidence.Unknown, null, null);
    }

    /// <summary>
    /// Returns Unknown whenever no usage was recorded, whatever the trend says.
    /// </summary>
    private static CrossSourceVerificationState ResolveTokenVerificationState(EvidenceSnapshot snapshot, bool tokenUsageAvailable)
    {
        if (!tokenUsageAvailable)
        {
            return CrossSourceVerificationState.Unknown;
        }

        // When usage exists but the trend could not verify it, the state is raised to Partial, so
        // a history row with real token numbers never reads Unknown.
        return snapshot.TokenTrend.VerificationState == CrossSourceVerificationState.Unknown
            ? CrossSourceVerificationState.Partial
            : snapshot.TokenTrend.VerificationState;
    }

    /// <summary>
    /// Builds a per-model breakdown only when the token ledger looks complete, with one entry per
    /// counted event. Otherwise it either gives up or reports one unattributed total.
    /// </summary>
    private static IReadOnlyList<TokenModelUsage> ResolveTokenModelUsages(EvidenceSnapshot snapshot)
    {
        // Example: sessions with 3 and 2 token events give expectedCount 5. The per-entry ledger
        // is trusted only if it holds exactly 5 entries.
        var expectedCount = snapshot.SessionLedger.Sum(session => session.TokenEventCount);
        if (expectedCount > 0 && snapshot.TokenLedger.Length == expectedCount)
        {
            // Model names are trimmed and grouped case-insensitively, so "abc" and " ABC " merge,
            // and the group key keeps the first spelling met. A blank model becomes the empty key
            // and is reported as a null Model. Results are ordered by total tokens descending,
            // then by name, for a stable order.
            return snapshot.TokenLedger
                .GroupBy(entry => NormalizeModel(entry.Model), StringComparer.OrdinalIgnoreCase)
                .Select(group => new TokenModelUsage(
                    group.Key.Length == 0 ? null : group.Key,
                    group.Select(entry => entry.DeltaUsage).Aggregate(TokenUsage.Zero, TokenUsage.Add)))
                .OrderByDescending(item => item.Usage.TotalTokens)
                .ThenBy(item => item.Model ?? "", StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        // The ledger cannot be matched to the events here. If any session names a model, a single
        // unattributed total would hide that, so no breakdown is returned.
        if (snapshot.SessionLedger.Any(session => !string.IsNullOrWhiteSpace(session.Model)))
        {
            return Array.Empty<TokenModelUsage>();
        }

        // No session names a model, so the sessions with events are summed into one entry with a
        // null Model. Because callers only reach this when some session has events, the result has
        // exactly one element.
        return snapshot.SessionLedger
            .Where(session => session.TokenEventCount > 0)
            .GroupBy(_ => "")
            .Select(group => new TokenModelUsage(
                null,
                group.Select(session => session.TotalUsage).Aggregate(TokenUsage.Zero, TokenUsage.Add)))
            .ToArray();
    }

    /// <summary>
    /// Null, empty and whitespace-only names all collapse to "", which is the key later mapped to a
    /// null Model.
    /// </summary>
    private static string NormalizeModel(string model)
    {
        return string.IsNullOrWhiteSpace(model) ? "" : model.Trim();
    }

    /// <summary>
    /// Returns the highest Priority, with ties going to the earliest in list order. It returns null
    /// for an empty list, which FromSnapshot turns into empty strings.
    /// </summary>
    private static RepairSuggestion? ResolveTopRepairSuggestion(IReadOnlyList<RepairSuggestion> suggestions)
    {
        return suggestions
            .OrderByDescending(suggestion => suggestion.Priority)
            .FirstOrDefault();
    }

    /// <summary>
    /// Prefers the strongest confidence level: Exact, then Observed, Inferred and Missing. Any
    /// other label, including a different letter case, since the switch is case-sensitive, ranks
    /// last. Ties are broken by SignalId, ignoring case, so the pick does not depend on input
    /// order.
    /// </summary>
    private static DataConfidenceSignal? ResolveTopDataConfidenceSignal(IReadOnlyList<DataConfidenceSignal> signals)
    {
        return signals
            .OrderBy(signal => signal.Confidence switch
            {
                "Exact" => 0,
                "Observed" => 1,
                "Inferred" => 2,
                "Missing" => 3,
                _ => 4
            })
            .ThenBy(signal => signal.SignalId, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault();
    }

    /// <summary>
    /// Findings are assumed ordered by importance, because only the first one is summarised.
    /// </summary>
    private static string ResolveIssueText(IReadOnlyList<Finding> findings)
    {
        if (findings.Count == 0)
        {
            return "运行正常";
        }

        var firstFinding = findings[0];
        // Three known finding ids map to fixed labels. Any other id uses the finding's own Title,
        // and a blank title falls back to a generic attention label.
        return firstFinding.FindingId switch
        {
            "F_SESSION_BLOAT" => "会话文件过大",
            "F_ORPHAN_APP_SERVER" => "孤儿服务进程",
            "F_CACHE_PRESSURE" => "缓存占用偏高",
            _ => string.IsNullOrWhiteSpace(firstFinding.Title) ? "需要关注" : firstFinding.Title
        };
    }
}
