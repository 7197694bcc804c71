/*
 * Exposes tool-center, account, token-trend and BoM handoff state to the UI as bindable
 * properties, and raises PropertyChanged for every computed property that depends on a changed
 * field. Tool statuses live in a case-insensitive dictionary that is swapped for a new instance on
 * each change rather than edited in place. It is rebuilt from catalog defaults whenever the BoM
 * light flag changes, unless the statuses are marked as overridden. ApplyAccountState checks the
 * access policy and may switch BoM off in memory before it notifies. NotifyCompactToolBenchChanged
 * is the shared fan-out that every token, account and tool change ends with, so widget and
 * tool-bench bindings re-read together.
 */
using System.ComponentModel;
using System.Globalization;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Net.NetworkInformation;
using System.Windows.Input;
using Avalonia.Media;
using Avalonia.Threading;
using NAudio.Wave;
using CodexWatchdog.Core;
using CodexWatchdog.Storage;
using CodexWatchdog.Platform.Windows;

namespace CodexWatchdog.App.ViewModels;

public sealed partial class HealthConsoleViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Builds the small meta line under a tool button from the fallback label and the matching
    /// action's DecisionText. For example, fallback "CodeGraph" with DecisionText "x" gives
    /// "CodeGraph · x". With no matching action the suffix is "off" instead.
    /// </summary>
    private string ResolveActionToolMetaText(ActionRowViewModel? action, string fallback)
    {
        if (action is null)
        {
            // Both language branches yield the same text, so the "off" suffix is not localized.
            return ResolvedLanguage == "zh" ? $"{fallback} · off" : $"{fallback} · off";
        }

        return $"{fallback} · {action.DecisionText}";
    }

    /// <summary>
    /// The button label names the next step for the current state. A tool that is on, whether Ready
    /// or EnabledUnavailable, offers Disable. InstalledOff offers Enable. Every other state falls
    /// to the discard arm and offers Install.
    /// </summary>
    private string ResolveToolToggleText(ToolAvailabilityState state)
        => state switch
        {
            ToolAvailabilityState.Ready or ToolAvailabilityState.EnabledUnavailable =>
                ResolvedLanguage == "zh" ? "停用" : "Disable",
            ToolAvailabilityState.InstalledOff =>
                ResolvedLanguage == "zh" ? "启用" : "Enable",
            _ => ResolvedLanguage == "zh" ? "安装" : "Install"
        };

    /// <summary>
    /// Only three states are named, and any other state reads as not installed in either language.
    /// Keep this mapping in line with ResolveToolToggleText so the label and the button agree.
    /// </summary>
    private string ResolveToolStateText(ToolAvailabilityState state)
    {
        var zh = ResolvedLanguage == "zh";
        return state switch
        {
            ToolAvailabilityState.Ready => zh ? "可用" : "Ready",
            ToolAvailabilityState.EnabledUnavailable => zh ? "已启用，不可用" : "Enabled, unavailable",
            ToolAvailabilityState.InstalledOff => zh ? "已安装，未启用" : "Installed, off",
            _ => zh ? "未安装" : "Not installed"
        };
    }

    /// <summary>
    /// Returns the cached status when the id is present, matching case-insensitively. Otherwise it
    /// builds a status from the catalog default with a null install record. That fallback is not
    /// stored back, so each lookup of an unknown id builds a fresh one.
    /// </summary>
    private ToolRuntimeStatus GetToolStatus(string id)
    {
        if (_toolStatuses.TryGetValue(id, out var status))
        {
            return status;
        }

        return ToolRuntimeStatus.From(ToolStoreCatalog.FindDefault(id), null, null);
    }

    /// <summary>
    /// Passes the tool's current status to the tool center service. The service's message is stored
    /// whether or not the call succeeded. ConfigureAwait(true) resumes on the captured context, so
    /// the field writes and PropertyChanged events after the await run where the UI bindings expect
    /// them.
    /// </summary>
    public async Task<UiToolCenterActionResult> RunToolCenterActionAsync(
        string toolId,
        CancellationToken cancellationToken)
    {
        var current = GetToolStatus(toolId);
        var result = await _toolCenterService.RunAsync(toolId, current, cancellationToken).ConfigureAwait(true);
        _toolCenterStatusText = result.Message;
        if (result.Succeeded)
        {
            // Builds a new dictionary instead of writing into the existing one, so any reader
            // holding the previous reference keeps a consistent snapshot. Passing
            // OrdinalIgnoreCase again keeps "BoM" and "bom" on the same key in the copy.
            _toolStatuses = new Dictionary<string, ToolRuntimeStatus>(
                _toolStatuses,
                StringComparer.OrdinalIgnoreCase)
            {
                [toolId] = result.Status
            };
            NotifyCompactToolBenchChanged();
        }

        // Raised on both success and failure because the status text was replaced in either case.
        // Tool-bench notifications fire only on success, since only then did the statuses change.
        OnPropertyChanged(nameof(ToolCenterStatusText));
        return result;
    }

    /// <summary>
    /// Seeds an entry from every catalog default, then overwrites "bom" and "codegraph" with
    /// entries built from records derived from live view-model state. Because those two entries
    /// depend on BomLightEnabled and ProjectPressure, this runs again whenever the BoM light flag
    /// changes and statuses are not overridden.
    /// </summary>
    private IReadOnlyDictionary<string, ToolRuntimeStatus> CreateDefaultToolStatuses()
    {
        var statuses = new Dictionary<string, ToolRuntimeStatus>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in ToolStoreCatalog.DefaultItems)
        {
            statuses[item.Id] = ToolRuntimeStatus.From(item, null, null);
        }

        var bomRecord = CreateBomInstallRecord();
        statuses["bom"] = ToolRuntimeStatus.From(ToolStoreCatalog.FindDefault("bom"), bomRecord, null);
        var codeGraphRecord = CreateCodeGraphInstallRecord();
        statuses["codegraph"] = ToolRuntimeStatus.From(ToolStoreCatalog.FindDefault("codegraph"), codeGraphRecord, null);
        return statuses;
    }

    /// <summary>
    /// Returns null while BoM light is off, so the BoM status is built with no install record. When
    /// it is on, the record's status string is "ready" only if BomStatus equals "Connected"
    /// ignoring case, and "unavailable" otherwise. The version, platform and timestamp are fixed
    /// literals rather than values read from an installation.
    /// </summary>
    private ToolInstallRecord? CreateBomInstallRecord()
    {
        if (!BomLightEnabled)
        {
            return null;
        }

        return new ToolInstallRecord(
            "bom",
            "BoM",
            "0.1.0",
            "win-x64",
            "",
            "BoM Light",
            true,
            true,
            string.Equals(BomStatus, "Connected", StringComparison.OrdinalIgnoreCase) ? "ready" : "unavailable",
            DateTimeOffset.UnixEpoch);
    }

    /// <summary>
    /// Returns null unless ProjectPressure reports CodeGraph as available. When it is available,
    /// both the first boolean and the status string follow whether an index exists: with an index
    /// the status is "ready", without one it is "available".
    /// </summary>
    private ToolInstallRecord? CreateCodeGraphInstallRecord()
    {
        if (!ProjectPressure.CodeGraphAvailable)
        {
            return null;
        }

        return new ToolInstallRecord(
            "codegraph",
            "CodeGraph",
            "0.1.0",
            "win-x64",
            "",
            "codegraph",
            ProjectPressure.CodeGraphHasIndex,
            true,
            ProjectPressure.CodeGraphHasIndex ? "ready" : "available",
            DateTimeOffset.UnixEpoch);
    }

    /// <summary>
    /// Joins the tool name, purpose, when-to-use text, state label and latest usage into one
    /// sentence sequence. Callers' purpose and when strings are inserted verbatim between fixed
    /// words, so they must carry their own closing punctuation. In English, "Status:" follows
    /// enWhen after a single space.
    /// </summary>
    private string BuildToolTooltip(
        string id,
        string zhPurpose,
        string zhWhen,
        string enPurpose,
        string enWhen)
    {
        var status = GetToolStatus(id);
        var state = ResolveToolStateText(status.State);
        // A status with no recorded usage shows a "none yet" line. Otherwise the line shows the
        // latest result and its effect summary, separated by a dot.
        var usage = status.LatestUsage is null
            ? ResolvedLanguage == "zh" ? "最近使用：暂无记录" : "Last used: none yet"
            : ResolvedLanguage == "zh"
                ? $"最近使用：{status.LatestUsage.Result} · {status.LatestUsage.EffectSummary}"
                : $"Last used: {status.LatestUsage.Result} · {status.LatestUsage.EffectSummary}";

        return ResolvedLanguage == "zh"
            ? $"{status.Name}：{zhPurpose}用于{zhWhen}当前状态：{state}。来源：LCwd 已验证工具库。{usage}。免费工具。"
            : $"{status.Name} {enPurpose} Use it when {enWhen} Status: {state}. Source: LCwd verified Store. {usage}. Free tool.";
    }

    /// <summary>
    /// Central notification list for the widget and tool-bench properties that read tool statuses,
    /// token totals or BoM state. Every path that changes those inputs ends by calling this. A new
    /// bench property that depends on them must be added here, or its binding will keep showing a
    /// stale value.
    /// </summary>
    private void NotifyCompactToolBenchChanged()
    {
        OnPropertyChanged(nameof(BuiltInOptimizeResultTitleText));
        OnPropertyChanged(nameof(BuiltInOptimizeResultDetailText));
        OnPropertyChanged(nameof(WidgetIssueText));
        OnPropertyChanged(nameof(WidgetIssueDetailText));
        OnPropertyChanged(nameof(WidgetIssueCompactDetailText));
        OnPropertyChanged(nameof(WidgetWeeklyTokenText));
        OnPropertyChanged(nameof(WidgetMonthlyTokenText));
        OnPropertyChanged(nameof(RawTokenValueText));
        OnPropertyChanged(nameof(RawTokenBarWidth));
        OnPropertyChanged(nameof(RawTokenBarBrush));
        OnPropertyChanged(nameof(ToolBomMetaText));
        OnPropertyChanged(nameof(ToolBomTooltipText));
        OnPropertyChanged(nameof(ToolBomToggleText));
        OnPropertyChanged(nameof(ToolBomDotBrush));
        OnPropertyChanged(nameof(ToolCodeGraphMetaText));
        OnPropertyChanged(nameof(ToolCodeGraphTooltipText));
        OnPropertyChanged(nameof(ToolCodeGraphToggleText));
        OnPropertyChanged(nameof(ToolCodeGraphDotBrush));
        OnPropertyChanged(nameof(ToolOpenTunMetaText));
        OnPropertyChanged(nameof(ToolOpenTunTooltipText));
        OnPropertyChanged(nameof(ToolOpenTunToggleText));
        OnPropertyChanged(nameof(ToolOpenTunDotBrush));
        OnPropertyChanged(nameof(ToolCsdMetaText));
        OnPropertyChanged(nameof(ToolCsdTooltipText));
        OnPropertyChanged(nameof(ToolCsdToggleText));
        OnPropertyChanged(nameof(ToolCsdDotBrush));
        OnPropertyChanged(nameof(ToolCodexSwitchMetaText));
        OnPropertyChanged(nameof(ToolCodexSwitchTooltipText));
        OnPropertyChanged(nameof(ToolCodexSwitchToggleText));
        OnPropertyChanged(nameof(ToolCodexSwitchDotBrush));
    }

    public string UpdatedText => Ui.UpdatedPrefix + ": " + LastScan;

    /// <summary>
    /// Order matters here. The config and summary are stored first, then BoM is switched off in
    /// memory if the policy now denies it, and only then are notifications raised. This way every
    /// BoM and gate binding re-reads the already-corrected fields.
    /// </summary>
    public void ApplyAccountState(AccountConfig accountConfig)
    {
        _accountConfig = accountConfig;
        _accountStatus = AccountStatusSummaryViewModel.FromConfig(accountConfig);
        DisableBomIfAccountCannotUseExternalTools();
        OnPropertyChanged(nameof(AccountStatus));
        OnPropertyChanged(nameof(WidgetAccountText));
        OnPropertyChanged(nameof(AccountActionText));
        OnPropertyChanged(nameof(WidgetAccountBrush));
        OnPropertyChanged(nameof(BomRepairChatEnabled));
        OnPropertyChanged(nameof(BomLightEnabled));
        OnPropertyChanged(nameof(BomLightStatusText));
        OnPropertyChanged(nameof(BomLightStatusLabel));
        OnPropertyChanged(nameof(WidgetBomText));
        OnPropertyChanged(nameof(WidgetBomLabel));
        OnPropertyChanged(nameof(WidgetBomConnectionText));
        OnPropertyChanged(nameof(WidgetBomConnectionBrush));
        OnPropertyChanged(nameof(WidgetBomConnectionDotBrush));
        OnPropertyChanged(nameof(WidgetGateText));
        OnPropertyChanged(nameof(WidgetGateLabel));
        NotifyCompactToolBenchChanged();
    }

    /// <summary>
    /// Applies the account and returns the same instance so a test can chain it onto construction.
    /// </summary>
    public HealthConsoleViewModel WithAccountForTests(AccountConfig accountConfig)
    {
        ApplyAccountState(accountConfig);
        return this;
    }

    /// <summary>
    /// Flips based on the resolved language, not the stored preference. A resolved "zh" moves to
    /// "en", and any other resolved value moves to "zh".
    /// </summary>
    public void ToggleLanguage()
    {
        var nextLanguage = ResolvedLanguage == "zh" ? "en" : "zh";
        SelectLanguage(nextLanguage);
    }

    /// <summary>
    /// Both use local time and current-culture formatting, so the "tt" designator and month name
    /// follow the machine's culture.
    /// </summary>
    public string SystemTimeText => DateTime.Now.ToString("h:mm:ss tt");
    public string SystemDateText => DateTime.Now.ToString("MMM d, yyyy");
    public string UptimeText
    {
        get
        {
            // Environment.TickCount64 is milliseconds since the system started. For example,
            // 93,780,000 ms gives 1 whole day plus 7,380,000 ms, which displays as "1d 2h 3m".
            var uptime = TimeSpan.FromMilliseconds(Environment.TickCount64);
            return $"{(int)uptime.TotalDays}d {uptime.Hours}h {uptime.Minutes}m";
        }
    }

    public string CollectorHealthText
    {
        get
        {
            // Counts collectors whose Status equals "Healthy" ignoring case. For example, 3
            // healthy out of 4 shows "3 / 4", and an empty list shows "0 / 0".
            var total = Collectors.Count;
            var healthy = Collectors.Count(collector => string.Equals(collector.Status, "Healthy", StringComparison.OrdinalIgnoreCase));
            return total == 0 ? "0 / 0" : $"{healthy} / {total}";
        }
    }

    /// <summary>
    /// "Healthy" requires every collector to be healthy. A single collector with any other status
    /// gives "Attention". An empty list is reported as "No data" rather than as healthy.
    /// </summary>
    public string CollectorHealthLabel
    {
        get
        {
            if (Collectors.Count == 0)
            {
                return "No data";
            }

            return Collectors.All(collector => string.Equals(collector.Status, "Healthy", StringComparison.OrdinalIgnoreCase))
                ? "Healthy"
                : "Attention";
        }
    }

    public TokenLedgerSummaryViewModel TokenLedger { get; }
    public TokenUsageTrend TokenTrend { get; private set; }
    public ProjectPressureSummaryViewModel ProjectPressure { get; }
    public SessionResumeSummaryViewModel SessionResume { get; }
    public PlatformEnvironmentSummaryViewModel PlatformEnvironment { get; }
    public WslHostBridgeSummaryViewModel WslHostBridge { get; }
    public DataConfidenceSummaryViewModel DataConfidence { get; }
    public ProbeRegistrySummaryViewModel ProbeRegistry { get; }
    public RepairSuggestionSummaryViewModel RepairSuggestions { get; }
    public TrendDeltaSummaryViewModel TrendDelta { get; }
    public IReadOnlyList<MonitoringDataSummaryViewModel> MonitoringDataSummaries { get; }
    /// <summary>
    /// Picks the summary for the selected period and falls back to the first one. First() throws on
    /// an empty list, so MonitoringDataSummaries must hold at least one entry.
    /// </summary>
    public MonitoringDataSummaryViewModel SelectedMonitoringData =>
        MonitoringDataSummaries.FirstOrDefault(summary => summary.Period == _selectedMonitoringDataPeriod)
        ?? MonitoringDataSummaries.First();
    public UpdateStatusSummaryViewModel UpdateStatus { get; }
    public bool UpdateEnabled => UpdateStatus.Enabled;
    public string UpdateStatusText => UpdateStatus.StatusText;
    public string UpdateLatestVersionText => UpdateStatus.LatestVersionText;
    public string UpdateDetailText => UpdateStatus.DetailText;
    public FeedbackStatusSummaryViewModel FeedbackStatus { get; }
    public RepairMethodPackStatusSummaryViewModel RepairMethodPackStatus { get; }
    public string BomMethodPackStatusText => RepairMethodPackStatus.StatusText;
    public string BomMethodPackDetailText => RepairMethodPackStatus.DetailText;
    public bool FeedbackEnabled => FeedbackStatus.Enabled;
    public bool FeedbackAutoSubmit => FeedbackStatus.AutoSubmit;
    public string FeedbackStatusText => FeedbackStatus.StatusText;
    public string FeedbackEndpointText => FeedbackStatus.EndpointText;
    public string FeedbackQueueText => FeedbackStatus.QueueText;
    public string FeedbackPendingText => FeedbackStatus.PendingText;
    public ICommand SelectDayDataCommand { get; }
    public ICommand SelectWeekDataCommand { get; }
    public ICommand SelectMonthDataCommand { get; }
    public ICommand ToolBomCommand { get; }
    public ICommand ToolCodeGraphCommand { get; }
    public ICommand ToolOpenTunCommand { get; }
    public ICommand ToolCsdCommand { get; }
    public ICommand ToolCodexSwitchCommand { get; }
    public string ToolCenterStatusText => _toolCenterStatusText;
    public ICommand SelectAutoLanguageCommand { get; }
    public ICommand SelectEnglishLanguageCommand { get; }
    public ICommand SelectChineseLanguageCommand { get; }
    public string LanguagePreference => _languagePreference;
    public string LanguagePreferenceText => LocalizationPreference.DisplayName(_languagePreference);
    public string LanguageResolvedText => ResolvedLanguage == "zh" ? "当前: 中文" : "Current: English";

    /// <summary>
    /// Adds the usage onto the running live total; nothing here resets it. The live widget texts
    /// and the tool bench are notified after each addition.
    /// </summary>
    public void AddLiveTokenUsage(TokenUsage usage)
    {
        _liveTokenUsage = TokenUsage.Add(_liveTokenUsage, usage);
        OnPropertyChanged(nameof(WidgetTokenTooltipText));
        OnPropertyChanged(nameof(WidgetLiveTokenText));
        OnPropertyChanged(nameof(WidgetDualLedgerDeltaText));
        OnPropertyChanged(nameof(WidgetLiveInputTokenText));
        OnPropertyChanged(nameof(WidgetLiveOutputTokenText));
        OnPropertyChanged(nameof(WidgetLiveConfidenceText));
        NotifyCompactToolBenchChanged();
    }

    /// <summary>
    /// Accepts a trend only if it carries an observation time that is not older than the current
    /// one. Same-time trends with identical values are ignored to avoid redundant notifications.
    /// Example: with the current trend at 10:00, an incoming 09:59 is dropped, and a 10:00 with
    /// equal values is dropped. A 10:00 with a different count is applied. Any timed trend is
    /// accepted while the current one has no time.
    /// </summary>
    public void ApplyExactTokenTrend(TokenUsageTrend tokenTrend)
    {
        ArgumentNullException.ThrowIfNull(tokenTrend);

        // A trend without an observation time never replaces the current one, even when the
        // current one also has none.
        if (tokenTrend.LatestObservedAt is null)
        {
            return;
        }

        if (TokenTrend.LatestObservedAt is not null &&
            (tokenTrend.LatestObservedAt < TokenTrend.LatestObservedAt ||
             (tokenTrend.LatestObservedAt == TokenTrend.LatestObservedAt && HasSameTokenTrendValues(TokenTrend, tokenTrend))))
        {
            return;
        }

        TokenTrend = tokenTrend;
        OnPropertyChanged(nameof(TokenTrend));
        OnPropertyChanged(nameof(WidgetDailyTokenUsage));
        OnPropertyChanged(nameof(WidgetDailyTokenText));
        OnPropertyChanged(nameof(WidgetWeeklyTokenUsage));
        OnPropertyChanged(nameof(WidgetWeeklyTokenText));
        OnPropertyChanged(nameof(WidgetMonthlyTokenUsage));
        OnPropertyChanged(nameof(WidgetMonthlyTokenText));
        OnPropertyChanged(nameof(WidgetTokenTooltipText));
        OnPropertyChanged(nameof(WidgetMonitoringDataText));
        OnPropertyChanged(nameof(RawTokenValueText));
        OnPropertyChanged(nameof(RawTokenBarWidth));
        OnPropertyChanged(nameof(RawTokenBarBrush));
        NotifyCompactToolBenchChanged();
    }

    /// <summary>
    /// Compares every scalar field plus the three per-period evidence blocks. Any new trend field
    /// must be added here, or an update that differs only in that field would be ignored at equal
    /// timestamps.
    /// </summary>
    private static bool HasSameTokenTrendValues(TokenUsageTrend left, TokenUsageTrend right)
        => left.LatestObservedAt == right.LatestObservedAt &&
            left.LastHourEventCount == right.LastHourEventCount &&
            left.LastHourUsage == right.LastHourUsage &&
            left.Last24HoursEventCount == right.Last24HoursEventCount &&
            left.Last24HoursUsage == right.Last24HoursUsage &&
            left.CurrentDayEventCount == right.CurrentDayEventCount &&
            left.CurrentDayUsage == right.CurrentDayUsage &&
            left.CurrentWeekEventCount == right.CurrentWeekEventCount &&
            left.CurrentWeekUsage == right.CurrentWeekUsage &&
            left.CurrentMonthEventCount == right.CurrentMonthEventCount &&
            left.CurrentMonthUsage == right.CurrentMonthUsage &&
            left.PeakTurnDeltaUsage == right.PeakTurnDeltaUsage &&
            left.PeakTurnSessionId == right.PeakTurnSessionId &&
            left.VerificationState == right.VerificationState &&
            HasSameTokenPeriodValues(left.CurrentDay, right.CurrentDay) &&
            HasSameTokenPeriodValues(left.CurrentWeek, right.CurrentWeek) &&
            HasSameTokenPeriodValues(left.CurrentMonth, right.CurrentMonth);

    /// <summary>
    /// Model usages are compared pairwise in order, so the same models listed in a different order
    /// count as different. The count check comes first because Zip stops at the shorter list and
    /// would otherwise miss extra entries.
    /// </summary>
    private static bool HasSameTokenPeriodValues(TokenPeriodEvidence left, TokenPeriodEvidence right)
        => left.Available == right.Available &&
            left.VerificationState == right.VerificationState &&
            left.Usage == right.Usage &&
            left.CacheHitRate == right.CacheHitRate &&
            left.ModelUsages.Count == right.ModelUsages.Count &&
            left.ModelUsages.Zip(right.ModelUsages, (leftModel, rightModel)
                => leftModel.Model == rightModel.Model && leftModel.Usage == rightModel.Usage)
                .All(equal => equal);
    public string SnapshotLabel => !string.IsNullOrWhiteSpace(SnapshotId) ? "Snapshot" : "Snapshot";
    public string LastScanText => LastScan;
    public string LastScanAgeText => "latest";

    /// <summary>
    /// Assigning an equal value returns early, so bindings get no spurious change event. The same
    /// guard pattern is used by the BoM status setters below.
    /// </summary>
    public string BomRepairPackagePath
    {
        get => _bomRepairPackagePath;
        set
        {
            if (_bomRepairPackagePath == value)
            {
                return;
            }

            _bomRepairPackagePath = value;
            OnPropertyChanged(nameof(BomRepairPackagePath));
        }
    }

    /// <summary>
    /// Besides its own text, a send status change also refreshes the widget issue texts, because
    /// those properties read this value.
    /// </summary>
    public string BomDryRunSendStatus
    {
        get => _bomDryRunSendStatus;
        private set
        {
            if (_bomDryRunSendStatus == value)
            {
                return;
            }

            _bomDryRunSendStatus = value;
            OnPropertyChanged(nameof(BomDryRunSendStatus));
            OnPropertyChanged(nameof(BomDryRunSendStatusText));
            OnPropertyChanged(nameof(WidgetIssueText));
            OnPropertyChanged(nameof(WidgetIssueDetailText));
            OnPropertyChanged(nameof(WidgetIssueCompactDetailText));
        }
    }

    public string BomDryRunSendStatusText
        => ResolveBomStatusText(BomDryRunSendStatus);

    public ICommand SendBomDryRunCommand { get; }

    public string BomRepairRoundId
    {
        get => _bomRepairRoundId;
        set
        {
            if (_bomRepairRoundId == value)
            {
                return;
            }

            _bomRepairRoundId = value;
            OnPropertyChanged(nameof(BomRepairRoundId));
        }
    }

    public string BomReceiveStatus
    {
        get => _bomReceiveStatus;
        private set
        {
            if (_bomReceiveStatus == value)
            {
                return;
            }

            _bomReceiveStatus = value;
            OnPropertyChanged(nameof(BomReceiveStatus));
            OnPropertyChanged(nameof(BomReceiveStatusText));
        }
    }

    public string BomReceiveStatusText
        => ResolveBomStatusText(BomReceiveStatus);

    public string BomReceiveBody
    {
        get => _bomReceiveBody;
        private set
        {
            if (_bomReceiveBody == value)
            {
                return;
            }

            _bomReceiveBody = value;
            OnPropertyChanged(nameof(BomReceiveBody));
        }
    }

    public ICommand ReceiveBomReplyCommand { get; }

    /// <summary>
    /// Rebuilds the default tool statuses because the synthesized BoM install record depends on
    /// this flag. An overridden status set is left as is. The BoM widget properties and the tool
    /// bench are then notified.
    /// </summary>
    public bool BomLightEnabled
    {
        get => _bomLightEnabled;
        private set
        {
            if (_bomLightEnabled == value)
            {
                return;
            }

            _bomLightEnabled = value;
            if (!_toolStatusesOverridden)
            {
                _toolStatuses = CreateDefaultToolStatuses();
            }
            OnPropertyChanged(nameof(BomLightEnabled));
            OnPropertyChanged(nameof(BomLightStatusText));
            OnPropertyChanged(nameof(BomLightStatusLabel));
            OnPropertyChanged(nameof(WidgetBomText));
            OnPropertyChanged(nameof(WidgetBomLabel));
            OnPropertyChanged(nameof(WidgetBomConnectionText));
            OnPropertyChanged(nameof(WidgetBomConnectionBrush));
            OnPropertyChanged(nameof(WidgetBomConnectionDotBrush));
            NotifyCompactToolBenchChanged();
        }
    }

    public string BomLightStatusText => Ui.BomStatusText(BomLightEnabled);
    public string BomLightStatusLabel => Ui.BomStatusText(BomLightEnabled);

    /// <summary>
    /// Enabling is refused when the access policy denies BomForCodex. In that case the field stays
    /// false and the send status becomes "BoM unavailable". A change notification is still raised
    /// so a two-way bound toggle re-reads false and snaps back. Disabling is never blocked.
    /// </summary>
    public bool BomRepairChatEnabled
    {
        get => _bomRepairChatEnabled;
        set
        {
            if (_bomRepairChatEnabled == value)
            {
                return;
            }

            if (value && !CanUseBomForCodex())
            {
                BomDryRunSendStatus = "BoM unavailable";
                OnPropertyChanged(nameof(BomRepairChatEnabled));
                OnPropertyChanged(nameof(WidgetGateText));
                OnPropertyChanged(nameof(WidgetGateLabel));
                NotifyCompactToolBenchChanged();
                return;
            }

            // The setting is persisted before the fields change, so if persistence throws, the
            // in-memory flags keep their old values. BomLightEnabled then mirrors the new value
            // through its own setter, which also rebuilds the tool statuses.
            PersistBomRepairChatSetting(value);
            _bomRepairChatEnabled = value;
            BomLightEnabled = value;
            OnPropertyChanged(nameof(BomRepairChatEnabled));
            OnPropertyChanged(nameof(WidgetGateText));
            OnPropertyChanged(nameof(WidgetGateLabel));
            NotifyCompactToolBenchChanged();
        }
    }

    private bool CanUseBomForCodex()
        => ProductAccessPolicy.Evaluate(_accountConfig, ProductFeature.BomForCodex).Allowed;

    /// <summary>
    /// Writes the backing fields directly so nothing is persisted. The default tool statuses are
    /// rebuilt as the light setter would, and the caller raises the notifications afterwards.
    /// Only the in-memory state is cleared, so a
    /// stored enabled setting is left untouched.
    /// </summary>
    private void DisableBomIfAccountCannotUseExternalTools()
    {
        if (CanUseBomForCodex())
        {
            return;
        }

        _bomRepairChatEnabled = false;
        _bomLightEnabled = false;
        // The same override guard as the BomLightEnabled setter applies, so an overridden status
        // set survives an account change.
        if (!_toolStatusesOverridden)
        {
            _toolStatuses = CreateDefaultToolStatuses();
        }
    }

    public string SnapshotId { get; }
    public string LastScan { get; }
    public IReadOnlyList<CollectorRowViewModel> Collectors { get; }
    public IReadOnlyList<FindingRowViewModel> Findings { get; }
    public IReadOnlyList<ActionRowViewModel> Actions { get; }
    /// <summary>
    /// Uses the same case-insensitive first-match lookup as FindAction, written inline.
    /// </summary>
    public ActionRowViewModel? LowTokenProjectPackAction
        => Actions.FirstOrDefault(action => string.Equals(action.ToolId, "A_BUILD_BIG_PROJECT_CONTEXT_PACK", StringComparison.OrdinalIgnoreCase));
    public ActionRowViewModel? OpenTunStatusAction => FindAction("A_OPENTUN_STATUS");
    public ActionRowViewModel? CsdHealthAction => FindAction("A_CSD_HEALTH");
    public ActionRowViewModel? CodexSwitchStatusAction => FindAction("A_CODEXSWITCH_STATUS");
    public ActionRowViewModel? CodeGraphStatusAction => FindAction("A_CODEGRAPH_STATUS");
    public ActionRowViewModel? RecommendedAction { get; }
    public bool HasRecommendedAction => RecommendedAction is not null;

    /// <summary>
    /// Returns the first action whose ToolId matches ignoring case, or null when none does. The
    /// null result drives the "off" text in ResolveActionToolMetaText.
    /// </summary>
    private ActionRowViewModel? FindAction(string toolId)
        => Actions.FirstOrDefault(action => string.Equals(action.ToolId, toolId, StringComparison.OrdinalIgnoreCase));

    public string RecommendedActionTitleText => "Recommended Next Action";
    public string RecommendedActionPrimaryText => RecommendedAction?.PrimaryCommandText ?? "";
    public string RecommendedActionSafetyText => RecommendedAction is null ? "" : RecommendedAction.SafetyLevel + " safe write";
    /// <summary>
    /// Matches the alert title exactly, so any other title yields an empty reason. For persistence,
    /// "seen " is removed case-insensitively: a detail of "seen 3 scans" becomes "Repair suggestion
    /// persisted in 3 scans".
    /// </summary>
    public string RecommendedActionReasonText => TrendDelta.AlertTitleText switch
    {
        "Token pace rising" => "Token pace is " + TrendDelta.TokenPaceText,
        "Repair suggestion persists" => "Repair suggestion persisted in " + TrendDelta.SuggestionPersistenceDetailText.Replace("seen ", "", StringComparison.OrdinalIgnoreCase),
        "Project pressure rising" => "Project pressure rose " + TrendDelta.ProjectDriftText,
        _ => ""
    };
    /// <summary>
    /// Walks the handoff stages in order. Without a ready pack it shows the trend reason. With a
    /// pack but no reply it shows "Request accepted" or "Pack ready" depending on acceptance. Once
    /// a reply arrives it shows "Reply received".
    /// </summary>
    public string RecommendedActionStatusText
    {
        get
        {
            if (!LowTokenHandoffReady)
            {
                return RecommendedActionReasonText;
            }

            if (!BomReplyReceived)
            {
                return BomHandoffAccepted ? "Request accepted" : "Pack ready";
            }

            return "Reply received";
        }
    }
    public string RecommendedActionOutputPathText => LowTokenHandoffReady ? LowTokenProjectPackPath : "";
    /// <summary>
    /// Follows the same three stages as the status text, naming the step the user should take next.
    /// </summary>
    public string RecommendedActionNextStepText
    {
        get
        {
            if (!LowTokenHandoffReady)
            {
                return "Build metadata pack first";
            }

            if (!BomReplyReceived)
            {
                return BomHandoffAccepted ? "Wait for structured result" : "Use pack in Codex";
            }

            return "Review reply";
        }
    }
    public bool BomHandoffAccepted => _bomHandoffAccepted;
    public string BomHandoffTargetId => _bomHandoffTargetId;
    public string BomHandoffRoundId => _bomHandoffRoundId;
    /// <summary>
    /// Codes of zero or below display as empty text. Positive codes use invariant culture so the
    /// digits are not culture-formatted.
    /// </summary>
    public string BomHandoffStatusCodeText => _bomHandoffStatusCode <= 0 ? "" : _bomHandoffStatusCode.ToString(CultureInfo.InvariantCulture);
    public bool BomReplyReceived => _bomReplyReceived;
    public string BomReplyTargetId => _bomReplyTargetId;
    public string BomReplyStatusCodeText => _bomReplyStatusCode <= 0 ? "" : _bomReplyStatusCode.ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// The reply body is previewed only after a reply is marked received. Before that, both this
    /// preview and the boundary text are empty.
    /// </summary>
    public string RecommendedActionReplyPreviewText => BomReplyReceived ? ShortenPreview(BomReceiveBody) : "";
    public string RecommendedActionExecutionBoundaryText => BomReplyReceived ? "No auto execution" : "";
    public string LowTokenCodeGraphStatusText { get; }
    public string LowTokenCodeGraphDetailText { get; }
}
