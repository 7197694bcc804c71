/*
 * Turns a language choice or a data-period choice into a saved config change, and builds the
 * console's summary view models. Most summaries have two builders: one reads a live
 * EvidenceSnapshot, and the other reads the flattened columns of a stored SnapshotHistoryEntry.
 * History-based trend deltas and placeholder collector and finding rows are rebuilt from the
 * counts stored in those entries. The BoM dry-run send validates the round, package, policy and
 * sender in order before posting, reporting each stage through BomDryRunSendStatus. When BoM
 * accepts the request, the send records the handoff fields and raises the notifications that
 * depend on them.
 */
using System.ComponentModel;
using CodexWatchdog.Core;
using CodexWatchdog.Storage;

namespace CodexWatchdog.App.ViewModels;

public sealed partial class HealthConsoleViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Normalizes before comparing, so two spellings of the same preference count as no change and
    /// cause no config write or notification. After storing, it raises a change for every property
    /// whose text depends on the language. A new localized property must be added to this list, or
    /// it keeps its old text until something else refreshes it.
    /// </summary>
    private void SelectLanguage(string preference)
    {
        var normalized = LocalizationPreference.Normalize(preference);
        if (_languagePreference == normalized)
        {
            return;
        }

        _languagePreference = normalized;
        // Persists before notifying, so the saved config already holds the new value while
        // bindings refresh.
        PersistLanguagePreference(normalized);
        OnPropertyChanged(nameof(LanguagePreference));
        OnPropertyChanged(nameof(ResolvedLanguage));
        OnPropertyChanged(nameof(Ui));
        OnPropertyChanged(nameof(AccountActionText));
        OnPropertyChanged(nameof(LanguagePreferenceText));
        OnPropertyChanged(nameof(LanguageResolvedText));
        OnPropertyChanged(nameof(ConsoleTitle));
        OnPropertyChanged(nameof(WidgetStatusLabel));
        OnPropertyChanged(nameof(WidgetStatusText));
        OnPropertyChanged(nameof(WidgetFindingsText));
        OnPropertyChanged(nameof(FindingsSummaryText));
        OnPropertyChanged(nameof(WidgetIssueText));
        OnPropertyChanged(nameof(WidgetIssueDetailText));
        OnPropertyChanged(nameof(WidgetIssueCompactDetailText));
        OnPropertyChanged(nameof(WidgetBomText));
        OnPropertyChanged(nameof(WidgetBomLabel));
        OnPropertyChanged(nameof(WidgetGateText));
        OnPropertyChanged(nameof(WidgetGateLabel));
        OnPropertyChanged(nameof(WidgetVoiceInputTooltipText));
        OnPropertyChanged(nameof(WidgetVoiceInputOverviewText));
        OnPropertyChanged(nameof(VoiceInputCompatibilityText));
        OnPropertyChanged(nameof(VoiceInputSaveStatusText));
        OnPropertyChanged(nameof(VoiceInputRuntimeStatusText));
        OnPropertyChanged(nameof(WidgetTokenMeterHint));
        OnPropertyChanged(nameof(WidgetDualLedgerDeltaText));
        OnPropertyChanged(nameof(WidgetCodexConfidenceText));
        OnPropertyChanged(nameof(WidgetLiveConfidenceText));
        OnPropertyChanged(nameof(UpdatedText));
        OnPropertyChanged(nameof(BomLightStatusText));
        OnPropertyChanged(nameof(BomLightStatusLabel));
        OnPropertyChanged(nameof(LowTokenHandoffStatusText));
        OnPropertyChanged(nameof(BuiltInOptimizeStatusText));
        OnPropertyChanged(nameof(BuiltInOptimizeDetailText));
        OnPropertyChanged(nameof(BuiltInOptimizeResultTitleText));
        OnPropertyChanged(nameof(BuiltInOptimizeResultDetailText));
        // Compact tool bench properties are raised through their own helper rather than listed
        // here.
        NotifyCompactToolBenchChanged();
    }

    /// <summary>
    /// With no config path the preference stays in memory only. Otherwise it does a
    /// read-modify-write: load or create the file, copy the record with only Language replaced so
    /// other settings survive, then save. It normalizes again so that any direct caller also stores
    /// the canonical form.
    /// </summary>
    private void PersistLanguagePreference(string preference)
    {
        if (string.IsNullOrWhiteSpace(_configPath))
        {
            return;
        }

        var config = ConfigStore.LoadOrCreate(_configPath);
        config = config with
        {
            Language = LocalizationPreference.Normalize(preference)
        };
        ConfigStore.Save(_configPath, config);
    }

    /// <summary>
    /// Same read-modify-write as the language save, except the change goes into the nested Ui
    /// record and every other Ui setting is carried over by the nested with-copy.
    /// </summary>
    private void PersistMonitoringDataPeriod(MonitoringDataPeriod period)
    {
        if (string.IsNullOrWhiteSpace(_configPath))
        {
            return;
        }

        var config = ConfigStore.LoadOrCreate(_configPath);
        config = config with
        {
            Ui = config.Ui with
            {
                ForegroundDataPeriod = FormatConfigPeriod(period)
            }
        };
        ConfigStore.Save(_configPath, config);
    }

    /// <summary>
    /// Stores the enum's name in lower case with invariant culture, so the saved text does not
    /// depend on the user's locale.
    /// </summary>
    private static string FormatConfigPeriod(MonitoringDataPeriod period)
    {
        return period.ToString().ToLowerInvariant();
    }

    /// <summary>
    /// Returns the shared Empty summary when the snapshot has no project pressure section. The list
    /// of heavy directories is reduced to its count.
    /// </summary>
    private static ProjectPressureSummaryViewModel CreateProjectPressureSummary(EvidenceSnapshot snapshot)
    {
        var evidence = snapshot.ProjectPressure;
        if (evidence is null)
        {
            return ProjectPressureSummaryViewModel.Empty;
        }

        return new ProjectPressureSummaryViewModel(
            evidence.Exists,
            evidence.FileCount,
            evidence.SourceFileCount,
            evidence.SourceBytes,
            evidence.HasContextMap,
            evidence.HasFreshContextMap,
            evidence.CodeGraph.IsAvailable,
            evidence.CodeGraph.HasProjectIndex,
            evidence.HeavyDirectories.Count);
    }

    /// <summary>
    /// History entries keep only flattened columns, so there is no null check here and the result
    /// is never the Empty instance.
    /// </summary>
    private static ProjectPressureSummaryViewModel CreateProjectPressureSummary(SnapshotHistoryEntry entry)
    {
        return new ProjectPressureSummaryViewModel(
            entry.ProjectExists,
            entry.ProjectFileCount,
            entry.ProjectSourceFileCount,
            entry.ProjectSourceBytes,
            entry.ProjectHasContextMap,
            entry.ProjectHasFreshContextMap,
            entry.ProjectCodeGraphAvailable,
            entry.ProjectCodeGraphHasIndex,
            entry.ProjectHeavyDirectoryCount);
    }

    /// <summary>
    /// Returns Empty when the snapshot lacks a platform section. The AppData candidate list is
    /// reduced to its count, matching what a history entry can store.
    /// </summary>
    private static PlatformEnvironmentSummaryViewModel CreatePlatformEnvironmentSummary(EvidenceSnapshot snapshot)
    {
        var evidence = snapshot.PlatformEnvironment;
        if (evidence is null)
        {
            return PlatformEnvironmentSummaryViewModel.Empty;
        }

        return new PlatformEnvironmentSummaryViewModel(
            evidence.Kind,
            evidence.MonitoringMode,
            evidence.DisplayName,
            evidence.IsWsl,
            evidence.SupportsCodexDesktopHost,
            evidence.SupportsProcessEnumeration,
            evidence.SupportsRepairExecution,
            evidence.OperatorGuidance,
            evidence.CodexHomePath,
            evidence.CodexSessionsPath,
            evidence.CodexAppDataCandidates.Count,
            evidence.ConfigPath,
            evidence.SnapshotHistoryPath,
            evidence.BomLightPath);
    }

    /// <summary>
    /// Rebuilds the platform summary from the Platform-prefixed history columns, field for field in
    /// the same order as the live overload.
    /// </summary>
    private static PlatformEnvironmentSummaryViewModel CreatePlatformEnvironmentSummary(SnapshotHistoryEntry entry)
    {
        return new PlatformEnvironmentSummaryViewModel(
            entry.PlatformKind,
            entry.PlatformMonitoringMode,
            entry.PlatformDisplayName,
            entry.PlatformIsWsl,
            entry.PlatformSupportsCodexDesktopHost,
            entry.PlatformSupportsProcessEnumeration,
            entry.PlatformSupportsRepairExecution,
            entry.PlatformOperatorGuidance,
            entry.PlatformCodexHomePath,
            entry.PlatformCodexSessionsPath,
            entry.PlatformCodexAppDataCandidateCount,
            entry.PlatformConfigPath,
            entry.PlatformSnapshotHistoryPath,
            entry.PlatformBomLightPath);
    }

    /// <summary>
    /// Returns Empty when there is no bridge section. Otherwise it copies the bridge's state, host
    /// status counts and delivery capabilities as they are.
    /// </summary>
    private static WslHostBridgeSummaryViewModel CreateWslHostBridgeSummary(EvidenceSnapshot snapshot)
    {
        var evidence = snapshot.WslHostBridge;
        if (evidence is null)
        {
            return WslHostBridgeSummaryViewModel.Empty;
        }

        return new WslHostBridgeSummaryViewModel(
            evidence.State,
            evidence.BridgeDirectory,
            evidence.HostPlatformKind,
            evidence.HostMonitoringMode,
            evidence.HostSnapshotId,
            evidence.HostOverallStatus,
            evidence.HostCollectorCount,
            evidence.HostFindingCount,
            evidence.TargetId,
            evidence.SupportsDryRunRepair,
            evidence.SupportsVisibleDelivery);
    }

    /// <summary>
    /// Rebuilds the bridge summary from the WslHostBridge-prefixed history columns in the same
    /// argument order as the live overload.
    /// </summary>
    private static WslHostBridgeSummaryViewModel CreateWslHostBridgeSummary(SnapshotHistoryEntry entry)
    {
        return new WslHostBridgeSummaryViewModel(
            entry.WslHostBridgeState,
            entry.WslHostBridgeDirectory,
            entry.WslHostBridgeHostPlatformKind,
            entry.WslHostBridgeHostMonitoringMode,
            entry.WslHostBridgeHostSnapshotId,
            entry.WslHostBridgeHostOverallStatus,
            entry.WslHostBridgeHostCollectorCount,
            entry.WslHostBridgeHostFindingCount,
            entry.WslHostBridgeTargetId,
            entry.WslHostBridgeSupportsDryRunRepair,
            entry.WslHostBridgeSupportsVisibleDelivery);
    }

    /// <summary>
    /// Projects every signal into a row view model. The "top" signal is simply the first in list
    /// order, not a ranked pick. With no signals, the top id and level both become empty strings.
    /// </summary>
    private static DataConfidenceSummaryViewModel CreateDataConfidenceSummary(EvidenceSnapshot snapshot)
    {
        var evidence = snapshot.DataConfidence;
        if (evidence is null)
        {
            return DataConfidenceSummaryViewModel.Empty;
        }

        var signals = evidence.Signals
            .Select(signal => new DataConfidenceSignalViewModel(
                signal.DisplayName,
                signal.Source,
                signal.Confidence,
                signal.CrossCheck,
                signal.PrivacyBoundary))
            .ToArray();
        var top = evidence.Signals.FirstOrDefault();

        return new DataConfidenceSummaryViewModel(
            evidence.SignalCount,
            evidence.ExactCount,
            evidence.ObservedCount,
            evidence.InferredCount,
            evidence.MissingCount,
            signals,
            top?.SignalId ?? "",
            top?.Confidence ?? "");
    }

    /// <summary>
    /// History keeps only aggregate counts and the top signal, so the per-signal list is always
    /// empty here.
    /// </summary>
    private static DataConfidenceSummaryViewModel CreateDataConfidenceSummary(SnapshotHistoryEntry entry)
    {
        return new DataConfidenceSummaryViewModel(
            entry.DataConfidenceSignalCount,
            entry.DataConfidenceExactCount,
            entry.DataConfidenceObservedCount,
            entry.DataConfidenceInferredCount,
            entry.DataConfidenceMissingCount,
            Array.Empty<DataConfidenceSignalViewModel>(),
            entry.TopDataConfidenceSignalId,
            entry.TopDataConfidenceLevel);
    }

    /// <summary>
    /// The last flag is true when the source patch manifest probe is missing from the registry or
    /// is not available by default. It is false only when that probe exists and is on by default.
    /// </summary>
    private static ProbeRegistrySummaryViewModel CreateProbeRegistrySummary(EvidenceSnapshot snapshot)
    {
        var evidence = snapshot.ProbeRegistry;
        if (evidence is null)
        {
            return ProbeRegistrySummaryViewModel.Empty;
        }

        var sourcePatch = evidence.Probes.FirstOrDefault(probe => probe.ProbeId == "codex.source_patch_manifest");
        return new ProbeRegistrySummaryViewModel(
            evidence.Probes.Count,
            evidence.ActiveProbeCount,
            evidence.OwnerApprovalRequiredCount,
            sourcePatch is null || !sourcePatch.IsAvailableByDefault);
    }

    /// <summary>
    /// History does not record the source patch probe, so the flag is always passed as true.
    /// </summary>
    private static ProbeRegistrySummaryViewModel CreateProbeRegistrySummary(SnapshotHistoryEntry entry)
    {
        return new ProbeRegistrySummaryViewModel(
            entry.ProbeRegistryCount,
            entry.ProbeRegistryActiveCount,
            entry.ProbeRegistryOwnerApprovalRequiredCount,
            true);
    }

    /// <summary>
    /// Picks the highest-priority suggestion. Because OrderByDescending is stable, ties go to the
    /// one listed first. With no suggestions, the title and action id are empty strings and the
    /// count is 0.
    /// </summary>
    private static RepairSuggestionSummaryViewModel CreateRepairSuggestionSummary(EvidenceSnapshot snapshot)
    {
        var top = snapshot.RepairSuggestions.OrderByDescending(suggestion => suggestion.Priority).FirstOrDefault();
        return new RepairSuggestionSummaryViewModel(
            snapshot.RepairSuggestions.Length,
            top?.Title ?? "",
            top?.ActionId ?? "");
    }

    /// <summary>
    /// Returns Empty when there is no resume section. Thread counts from the SQLite and JSONL sides
    /// are each shown as a top-three provider string. The missing-provider total sums all
    /// unconfigured providers, even those beyond the three shown.
    /// </summary>
    private static SessionResumeSummaryViewModel CreateSessionResumeSummary(EvidenceSnapshot snapshot)
    {
        var evidence = snapshot.SessionResume;
        if (evidence is null)
        {
            return SessionResumeSummaryViewModel.Empty;
        }

        var missingSqliteProviders = ResolveMissingSqliteProviders(evidence, snapshot.CodexConfiguration);
        return new SessionResumeSummaryViewModel(
            evidence.Exists,
            evidence.HasStateDatabase,
            evidence.SqliteThreadCount,
            FormatProviderCounts(evidence.SqliteProviderCounts),
            evidence.JsonlSessionMetaCount,
            FormatProviderCounts(evidence.JsonlProviderCounts),
            missingSqliteProviders.Sum(provider => provider.ThreadCount),
            FormatProviderCounts(missingSqliteProviders),
            evidence.Warnings.Count);
    }

    /// <summary>
    /// Finds providers that appear in the SQLite thread index but are not configured. Configured
    /// names are matched case-insensitively, and the default provider counts as configured. With no
    /// configuration, or with no configured names at all, it returns nothing, so every indexed
    /// provider is not flagged as missing. The "(empty)" bucket is never reported. Example:
    /// configured {openai}, SQLite counts OpenAI 5, azure 3 and (empty) 2 give [azure 3].
    /// </summary>
    private static IReadOnlyList<ProviderIndexCount> ResolveMissingSqliteProviders(
        CodexSessionResumeEvidence evidence,
        CodexConfigurationEvidence? configuration)
    {
        if (configuration is null)
        {
            return Array.Empty<ProviderIndexCount>();
        }

        var configured = new HashSet<string>(configuration.ModelProviderNames, StringComparer.OrdinalIgnoreCase);
        if (!string.IsNullOrWhiteSpace(configuration.DefaultModelProvider))
        {
            configured.Add(configuration.DefaultModelProvider);
        }

        if (configured.Count == 0)
        {
            return Array.Empty<ProviderIndexCount>();
        }

        return evidence.SqliteProviderCounts
            .Where(provider =>
                !string.Equals(provider.Provider, "(empty)", StringComparison.OrdinalIgnoreCase) &&
                !configured.Contains(provider.Provider))
            .OrderByDescending(provider => provider.ThreadCount)
            .ThenBy(provider => provider.Provider, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Sorts by thread count descending, breaks ties by name ignoring case, keeps three and formats
    /// counts with N0 in the current culture. Example: a 1200, d 5, c 40, b 40 gives "a 1,200, b
    /// 40, c 40" in an English culture. An empty list gives the fixed text "No provider data".
    /// </summary>
    private static string FormatProviderCounts(IReadOnlyList<ProviderIndexCount> providers)
    {
        return providers.Count == 0
            ? "No provider data"
            : string.Join(", ", providers
                .OrderByDescending(provider => provider.ThreadCount)
                .ThenBy(provider => provider.Provider, StringComparer.OrdinalIgnoreCase)
                .Take(3)
                .Select(provider => $"{provider.Provider} {provider.ThreadCount:N0}"));
    }

    /// <summary>
    /// Copies the stored count, top title and top action id directly, since the ranking was already
    /// done when the entry was written.
    /// </summary>
    private static RepairSuggestionSummaryViewModel CreateRepairSuggestionSummary(SnapshotHistoryEntry entry)
    {
        return new RepairSuggestionSummaryViewModel(
            entry.RepairSuggestionCount,
            entry.TopRepairSuggestionTitle,
            entry.TopRepairSuggestionActionId);
    }

    /// <summary>
    /// The window is newest first, so its last element is the oldest snapshot. Average burn spreads
    /// the token growth over the gaps between snapshots. Example: 4 entries with latest at 1000
    /// tokens and oldest at 400 give (1000 - 400) / 3 = 200. Single-step deltas always use latest
    /// itself, not window[0].
    /// </summary>
    private static TrendDeltaSummaryViewModel CreateTrendDeltaSummary(
        SnapshotHistoryEntry latest,
        SnapshotHistoryEntry? previous,
        IReadOnlyList<SnapshotHistoryEntry> historyWindow)
    {
        var window = ResolveTrendWindow(latest, previous, historyWindow);
        // Safe to index: ResolveTrendWindow always returns at least one entry.
        var oldest = window[^1];
        var segments = Math.Max(1, window.Length - 1);
        // One snapshot has no gap to divide by, so the burn is 0 rather than the full total.
        var averageTokenBurn = window.Length <= 1
            ? 0
            : (long)Math.Round((latest.TotalTokens - oldest.TotalTokens) / (double)segments);
        var sourceFileCountDelta = latest.ProjectSourceFileCount - oldest.ProjectSourceFileCount;
        var repairSuggestionSnapshots = window.Count(entry => entry.RepairSuggestionCount > 0);
        // When no explicit previous entry is given, the second-newest entry in the window stands
        // in for it.
        var localPrevious = previous ?? (window.Length > 1 ? window[1] : null);

        // With no earlier snapshot, the flag is false and the step deltas are 0, but the current
        // repair count and window statistics are still reported.
        if (localPrevious is null)
        {
            return new TrendDeltaSummaryViewModel(false, 0, 0, latest.RepairSuggestionCount, 0, window.Length, averageTokenBurn, sourceFileCountDelta, repairSuggestionSnapshots);
        }

        return new TrendDeltaSummaryViewModel(
            true,
            latest.TotalTokens - localPrevious.TotalTokens,
            latest.ProjectSourceFileCount - localPrevious.ProjectSourceFileCount,
            latest.RepairSuggestionCount,
            latest.RepairSuggestionCount - localPrevious.RepairSuggestionCount,
            window.Length,
            averageTokenBurn,
            sourceFileCountDelta,
            repairSuggestionSnapshots);
    }

    /// <summary>
    /// Prefers the supplied history, keeping the 10 most recent entries by CreatedAt with the
    /// newest first. Without history, it falls back to latest alone or latest followed by previous,
    /// which keeps the same newest-first order.
    /// </summary>
    private static SnapshotHistoryEntry[] ResolveTrendWindow(
        SnapshotHistoryEntry latest,
        SnapshotHistoryEntry? previous,
        IReadOnlyList<SnapshotHistoryEntry> historyWindow)
    {
        if (historyWindow is not null && historyWindow.Count > 0)
        {
            return historyWindow
                .OrderByDescending(entry => entry.CreatedAt)
                .Take(10)
                .ToArray();
        }

        return previous is null
            ? new[] { latest }
            : new[] { latest, previous };
    }

    /// <summary>
    /// History stores only how many collectors ran, so rows are rebuilt by position from a fixed id
    /// list. Each row is marked Healthy, stamped with the entry's time and sourced as "history".
    /// Positions past the list get numbered ids. Example: index 12 becomes codex.collector.13.
    /// </summary>
    private static IReadOnlyList<CollectorRowViewModel> CreateHistoryCollectorRows(SnapshotHistoryEntry entry)
    {
        if (entry.CollectorCount <= 0)
        {
            return Array.Empty<CollectorRowViewModel>();
        }

        var knownCollectors = new[]
        {
            "platform.environment",
            "wsl.host_bridge",
            "codex.home",
            "codex.configuration",
            "codex.session_ledger",
            "codex.session_events",
            "codex.session_resume",
            "codex.processes",
            "codex.appdata.storage",
            "codex.operational_diagnostics",
            "codex.probe_registry",
            "project.pressure"
        };

        return Enumerable.Range(0, entry.CollectorCount)
            .Select(index =>
            {
                var collectorId = index < knownCollectors.Length
                    ? knownCollectors[index]
                    : $"codex.collector.{index + 1}";
                return new CollectorRowViewModel(
                    collectorId,
                    ResolveCollectorScope(collectorId),
                    "Healthy",
                    entry.CreatedAt.ToString("HH:mm:ss"),
                    "history");
            })
            .ToArray();
    }

    /// <summary>
    /// History keeps only a finding count, the overall status and the issue text, so rows are
    /// rebuilt from these. The first row summarizes and uses the issue text, or a fixed fallback
    /// when it is blank. Each remaining row is a placeholder. Example: FindingCount 3 gives
    /// F_HISTORY_SUMMARY, F_HISTORY_02 and F_HISTORY_03, all with the same severity.
    /// </summary>
    private static IReadOnlyList<FindingRowViewModel> CreateHistoryFindingRows(SnapshotHistoryEntry entry)
    {
        if (entry.FindingCount <= 0)
        {
            return Array.Empty<FindingRowViewModel>();
        }

        // Matching is exact and case-sensitive, so any status other than "CRITICAL" or "WARN" maps
        // to Info.
        var severity = entry.OverallStatus switch
        {
            "CRITICAL" => "Critical",
            "WARN" => "Warning",
            _ => "Info"
        };
        var title = string.IsNullOrWhiteSpace(entry.IssueText) ? "需要关注" : entry.IssueText;
        var rows = new List<FindingRowViewModel>
        {
            new("F_HISTORY_SUMMARY", severity, title, "snapshot-history", "New")
        };

        for (var index = 1; index < entry.FindingCount; index++)
        {
            rows.Add(new FindingRowViewModel(
                $"F_HISTORY_{index + 1:00}",
                severity,
                "历史快照剩余问题",
                "snapshot-history",
                "New"));
        }

        return rows;
    }

    /// <summary>
    /// Runs its checks from cheapest to most costly and stops at the first failure, leaving the
    /// reason in BomDryRunSendStatus. Cancellation is not caught and propagates to the caller. Any
    /// other exception becomes a failure status instead of escaping.
    /// </summary>
    public async Task SendBomDryRunAsync(CancellationToken cancellationToken)
    {
        try
        {
            // An invalid round id stops the send before any package work or config read.
            if (!CwdTreatmentBoxProtocol.IsValidCorrelationId(BomRepairRoundId))
            {
                BomDryRunSendStatus = "Round id is invalid.";
                return;
            }

            BomDryRunSendStatus = "Preparing BoM package";
            // A false result ends the send before the config or policy is consulted.
            if (!EnsureBomRepairPackageReady())
            {
                return;
            }

            // With no config path, defaults are used instead of reading a file.
            var config = string.IsNullOrWhiteSpace(_configPath)
                ? WatchdogConfig.CreateDefault()
                : ConfigStore.LoadOrCreate(_configPath);
            // The policy is evaluated with no entitlement. A disallowed result shows the policy's
            // own reason.
            var policy = BomRepairPolicy.EvaluateDryRun(config, entitlement: null);
            if (!policy.Allowed)
            {
                BomDryRunSendStatus = policy.Reason;
                return;
            }

            // Checked after the policy, so a policy refusal is reported even when no sender
            // exists.
            if (_bomRepairSender is null)
            {
                BomDryRunSendStatus = "BoM dry-run sender is not configured.";
                return;
            }

            BomDryRunSendStatus = "Sending to BoM";
            // Sends the ids of the findings currently in the console, plus the recommended
            // treatment method ids, with the round id and package path.
            var result = await _bomRepairSender.SendDryRunAsync(
                config.BomLight.BaseUrl,
                BomRepairPackagePath,
                _bomRepairDate,
                BomRepairRoundId,
                Findings.Select(finding => finding.FindingId).ToArray(),
                ResolveRecommendedTreatmentMethods().Select(method => method.MethodId).ToArray(),
                cancellationToken);
            BomDryRunSendStatus = result.Accepted
                ? $"BoM accepted request for {result.TargetId} via cwd-treatment / round {result.RoundId}; delivery awaits a structured result."
                : $"BoM dry-run send failed ({result.StatusCode}): {result.Reason}";
            // Only an accepted response records handoff state. A failed send leaves any earlier
            // handoff fields unchanged. The widget issue and recommended-action texts are raised
            // too because they read these fields.
            if (result.Accepted)
            {
                _bomHandoffAccepted = true;
                _bomHandoffTargetId = result.TargetId;
                _bomHandoffRoundId = result.RoundId;
                _bomHandoffStatusCode = result.StatusCode;
                OnPropertyChanged(nameof(BomHandoffAccepted));
                OnPropertyChanged(nameof(BomHandoffTargetId));
                OnPropertyChanged(nameof(BomHandoffRoundId));
                OnPropertyChanged(nameof(BomHandoffStatusCodeText));
                OnPropertyChanged(nameof(WidgetIssueText));
                OnPropertyChanged(nameof(WidgetIssueDetailText));
                OnPropertyChanged(nameof(WidgetIssueCompactDetailText));
                OnPropertyChanged(nameof(RecommendedActionStatusText));
                OnPropertyChanged(nameof(RecommendedActionNextStepText));
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // The exception filter lets OperationCanceledException pass through, so cancellation
            // never shows up as a failure message.
            BomDryRunSendStatus = $"BoM dry-run send failed: {exception.Message}";
        }
    }
}
