/*
 * Builds `HealthConsoleViewModel` instances for five situations: a fixed design sample, a loading
 * placeholder, a load failure, a live evidence snapshot and a stored history entry. All five pass
 * their values to the same constructor. The snapshot path derives collector rows, finding rows,
 * token totals and per-model usage from raw session data. The history path reads totals that were
 * already aggregated when the entry was saved. The file also holds the low-token pack path, which
 * mirrors non-blank values into the repair package path and notifies every text that depends on
 * it, and the monitoring-period selection, which resolves a request against the available
 * summaries, persists it and refreshes the widget texts.
 */
using System.ComponentModel;
using System.IO;
using CodexWatchdog.Core;
using CodexWatchdog.Integrations.BomLight;
using CodexWatchdog.Platform.Windows;
using CodexWatchdog.Storage;

namespace CodexWatchdog.App.ViewModels;

public sealed partial class HealthConsoleViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Setting a new non-blank path also copies it into `BomRepairPackagePath`. A blank or null
    /// value updates only this field and leaves the repair package path as it was.
    /// </summary>
    public string LowTokenProjectPackPath
    {
        get => _lowTokenProjectPackPath;
        set
        {
            // String equality compares by value, so assigning the same text again returns here and
            // raises no change events.
            if (_lowTokenProjectPackPath == value)
            {
                return;
            }

            _lowTokenProjectPackPath = value;
            // Without this guard, clearing the pack path would also wipe the repair package path.
            if (!string.IsNullOrWhiteSpace(value))
            {
                BomRepairPackagePath = value;
            }

            // The properties named below are computed from this path and have no backing fields of
            // their own. A new property that reads the path must be added to this list, or bound
            // views keep showing stale text.
            OnPropertyChanged(nameof(LowTokenProjectPackPath));
            OnPropertyChanged(nameof(LowTokenHandoffReady));
            OnPropertyChanged(nameof(LowTokenHandoffStatusText));
            OnPropertyChanged(nameof(WidgetIssueText));
            OnPropertyChanged(nameof(WidgetIssueDetailText));
            OnPropertyChanged(nameof(WidgetIssueCompactDetailText));
            OnPropertyChanged(nameof(RecommendedActionStatusText));
            OnPropertyChanged(nameof(RecommendedActionOutputPathText));
            OnPropertyChanged(nameof(RecommendedActionNextStepText));
        }
    }

    /// <summary>
    /// Checks the file system on every read, so the result can change without the setter running,
    /// for example when the pack file is deleted. Bindings only re-read it when a change
    /// notification is raised.
    /// </summary>
    public bool LowTokenHandoffReady =>
        !string.IsNullOrWhiteSpace(LowTokenProjectPackPath) &&
        File.Exists(LowTokenProjectPackPath);

    /// <summary>
    /// Only the exact resolved language "zh" selects the Chinese text. Any other value falls back
    /// to English.
    /// </summary>
    public string LowTokenHandoffStatusText =>
        LowTokenHandoffReady
            ? (ResolvedLanguage == "zh" ? "低 Token 包已就绪" : "Low-token pack ready")
            : (ResolvedLanguage == "zh" ? "先构建低 Token 包" : "Build a low-token pack first");

    /// <summary>
    /// Builds a fully populated instance with fixed values and no services: the config path, repair
    /// sender and repair date are all null, and the base URL comes from default config. The finding
    /// count is a separate constant and matches the three finding rows below only because both are
    /// written by hand.
    /// </summary>
    public static HealthConsoleViewModel CreateDesignSample()
    {
        const string overallStatus = "CRITICAL";
        const int findingCount = 3;
        const string bomStatus = "Connected";
        const string bomTargetId = "CWd-20260526";
        const bool bomRepairChatEnabled = true;
        const string snapshotId = "SNAP-20260526-102348";
        const string scanTime = "10:23:48 AM";
        var collectors = new[]
        {
            new CollectorRowViewModel(
                "codex.home",
                "User Home",
                "Healthy",
                "10:23:42 AM",
                "6.1s"),
            new CollectorRowViewModel(
                "codex.processes",
                "System Processes",
                "Healthy",
                "10:23:44 AM",
                "4.8s"),
            new CollectorRowViewModel(
                "codex.appdata.storage",
                "AppData Storage",
                "Healthy",
                "10:23:45 AM",
                "8.3s")
        };
        var findings = new[]
        {
            new FindingRowViewModel(
                "F_SESSION_BLOAT",
                "Critical",
                "Session log size exceeds threshold",
                "codex.home",
                "New"),
            new FindingRowViewModel(
                "F_ORPHAN_APP_SERVER",
                "Critical",
                "Orphaned app-server detected",
                "codex.processes",
                "New"),
            new FindingRowViewModel(
                "F_CACHE_PRESSURE",
                "Warning",
                "Cache pressure above threshold",
                "codex.appdata.storage",
                "New")
        };
        // Default action rows, built with both arguments null.
        var actions = ActionCenterViewModelMapper.CreateDefaultRows(null, null);
        var bomBaseUrl = WatchdogConfig.CreateDefault().BomLight.BaseUrl;
        const bool bomLightEnabled = true;
        // The sample totals are consistent: 184,200 input plus 39,600 output plus 14,800 reasoning
        // gives the 238,600 total. The 72,000 cached input tokens are not added on top. The single
        // model row repeats the same figures, so the breakdown sums to the total.
        var tokenLedger = new TokenLedgerSummaryViewModel(
            sessionCount: 156,
            sessionWithTokenCount: 154,
            totalUsage: new TokenUsage(
                InputTokens: 184_200,
                CachedInputTokens: 72_000,
                OutputTokens: 39_600,
                ReasoningOutputTokens: 14_800,
                TotalTokens: 238_600),
            topSessionId: "2026-05-31T09-00-00-token",
            topSessionTokens: 18_420,
            tokenCoverageText: "Source: Codex rollout token_count",
            modelUsages:
            [
                new TokenModelUsageViewModel(
                    "gpt-5-codex / openai",
                    new TokenUsage(
                        InputTokens: 184_200,
                        CachedInputTokens: 72_000,
                        OutputTokens: 39_600,
                        ReasoningOutputTokens: 14_800,
                        TotalTokens: 238_600))
            ]);
        // `with` copies the default account record and overrides only the sign-in fields, so the
        // sample shows a signed-in account.
        var accountConfig = AccountConfig.CreateDefault() with
        {
            SignedIn = true,
            Email = "tester@watchdog.example",
            Plan = "free",
            Status = "active"
        };

        return new HealthConsoleViewModel(
            overallStatus,
            findingCount,
            bomStatus,
            bomTargetId,
            bomRepairChatEnabled,
            snapshotId,
            scanTime,
            collectors,
            findings,
            actions,
            bomBaseUrl,
            bomLightEnabled,
            configPath: null,
            bomRepairSender: null,
            bomRepairDate: null,
            tokenLedger: tokenLedger,
            accountConfig: accountConfig,
            currentModelText: "gpt-5-codex / openai");
    }

    /// <summary>
    /// Placeholder shown before the first scan completes: status UNKNOWN, zero findings, no
    /// collector or finding rows, and repair chat and BomLight both off. The caller's language,
    /// account, config path, voice input and tool center are passed through, so those settings
    /// apply before any evidence arrives.
    /// </summary>
    public static HealthConsoleViewModel CreateLoadingState(
        string? languagePreference = null,
        AccountConfig? accountConfig = null,
        string? configPath = null,
        VoiceInputConfig? voiceInputConfig = null,
        IUiToolCenterService? toolCenterService = null)
    {
        const string overallStatus = "UNKNOWN";
        const int findingCount = 0;
        const string bomStatus = "Not checked";
        // The target id is built from the local date at call time, so instances created on
        // different days get different ids.
        var bomTargetId = BomRepairTargetPolicy.BuildTargetId(
            DateOnly.FromDateTime(DateTime.Now));
        const bool bomRepairChatEnabled = false;
        const string snapshotId = "loading";
        const string scanTime = "loading";
        var collectors = Array.Empty<CollectorRowViewModel>();
        var findings = Array.Empty<FindingRowViewModel>();
        var actions = ActionCenterViewModelMapper.CreateDefaultRows(null, null);
        var bomBaseUrl = WatchdogConfig.CreateDefault().BomLight.BaseUrl;
        const bool bomLightEnabled = false;

        // The two positional nulls fill the repair sender and repair date slots, the same slots
        // the other factories pass by name.
        return new HealthConsoleViewModel(
            overallStatus,
            findingCount,
            bomStatus,
            bomTargetId,
            bomRepairChatEnabled,
            snapshotId,
            scanTime,
            collectors,
            findings,
            actions,
            bomBaseUrl,
            bomLightEnabled,
            configPath,
            null,
            null,
            widgetIssueText: "正在采集",
            languagePreference: languagePreference,
            accountConfig: accountConfig,
            voiceInputConfig: voiceInputConfig,
            toolCenterService: toolCenterService);
    }

    /// <summary>
    /// Same empty shape as the loading state, except that the snapshot id and last-scan text mark a
    /// failure. This factory accepts no caller preferences, so language, account, voice input and
    /// tool center are not passed at all.
    /// </summary>
    public static HealthConsoleViewModel CreateLoadFailedState()
    {
        return new HealthConsoleViewModel(
            overallStatus: "UNKNOWN",
            findingCount: 0,
            bomStatus: "Not checked",
            bomTargetId: BomRepairTargetPolicy.BuildTargetId(DateOnly.FromDateTime(DateTime.Now)),
            bomRepairChatEnabled: false,
            snapshotId: "load-failed",
            lastScan: "failed",
            collectors: Array.Empty<CollectorRowViewModel>(),
            findings: Array.Empty<FindingRowViewModel>(),
            actions: ActionCenterViewModelMapper.CreateDefaultRows(null, null),
            bomBaseUrl: WatchdogConfig.CreateDefault().BomLight.BaseUrl,
            bomLightEnabled: false,
            configPath: null,
            bomRepairSender: null,
            bomRepairDate: null,
            widgetIssueText: "采集失败");
    }

    /// <summary>
    /// Builds the console from a live snapshot. The many optional services and summaries are passed
    /// straight through, and only the snapshot-derived values are computed here.
    /// </summary>
    public static HealthConsoleViewModel FromSnapshot(
        EvidenceSnapshot snapshot,
        string overallStatus,
        string bomStatus,
        string bomTargetId,
        bool bomRepairChatEnabled,
        string? bomBaseUrl = null,
        bool? bomLightEnabled = null,
        string? configPath = null,
        IReadOnlyList<ActionRowViewModel>? actions = null,
        IUiBomRepairSender? bomRepairSender = null,
        DateOnly? bomRepairDate = null,
        IReadOnlyList<MonitoringDataExportSummary>? monitoringDataSummaries = null,
        MonitoringDataPeriod? selectedMonitoringDataPeriod = null,
        UpdateStatusSummaryViewModel? updateStatus = null,
        FeedbackStatusSummaryViewModel? feedbackStatus = null,
        RepairMethodPackStatusSummaryViewModel? repairMethodPackStatus = null,
        AccountConfig? accountConfig = null,
        VoiceInputConfig? voiceInputConfig = null,
        string? languagePreference = null,
        IOptimizeSkillInstaller? optimizeSkillInstaller = null,
        IReadOnlyList<ActionHistoryEntry>? actionHistoryEntries = null,
        IUiToolCenterService? toolCenterService = null,
        ICodexQuietPrecheck? codexQuietPrecheck = null,
        ICodexActiveConversationStopper? codexActiveConversationStopper = null,
        RepairMethodPackManifest? repairMethodPack = null,
        IBoundedTreatmentLoopOrchestrator? boundedTreatmentLoopOrchestrator = null)
    {
        // The manifest is resolved once, so the view model and the treatment-situation selection
        // below both use the same manifest.
        var repairMethodPackManifest = repairMethodPack ?? RepairMethodPackCatalog.BuildDefault(null);
        // The finding count is the snapshot's findings length, so it always matches the finding
        // rows built below. Each duration is clamped at zero and shown with one decimal; for
        // example, 6.24 seconds displays as "6.2s". Times use the 24-hour HH:mm:ss format. Every
        // finding row starts in the "New" state. A null `bomLightEnabled` falls back to
        // `bomRepairChatEnabled`. A missing health summary gives empty issue text. The trend delta
        // is null because a single snapshot has nothing to compare with.
        return new HealthConsoleViewModel(
            overallStatus,
            snapshot.Findings.Length,
            bomStatus,
            bomTargetId,
            bomRepairChatEnabled,
            snapshot.SnapshotId,
            snapshot.CreatedAt.ToString("HH:mm:ss"),
            snapshot.CollectorResults.Select(
                result => new CollectorRowViewModel(
                    result.CollectorId,
                    ResolveCollectorScope(result.CollectorId),
                    ResolveCollectorStatus(result.Status),
                    result.FinishedAt.ToString("HH:mm:ss"),
                    $"{Math.Max(0, (result.FinishedAt - result.StartedAt).TotalSeconds):0.0}s")).ToArray(),
            snapshot.Findings.Select(
                finding => new FindingRowViewModel(
                    finding.FindingId,
                    ResolveSeverity(finding.Severity),
                    finding.Title,
                    finding.Dimension,
                    "New")).ToArray(),
            actions ?? ActionCenterViewModelMapper.CreateDefaultRows(null, accountConfig),
            bomBaseUrl,
            bomLightEnabled ?? bomRepairChatEnabled,
            configPath,
            bomRepairSender,
            bomRepairDate,
            widgetIssueText: snapshot.HealthSummary?.Headline ?? "",
            tokenLedger: CreateTokenLedgerSummary(snapshot),
            tokenTrend: snapshot.TokenTrend,
            projectPressure: CreateProjectPressureSummary(snapshot),
            sessionResume: CreateSessionResumeSummary(snapshot),
            platformEnvironment: CreatePlatformEnvironmentSummary(snapshot),
            wslHostBridge: CreateWslHostBridgeSummary(snapshot),
            dataConfidence: CreateDataConfidenceSummary(snapshot),
            probeRegistry: CreateProbeRegistrySummary(snapshot),
            repairSuggestions: CreateRepairSuggestionSummary(snapshot),
            trendDelta: null,
            lowTokenCodeGraphStatus: CodeGraphToolProbe.Probe(ResolveDefaultProjectPath()),
            monitoringDataSummaries: monitoringDataSummaries,
            selectedMonitoringDataPeriod: selectedMonitoringDataPeriod.GetValueOrDefault(),
            updateStatus: updateStatus,
            feedbackStatus: feedbackStatus,
            repairMethodPackStatus: repairMethodPackStatus,
            accountConfig: accountConfig,
            voiceInputConfig: voiceInputConfig,
            languagePreference: languagePreference,
            currentModelText: ResolveCurrentModelText(snapshot.CodexConfiguration),
            optimizeSkillInstaller: optimizeSkillInstaller,
            actionHistoryEntries: actionHistoryEntries,
            toolCenterService: toolCenterService,
            codexQuietPrecheck: codexQuietPrecheck,
            codexActiveConversationStopper: codexActiveConversationStopper,
            repairMethodPack: repairMethodPackManifest,
            boundedTreatmentLoopOrchestrator: boundedTreatmentLoopOrchestrator,
            treatmentSituations: TreatmentSituationCatalog.Select(
                snapshot.Findings,
                repairMethodPackManifest));
    }

    /// <summary>
    /// Rebuilds the console from a stored history entry. Collector and finding rows, counts and the
    /// issue text come from the entry's saved fields. Session resume is always empty, and the tool
    /// center is always null, whatever the caller has. The token trend is taken from the caller
    /// rather than derived. Unlike `FromSnapshot`, this path passes the repair method pack as
    /// given, even when it is null. It also passes no current model text and no treatment
    /// situations.
    /// </summary>
    public static HealthConsoleViewModel FromHistoryEntry(
        SnapshotHistoryEntry entry,
        string bomStatus,
        bool bomRepairChatEnabled,
        string? bomBaseUrl = null,
        bool? bomLightEnabled = null,
        string? configPath = null,
        IUiBomRepairSender? bomRepairSender = null,
        DateOnly? bomRepairDate = null,
        IReadOnlyList<ActionRowViewModel>? actions = null,
        SnapshotHistoryEntry? previousEntry = null,
        IReadOnlyList<SnapshotHistoryEntry>? historyWindow = null,
        IReadOnlyList<MonitoringDataExportSummary>? monitoringDataSummaries = null,
        MonitoringDataPeriod? selectedMonitoringDataPeriod = null,
        TokenUsageTrend? tokenTrend = null,
        UpdateStatusSummaryViewModel? updateStatus = null,
        FeedbackStatusSummaryViewModel? feedbackStatus = null,
        RepairMethodPackStatusSummaryViewModel? repairMethodPackStatus = null,
        AccountConfig? accountConfig = null,
        VoiceInputConfig? voiceInputConfig = null,
        string? languagePreference = null,
        IOptimizeSkillInstaller? optimizeSkillInstaller = null,
        IReadOnlyList<ActionHistoryEntry>? actionHistoryEntries = null,
        ICodexQuietPrecheck? codexQuietPrecheck = null,
        ICodexActiveConversationStopper? codexActiveConversationStopper = null,
        RepairMethodPackManifest? repairMethodPack = null,
        IBoundedTreatmentLoopOrchestrator? boundedTreatmentLoopOrchestrator = null)
    {
        // The trend delta compares this entry with the previous entry and the history window; both
        // may be null.
        return new HealthConsoleViewModel(
            entry.OverallStatus,
            entry.FindingCount,
            bomStatus,
            entry.TargetId,
            bomRepairChatEnabled,
            entry.SnapshotId,
            entry.CreatedAt.ToString("HH:mm:ss"),
            CreateHistoryCollectorRows(entry),
            CreateHistoryFindingRows(entry),
            actions ?? ActionCenterViewModelMapper.CreateDefaultRows(null, accountConfig),
            bomBaseUrl,
            bomLightEnabled ?? bomRepairChatEnabled,
            configPath,
            bomRepairSender,
            bomRepairDate,
            widgetIssueText: entry.IssueText,
            tokenLedger: CreateTokenLedgerSummary(entry),
            tokenTrend: tokenTrend,
            projectPressure: CreateProjectPressureSummary(entry),
            sessionResume: SessionResumeSummaryViewModel.Empty,
            platformEnvironment: CreatePlatformEnvironmentSummary(entry),
            wslHostBridge: CreateWslHostBridgeSummary(entry),
            dataConfidence: CreateDataConfidenceSummary(entry),
            probeRegistry: CreateProbeRegistrySummary(entry),
            repairSuggestions: CreateRepairSuggestionSummary(entry),
            trendDelta: CreateTrendDeltaSummary(entry, previousEntry, historyWindow),
            lowTokenCodeGraphStatus: CodeGraphToolProbe.Probe(ResolveDefaultProjectPath()),
            monitoringDataSummaries: monitoringDataSummaries,
            selectedMonitoringDataPeriod: selectedMonitoringDataPeriod.GetValueOrDefault(),
            updateStatus: updateStatus,
            feedbackStatus: feedbackStatus,
            repairMethodPackStatus: repairMethodPackStatus,
            accountConfig: accountConfig,
            voiceInputConfig: voiceInputConfig,
            languagePreference: languagePreference,
            optimizeSkillInstaller: optimizeSkillInstaller,
            actionHistoryEntries: actionHistoryEntries,
            toolCenterService: null,
            codexQuietPrecheck: codexQuietPrecheck,
            codexActiveConversationStopper: codexActiveConversationStopper,
            repairMethodPack: repairMethodPack,
            boundedTreatmentLoopOrchestrator: boundedTreatmentLoopOrchestrator);
    }

    /// <summary>
    /// Sums every session's usage starting from `TokenUsage.Zero`, so an empty ledger yields zero
    /// totals, an empty top-session id and 0 top-session tokens. The top session is the one with
    /// the most total tokens. `OrderByDescending` is stable, so on a tie the session that appears
    /// first in the ledger wins.
    /// </summary>
    private static TokenLedgerSummaryViewModel CreateTokenLedgerSummary(EvidenceSnapshot snapshot)
    {
        var totalUsage = snapshot.SessionLedger
            .Select(session => session.TotalUsage)
            .Aggregate(TokenUsage.Zero, TokenUsage.Add);
        var topSession = snapshot.SessionLedger
            .OrderByDescending(session => session.TotalUsage.TotalTokens)
            .FirstOrDefault();
        // A session counts as covered when it recorded at least one token event, whatever its
        // totals are. The coverage text below switches on this count.
        var tokenCoveredSessionCount = snapshot.SessionLedger.Count(session => session.TokenEventCount > 0);
        return new TokenLedgerSummaryViewModel(
            sessionCount: snapshot.SessionLedger.Length,
            sessionWithTokenCount: tokenCoveredSessionCount,
            totalUsage: totalUsage,
            topSessionId: topSession?.SessionId ?? "",
            topSessionTokens: topSession?.TotalUsage.TotalTokens ?? 0L,
            tokenCoverageText: tokenCoveredSessionCount > 0
                ? "Source: Codex rollout token_count"
                : "Source: no token_count events yet",
            modelUsages: CreateTokenModelUsages(snapshot.SessionLedger));
    }

    /// <summary>
    /// History entries store only aggregate counters, so the per-model breakdown is empty and the
    /// coverage text names snapshot history as its source.
    /// </summary>
    private static TokenLedgerSummaryViewModel CreateTokenLedgerSummary(SnapshotHistoryEntry entry)
    {
        return new TokenLedgerSummaryViewModel(
            sessionCount: entry.TokenSessionCount,
            sessionWithTokenCount: entry.TokenSessionsWithUsageCount,
            totalUsage: new TokenUsage(
                InputTokens: entry.InputTokens,
                CachedInputTokens: entry.CachedInputTokens,
                OutputTokens: entry.OutputTokens,
                ReasoningOutputTokens: entry.ReasoningOutputTokens,
                TotalTokens: entry.TotalTokens),
            topSessionId: entry.TopTokenSessionId,
            topSessionTokens: entry.TopTokenSessionTokens,
            tokenCoverageText: "Source: snapshot history",
            modelUsages: Array.Empty<TokenModelUsageViewModel>());
    }

    /// <summary>
    /// Drops sessions with zero total tokens and sessions with neither model nor provider text. The
    /// rest are grouped by model text ignoring case, each group is summed, and groups are ordered
    /// by total descending, then by name. For example, "gpt-5 / openai" with 100 tokens and "GPT-5
    /// / OpenAI" with 50 tokens merge into one 150-token row, keyed by the spelling that appears
    /// first.
    /// </summary>
    private static IReadOnlyList<TokenModelUsageViewModel> CreateTokenModelUsages(
        IReadOnlyList<SessionLedgerEntry> sessions)
    {
        return sessions
            .Where(session => session.TotalUsage.TotalTokens > 0)
            .Select(session => new
            {
                ModelText = ResolveSessionModelText(session),
                Usage = session.TotalUsage
            })
            .Where(entry => !string.IsNullOrWhiteSpace(entry.ModelText))
            .GroupBy(entry => entry.ModelText!, StringComparer.OrdinalIgnoreCase)
            .Select(group => new TokenModelUsageViewModel(
                group.Key,
                group.Select(entry => entry.Usage).Aggregate(TokenUsage.Zero, TokenUsage.Add)))
            .OrderByDescending(entry => entry.Usage.TotalTokens)
            .ThenBy(entry => entry.ModelText, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Trims both parts. When both are present the result is "model / provider"; otherwise it is
    /// whichever part is non-empty, or empty text. For example, model " gpt-5 " with a blank
    /// provider gives "gpt-5".
    /// </summary>
    private static string ResolveSessionModelText(SessionLedgerEntry session)
    {
        var model = string.IsNullOrWhiteSpace(session.Model)
            ? ""
            : session.Model.Trim();
        var provider = string.IsNullOrWhiteSpace(session.ModelProvider)
            ? ""
            : session.ModelProvider.Trim();
        return model.Length > 0 && provider.Length > 0
            ? $"{model} / {provider}"
            : model.Length > 0 ? model : provider;
    }

    /// <summary>
    /// Applies the same joining rules to the configuration's default model and provider. A null
    /// configuration gives empty text.
    /// </summary>
    private static string ResolveCurrentModelText(CodexConfigurationEvidence? configuration)
    {
        if (configuration is null)
        {
            return "";
        }

        var model = string.IsNullOrWhiteSpace(configuration.DefaultModel)
            ? ""
            : configuration.DefaultModel.Trim();
        var provider = string.IsNullOrWhiteSpace(configuration.DefaultModelProvider)
            ? ""
            : configuration.DefaultModelProvider.Trim();
        return model.Length > 0 && provider.Length > 0
            ? $"{model} / {provider}"
            : model.Length > 0 ? model : provider;
    }

    /// <summary>
    /// Returns at most one view model per period, in enum declaration order. With no input, it
    /// builds empty summaries for every period from an empty history, at the current time in the
    /// device-local time zone, so the returned list is never empty.
    /// </summary>
    private static IReadOnlyList<MonitoringDataSummaryViewModel> CreateMonitoringDataSummaryViewModels(
        IReadOnlyList<MonitoringDataExportSummary>? summaries)
    {
        if (summaries is null || summaries.Count == 0)
        {
            var timeZone = MonitoringDataExportBuilder.ResolveDeviceLocalTimeZone();
            return Enum.GetValues<MonitoringDataPeriod>()
                .Select(period => MonitoringDataExportBuilder.Build(
                    Array.Empty<SnapshotHistoryEntry>(),
                    period,
                    DateTimeOffset.Now,
                    timeZone))
                .Select(summary => new MonitoringDataSummaryViewModel(summary))
                .ToArray();
        }

        // `ToDictionary` throws if two summaries share the same period, so callers must supply at
        // most one summary per period.
        var byPeriod = summaries.ToDictionary(summary => summary.Period);
        var ordered = new List<MonitoringDataSummaryViewModel>();
        // Iterating the enum values rather than the input fixes the display order. It also drops
        // any summary whose period is not a defined enum value.
        foreach (var period in Enum.GetValues<MonitoringDataPeriod>())
        {
            if (byPeriod.TryGetValue(period, out var summary))
            {
                ordered.Add(new MonitoringDataSummaryViewModel(summary));
            }
        }

        // If no supplied period matched, the method falls back to the full empty set. This keeps
        // the list non-empty, which `ResolveSelectedMonitoringDataPeriod` relies on when it reads
        // the first element.
        return ordered.Count > 0 ? ordered : CreateMonitoringDataSummaryViewModels(null);
    }

    /// <summary>
    /// Keeps entries that were executed, were dry runs, or carry an operation id. It takes the
    /// first 12 in input order, so the caller's ordering decides which records appear.
    /// </summary>
    private static IReadOnlyList<TreatmentRecordViewModel> CreateTreatmentRecords(
        IReadOnlyList<ActionHistoryEntry>? entries)
    {
        if (entries is null || entries.Count == 0)
        {
            return Array.Empty<TreatmentRecordViewModel>();
        }

        return entries
            .Where(entry => entry.Executed || entry.DryRun || !string.IsNullOrWhiteSpace(entry.OperationId))
            .Take(12)
            .Select(entry => new TreatmentRecordViewModel(entry))
            .ToArray();
    }

    /// <summary>
    /// Returns the requested period if a summary exists for it, otherwise the first summary's
    /// period. The list must not be empty, or indexing the first element throws.
    /// </summary>
    private static MonitoringDataPeriod ResolveSelectedMonitoringDataPeriod(
        IReadOnlyList<MonitoringDataSummaryViewModel> summaries,
        MonitoringDataPeriod requested)
    {
        return summaries.Any(summary => summary.Period == requested)
            ? requested
            : summaries[0].Period;
    }

    /// <summary>
    /// Selecting the current period returns early, with no persistence and no notifications.
    /// </summary>
    private void SelectMonitoringData(MonitoringDataPeriod period)
    {
        if (_selectedMonitoringDataPeriod == period)
        {
            return;
        }

        // The request may be replaced by the first available period, so the stored value can
        // differ from the argument.
        _selectedMonitoringDataPeriod = ResolveSelectedMonitoringDataPeriod(
            MonitoringDataSummaries,
            period);
        // The resolved period is persisted before the change notifications, so handlers that react
        // to them see the persisted choice. The compact tool bench is refreshed last.
        PersistMonitoringDataPeriod(_selectedMonitoringDataPeriod);
        OnPropertyChanged(nameof(SelectedMonitoringData));
        OnPropertyChanged(nameof(WidgetDataPeriodText));
        OnPropertyChanged(nameof(WidgetMonitoringDataText));
        NotifyCompactToolBenchChanged();
    }
}
