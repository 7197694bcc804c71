/*
 * Supplies the health console's widget values and its voice-input settings actions. Voice-input
 * methods edit private drafts and config, set a shared save-status string, and then raise
 * PropertyChanged by name, because the dependent getters are computed and raise no notifications
 * of their own. Token figures combine the recorded ledger, live sampled usage and a token trend.
 * Weekly and monthly totals fall back to monitoring summaries until an observed token_count
 * exists. Raw gauges turn counts into bar widths and three-tier colours through shared helpers.
 * Tool rows look up a status by string key and map its state to text, toggle text and a dot brush.
 */
using System;
using System.Globalization;
using System.Net.Http;
using System.Threading.Tasks;
using Avalonia.Media;
using CodexWatchdog.App.VoiceInput;
using CodexWatchdog.Collectors;
using CodexWatchdog.Core;

namespace CodexWatchdog.App.ViewModels;

public sealed partial class HealthConsoleViewModel
{
    /// <summary>
    /// Priority is recording, then transcribing, then enabled, then disabled. A new brush is built
    /// on every read.
    /// </summary>
    public IBrush WidgetVoiceInputButtonBrush => new SolidColorBrush(
        IsVoiceInputRecording ? Color.Parse("#3B310F")
        : IsVoiceInputTranscribing ? Color.Parse("#12313D")
        : VoiceInputEnabled ? Color.Parse("#162022")
        : Color.Parse("#11191B"));

    /// <summary>
    /// Computed from the current config and runtime status. ApplyVoiceInputRunResult raises this
    /// name so the widget re-reads it after each run.
    /// </summary>
    public string WidgetVoiceInputOverviewText => Ui.VoiceInputOverview(
        VoiceInputEnabled,
        _voiceInputConfig.Hotkey,
        _voiceInputConfig.ApiBaseUrl,
        _voiceInputConfig.TranscriptionModel,
        _voiceInputConfig.PolishModel,
        VoiceInputRuntimeStatusText);

    /// <summary>
    /// A blank or whitespace-only input only sets the missing-key status and returns without
    /// calling the store. The input box is cleared only after SaveAsync completes. If the save
    /// throws, the typed key and the previous status remain.
    /// </summary>
    public async Task SaveVoiceInputApiKeyAsync(IVoiceInputSecretStore secretStore, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(secretStore);
        var apiKey = VoiceInputApiKeyInput.Trim();
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            _voiceInputSaveStatus = Ui.VoiceInputApiKeyMissing;
            OnPropertyChanged(nameof(VoiceInputSaveStatusText));
            return;
        }

        await secretStore.SaveAsync(_voiceInputConfig.ApiKeyCredentialName, apiKey, cancellationToken);
        // The backing field is written directly, bypassing the setter, so both notifications are
        // raised explicitly below.
        _voiceInputApiKeyInput = "";
        _voiceInputSaveStatus = Ui.VoiceInputApiKeySaved;
        OnPropertyChanged(nameof(VoiceInputApiKeyInput));
        OnPropertyChanged(nameof(VoiceInputSaveStatusText));
    }

    /// <summary>
    /// Follows the same steps as SaveVoiceInputApiKeyAsync, but uses the polish input and the
    /// polish credential name. Both methods write the same save-status field, so the last call
    /// decides the message shown.
    /// </summary>
    public async Task SaveVoiceInputPolishApiKeyAsync(IVoiceInputSecretStore secretStore, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(secretStore);
        var apiKey = VoiceInputPolishApiKeyInput.Trim();
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            _voiceInputSaveStatus = Ui.VoiceInputPolishApiKeyMissing;
            OnPropertyChanged(nameof(VoiceInputSaveStatusText));
            return;
        }

        await secretStore.SaveAsync(_voiceInputConfig.PolishApiKeyCredentialName, apiKey, cancellationToken);
        _voiceInputPolishApiKeyInput = "";
        _voiceInputSaveStatus = Ui.VoiceInputPolishApiKeySaved;
        OnPropertyChanged(nameof(VoiceInputPolishApiKeyInput));
        OnPropertyChanged(nameof(VoiceInputSaveStatusText));
    }

    /// <summary>
    /// A null hotkey becomes an empty draft. The call then commits every voice-input draft through
    /// ApplyVoiceInputSettings, not just the hotkey, and returns its result.
    /// </summary>
    public bool CaptureVoiceInputHotkey(string hotkey)
    {
        VoiceInputHotkeyDraft = hotkey ?? "";
        return ApplyVoiceInputSettings();
    }

    public bool ApplyVoiceInputSettings()
    {
        // If the hotkey draft is rejected, only the invalid-hotkey status changes. The config,
        // drafts and persisted settings stay as they were.
        if (!IsAllowedVoiceInputHotkey(CodexWatchdog.App.VoiceInput.VoiceInputHotkey.Parse(_voiceInputHotkeyDraft)))
        {
            _voiceInputSaveStatus = Ui.VoiceInputHotkeyInvalid;
            OnPropertyChanged(nameof(VoiceInputSaveStatusText));
            return false;
        }

        // Only the hotkey and transcription model come from drafts. The API base URL, polish base
        // URL and polish model are always taken from fresh defaults.
        var defaults = VoiceInputConfig.CreateDefault();
        var apiBaseUrl = defaults.ApiBaseUrl;
        // A blank transcription-model draft falls back to the default model; otherwise the draft
        // is trimmed.
        var transcriptionModel = string.IsNullOrWhiteSpace(_voiceInputTranscriptionModelDraft) ? defaults.TranscriptionModel : _voiceInputTranscriptionModelDraft.Trim();
        var polishApiBaseUrl = defaults.PolishApiBaseUrl;
        var polishModel = defaults.PolishModel;
        // The `with` copy keeps every other field, such as Enabled and both credential names, from
        // the current config.
        _voiceInputConfig = _voiceInputConfig with
        {
            Hotkey = _voiceInputHotkeyDraft.Trim(),
            ApiBaseUrl = apiBaseUrl,
            TranscriptionModel = transcriptionModel,
            PolishApiBaseUrl = polishApiBaseUrl,
            PolishModel = polishModel
        };
        // Drafts are re-synced from the committed config, so trimmed and defaulted values show up
        // in the edit fields.
        SetVoiceInputDrafts(_voiceInputConfig);
        _voiceInputSaveStatus = Ui.VoiceInputSettingsApplied;
        PersistVoiceInputSetting(_voiceInputConfig);
        NotifyVoiceInputSettingsChanged(includeDraft: true);
        return true;
    }

    /// <summary>
    /// A valid hotkey needs at least one modifier or a function key. For example, Key "A" with no
    /// modifier is rejected, "A" with Control is accepted, and "F5" alone is accepted.
    /// </summary>
    private static bool IsAllowedVoiceInputHotkey(VoiceInputHotkey hotkey) =>
        hotkey.IsValid && (hotkey.Control || hotkey.Alt || hotkey.Shift || IsFunctionKey(hotkey.Key));

    /// <summary>
    /// Matches "F1" through "F24" with an uppercase F. For example, "F25" and "F0" fail the range
    /// check, "f5" fails the 'F' test, and "Fx" fails TryParse.
    /// </summary>
    private static bool IsFunctionKey(string key) =>
        key.Length is >= 2 and <= 3 &&
        key[0] == 'F' &&
        int.TryParse(key[1..], out var number) &&
        number is >= 1 and <= 24;

    /// <summary>
    /// Everything returns to defaults except Enabled and the two credential names. Keeping those
    /// leaves the on/off state unchanged and still points at the already saved secrets.
    /// </summary>
    public void ResetVoiceInputDefaults()
    {
        var defaults = VoiceInputConfig.CreateDefault();
        _voiceInputConfig = defaults with { Enabled = _voiceInputConfig.Enabled, ApiKeyCredentialName = _voiceInputConfig.ApiKeyCredentialName, PolishApiKeyCredentialName = _voiceInputConfig.PolishApiKeyCredentialName };
        SetVoiceInputDrafts(_voiceInputConfig);
        _voiceInputSaveStatus = Ui.VoiceInputDefaultsRestored;
        PersistVoiceInputSetting(_voiceInputConfig);
        NotifyVoiceInputSettingsChanged(includeDraft: true);
    }

    public int ClearVoiceInputRecordings(string directory)
    {
        // A blank or missing directory reports "none" and returns 0 without touching the disk.
        if (string.IsNullOrWhiteSpace(directory) || !System.IO.Directory.Exists(directory))
        {
            _voiceInputSaveStatus = Ui.VoiceInputRecordingsNone;
            OnPropertyChanged(nameof(VoiceInputSaveStatusText));
            return 0;
        }

        var removed = 0;
        // Only files named voice-*.wav directly inside the directory are matched; subfolders are
        // not searched.
        foreach (var file in System.IO.Directory.EnumerateFiles(directory, "voice-*.wav", System.IO.SearchOption.TopDirectoryOnly))
        {
            try
            {
                System.IO.File.Delete(file);
                removed++;
            }
            catch
            {
                // Keep clearing the remaining files; report the count that could be removed.
            }
        }

        // The count includes only deletions that succeeded. For example, with three matches and
        // one locked file it returns 2. If every delete fails, the status reads "none" even though
        // files exist.
        _voiceInputSaveStatus = removed > 0 ? Ui.VoiceInputRecordingsCleared(removed) : Ui.VoiceInputRecordingsNone;
        OnPropertyChanged(nameof(VoiceInputSaveStatusText));
        return removed;
    }

    public void ApplyVoiceInputRunResult(VoiceInputRunResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        // Key problems also update the voice catalog status. A missing key stores a fixed code
        // string, while a rejected key stores the result's message.
        if (result.Status is VoiceInputRunStatus.MissingApiKey or VoiceInputRunStatus.ApiKeyRejected)
        {
            _voiceCatalogStatus = result.Status == VoiceInputRunStatus.MissingApiKey ? "missing_vallelia_key" : result.Message;
            OnPropertyChanged(nameof(VoiceCatalogStatusText));
        }
        _voiceInputLastRunStatus = result.Status;
        // The detail prefers the transcript and uses the message only when the transcript is
        // blank.
        _voiceInputLastRunDetail = string.IsNullOrWhiteSpace(result.Transcript) ? result.Message : result.Transcript;
        // These five names cover every widget property that reads the last run status or detail.
        OnPropertyChanged(nameof(VoiceInputRuntimeStatusText));
        OnPropertyChanged(nameof(WidgetVoiceInputTooltipText));
        OnPropertyChanged(nameof(WidgetVoiceInputOverviewText));
        OnPropertyChanged(nameof(WidgetVoiceInputIconBrush));
        OnPropertyChanged(nameof(WidgetVoiceInputButtonBrush));
    }

    /// <summary>
    /// WidgetGateText and WidgetGateLabel return identical text from the same flag.
    /// </summary>
    public string WidgetGateText => Ui.GateText(BomRepairChatEnabled);
    public string WidgetGateLabel => Ui.GateText(BomRepairChatEnabled);
    public string WidgetCodexTokenText => TokenLedger.CompactTotalText;
    public string WidgetLiveTokenText => TokenLedgerSummaryViewModel.FormatCompact(_liveTokenUsage.TotalTokens);
    /// <summary>
    /// Takes the first Day summary. If none exists it falls back to the selected summary, which may
    /// belong to another period.
    /// </summary>
    public MonitoringDataSummaryViewModel DailyMonitoringData =>
        MonitoringDataSummaries.FirstOrDefault(summary => summary.Period == MonitoringDataPeriod.Day) ?? SelectedMonitoringData;
    public TokenUsage WidgetDailyTokenUsage => TokenTrend.CurrentDayUsage;
    /// <summary>True once a token trend backed by an observed token_count event is shown.</summary>
    public bool HasExactTokenTrend => TokenTrend.LatestObservedAt is not null;
    /// <summary>
    /// Shows "..." until an observed token_count event backs the trend.
    /// </summary>
    public string WidgetDailyTokenText => HasExactTokenTrend
        ? TokenLedgerSummaryViewModel.FormatCompact(WidgetDailyTokenUsage.TotalTokens)
        : "...";
    public string WidgetDailyTokenWindowText => DailyMonitoringData.WindowText;
    public MonitoringDataSummaryViewModel WeeklyMonitoringData =>
        MonitoringDataSummaries.FirstOrDefault(summary => summary.Period == MonitoringDataPeriod.Week) ?? SelectedMonitoringData;
    /// <summary>
    /// Uses the trend's week total once the trend is exact. Until then it uses the weekly summary's
    /// total, with other fields zeroed.
    /// </summary>
    public TokenUsage WidgetWeeklyTokenUsage => ResolveCurrentPeriodUsage(TokenTrend.CurrentWeekUsage, WeeklyMonitoringData);
    public string WidgetWeeklyTokenText => TokenLedgerSummaryViewModel.FormatCompact(WidgetWeeklyTokenUsage.TotalTokens);
    public MonitoringDataSummaryViewModel MonthlyMonitoringData =>
        MonitoringDataSummaries.FirstOrDefault(summary => summary.Period == MonitoringDataPeriod.Month) ?? SelectedMonitoringData;
    public TokenUsage WidgetMonthlyTokenUsage => ResolveCurrentPeriodUsage(TokenTrend.CurrentMonthUsage, MonthlyMonitoringData);
    public string WidgetMonthlyTokenText => TokenLedgerSummaryViewModel.FormatCompact(WidgetMonthlyTokenUsage.TotalTokens);
    public string WidgetTokenTooltipText => BuildWidgetTokenTooltipText();
    /// <summary>
    /// Each raw gauge pairs a bar scaled to a "full" value with warn and hot colour thresholds. For
    /// example, 300 SQLite threads gives 300/500 × 38 = 22.8 wide, and the warn colour because 250
    /// ≤ 300 &lt; 420.
    /// </summary>
    public string RawSqliteValueText => FormatCompactRaw(SessionResume.SqliteThreadCount);
    public double RawSqliteBarWidth => ResolveRawBarWidth(SessionResume.SqliteThreadCount, 500);
    public IBrush RawSqliteBarBrush => ResolveRawBarBrush(SessionResume.SqliteThreadCount, 250, 420);
    public string RawJsonlValueText => FormatCompactRaw(SessionResume.JsonlSessionMetaCount);
    public double RawJsonlBarWidth => ResolveRawBarWidth(SessionResume.JsonlSessionMetaCount, 500);
    public IBrush RawJsonlBarBrush => ResolveRawBarBrush(SessionResume.JsonlSessionMetaCount, 250, 420);
    public string RawFilesValueText => FormatCompactRaw(ProjectPressure.SourceFileCount);
    public double RawFilesBarWidth => ResolveRawBarWidth(ProjectPressure.SourceFileCount, 3000);
    public IBrush RawFilesBarBrush => ResolveRawBarBrush(ProjectPressure.SourceFileCount, 1200, 2400);
    /// <summary>
    /// The " source" suffix is removed case-insensitively, so only the size remains.
    /// </summary>
    public string RawSourceValueText => ProjectPressure.SourceSizeText.Replace(" source", "", StringComparison.OrdinalIgnoreCase);
    public double RawSourceBarWidth => ResolveRawBarWidth(ProjectPressure.SourceBytes, 30_000_000);
    public IBrush RawSourceBarBrush => ResolveRawBarBrush(ProjectPressure.SourceBytes, 12_000_000, 24_000_000);
    /// <summary>
    /// The text shows "..." while the trend is inexact, but the bar and colour below still read
    /// CurrentDayUsage.
    /// </summary>
    public string RawTokenValueText => WidgetDailyTokenText;
    public double RawTokenBarWidth => ResolveRawBarWidth(WidgetDailyTokenUsage.TotalTokens, 100_000_000);
    public IBrush RawTokenBarBrush => ResolveRawBarBrush(WidgetDailyTokenUsage.TotalTokens, 50_000_000, 85_000_000);
    public string RawFindingValueText => FormatCompactRaw(FindingCount);
    public double RawFindingBarWidth => ResolveRawBarWidth(FindingCount, 12);
    public IBrush RawFindingBarBrush => ResolveRawBarBrush(FindingCount, 4, 9);
    public string ToolBomMetaText => ResolvedLanguage == "zh"
        ? "修复投递 · " + ResolveToolStateText(GetToolStatus("bom").State)
        : "Repair lane · " + ResolveToolStateText(GetToolStatus("bom").State);
    /// <summary>
    /// Arguments are the tool key, the Chinese description, the Chinese when-to-use hint, the
    /// English description, and the English when-to-use hint.
    /// </summary>
    public string ToolBomTooltipText => BuildToolTooltip(
        "bom",
        "把 LCwd 发现的问题和修复包发到 Codex 可见修复通道。",
        "Codex 需要自修复、可见投递或修复会话接力时。",
        "sends LCwd findings and repair packages only through a verified visible ChatGPT Desktop repair route.",
        "Codex needs visible repair help or a guided self-repair handoff.");
    public string ToolBomToggleText => ResolveToolToggleText(GetToolStatus("bom").State);
    public IBrush ToolBomDotBrush => ResolveToolDotBrush(GetToolStatus("bom").State);
    public string ToolCodeGraphMetaText => ResolveToolStateText(GetToolStatus("codegraph").State);
    public string ToolCodeGraphTooltipText => BuildToolTooltip(
        "codegraph",
        "为大项目建立代码索引，让 Codex 少读文件、多问索引。",
        "降低 token 压力、加快大仓排障和定位符号时。",
        "indexes large projects so Codex can ask focused code questions instead of rereading files.",
        "you need to reduce token pressure and speed up large-repo debugging.");
    public string ToolCodeGraphToggleText => ResolveToolToggleText(GetToolStatus("codegraph").State);
    public IBrush ToolCodeGraphDotBrush => ResolveToolDotBrush(GetToolStatus("codegraph").State);
    public string ToolOpenTunMetaText => ResolveToolStateText(GetToolStatus("opentun").State);
    public string ToolOpenTunTooltipText => BuildToolTooltip(
        "opentun",
        "检查 Codex 使用的网络通道和代理路线。",
        "API 访问不稳、代理异常、远端连接失败或怀疑网络链路影响 Codex 时。",
        "checks the network tunnel used by Codex connectivity.",
        "API access, proxy routes, or remote calls look unstable.");
    public string ToolOpenTunToggleText => ResolveToolToggleText(GetToolStatus("opentun").State);
    public IBrush ToolOpenTunDotBrush => ResolveToolDotBrush(GetToolStatus("opentun").State);
    public string ToolCsdMetaText => ResolveToolStateText(GetToolStatus("csd").State);
    public string ToolCsdTooltipText => BuildToolTooltip(
        "csd",
        "做 Codex 服务诊断和备份健康检查。",
        "启动慢、后台服务异常、恢复失败、备份状态不确定时。",
        "runs Codex service diagnostics and backup health checks.",
        "startup, local service, or restore health looks suspicious.");
    public string ToolCsdToggleText => ResolveToolToggleText(GetToolStatus("csd").State);
    public IBrush ToolCsdDotBrush => ResolveToolDotBrush(GetToolStatus("csd").State);
    public string ToolCodexSwitchMetaText => ResolveToolStateText(GetToolStatus("codexswitch").State);
    public string ToolCodexSwitchTooltipText => BuildToolTooltip(
        "codexswitch",
        "检查 Codex provider / profile / 模型路线。",
        "切换 API、账号或模型后，发现 Codex 走错配置、错误模型或错误账号路线时。",
        "checks provider/profile routing.",
        "Codex appears on the wrong model or account route, or after switching APIs.");
    public string ToolCodexSwitchToggleText => ResolveToolToggleText(GetToolStatus("codexswitch").State);
    public IBrush ToolCodexSwitchDotBrush => ResolveToolDotBrush(GetToolStatus("codexswitch").State);
    /// <summary>
    /// The gap is measured relative to the recorded total. For example, recorded 1000 and live 950
    /// gives 50/1000 = "5%", and recorded 3000 with live 1000 gives "66.7%". If either side is zero
    /// or negative, it shows the sampling text instead.
    /// </summary>
    public string WidgetDualLedgerDeltaText
    {
        get
        {
            var recorded = TokenLedger.Usage.TotalTokens;
            var live = _liveTokenUsage.TotalTokens;
            if (recorded <= 0 || live <= 0)
            {
                return Ui.Sampling;
            }

            var delta = Math.Abs(recorded - live);
            var percent = (double)delta / Math.Max(1, recorded) * 100d;
            return $"{percent:0.#}%";
        }
    }
    public string WidgetCodexInputTokenText => TokenLedgerSummaryViewModel.FormatCompact(TokenLedger.Usage.InputTokens);
    public string WidgetCodexOutputTokenText => TokenLedgerSummaryViewModel.FormatCompact(TokenLedger.Usage.OutputTokens);
    /// <summary>
    /// High confidence is claimed as soon as at least one session has recorded usage.
    /// </summary>
    public string WidgetCodexConfidenceText => TokenLedger.SessionsWithUsageCount <= 0 ? Ui.NoTokenEvents : Ui.HighConfidence;
    public string WidgetLiveInputTokenText => TokenLedgerSummaryViewModel.FormatCompact(_liveTokenUsage.InputTokens);
    public string WidgetLiveOutputTokenText => TokenLedgerSummaryViewModel.FormatCompact(_liveTokenUsage.OutputTokens);
    public string WidgetLiveConfidenceText => _liveTokenUsage.TotalTokens <= 0 ? Ui.Sampling : Ui.SamplingWindowAccurate;
    public string WidgetTokenMeterHint => ResolvedLanguage == "zh" ? "记录值 vs 实测值" : "Recorded vs sampled";
    public string WidgetDataPeriodText => SelectedMonitoringData.LabelText;
    /// <summary>
    /// For the Day period it shows the event count and today's total once the trend is exact, or a
    /// reading message before that. Any other period shows the selected summary's entry and token
    /// text.
    /// </summary>
    public string WidgetMonitoringDataText =>
        SelectedMonitoringData.Period == MonitoringDataPeriod.Day
            ? HasExactTokenTrend
                ? ResolvedLanguage == "zh"
                    ? $"{TokenLedgerSummaryViewModel.FormatNumber(TokenTrend.CurrentDayEventCount)} 条 token 记录 · 今日 {TokenLedgerSummaryViewModel.FormatNumber(WidgetDailyTokenUsage.TotalTokens)} tokens"
                    : $"{TokenLedgerSummaryViewModel.FormatNumber(TokenTrend.CurrentDayEventCount)} token events · today {TokenLedgerSummaryViewModel.FormatNumber(WidgetDailyTokenUsage.TotalTokens)} tokens"
                : ResolvedLanguage == "zh" ? "正在读取精确 token_count..." : "Reading exact token_count..."
            : $"{SelectedMonitoringData.EntryText} · {SelectedMonitoringData.TokenText}";
    /// <summary>
    /// Builds a multi-line tooltip with the same rows in both languages. The input/output row uses
    /// today's usage, while "Codex record" is the ledger's overall total. The model-mix line always
    /// comes last.
    /// </summary>
    private string BuildWidgetTokenTooltipText()
    {
        var todayUsage = WidgetDailyTokenUsage;
        var todayText = HasExactTokenTrend ? TokenLedgerSummaryViewModel.FormatNumber(todayUsage.TotalTokens) : ResolvedLanguage == "zh" ? "正在读取精确 token_count" : "reading exact token_count";
        var weekUsage = WidgetWeeklyTokenUsage;
        var monthUsage = WidgetMonthlyTokenUsage;
        var currentModelText = string.IsNullOrWhiteSpace(WidgetCurrentModelText) ? ResolvedLanguage == "zh" ? "未识别" : "Unknown" : WidgetCurrentModelText;
        var modelSnapshotLine = BuildWidgetTokenModelSnapshotLine();

        return ResolvedLanguage == "zh"
            ? string.Join(Environment.NewLine,
                "Token 快照",
                $"今日累计: {todayText}",
                $"过去 1 小时: {TokenLedgerSummaryViewModel.FormatNumber(TokenTrend.LastHourUsage.TotalTokens)}",
                $"过去 24 小时: {TokenLedgerSummaryViewModel.FormatNumber(TokenTrend.Last24HoursUsage.TotalTokens)}",
                $"本周(周一-周日): {TokenLedgerSummaryViewModel.FormatNumber(weekUsage.TotalTokens)}",
                $"本月(1号-月末): {TokenLedgerSummaryViewModel.FormatNumber(monthUsage.TotalTokens)}",
                $"当前模型: {currentModelText}",
                $"Codex 记录: {TokenLedgerSummaryViewModel.FormatNumber(TokenLedger.Usage.TotalTokens)}",
                $"输入/输出: {TokenLedgerSummaryViewModel.FormatNumber(todayUsage.InputTokens)} / {TokenLedgerSummaryViewModel.FormatNumber(todayUsage.OutputTokens)}",
                $"实采增量: {TokenLedgerSummaryViewModel.FormatNumber(_liveTokenUsage.TotalTokens)}",
                modelSnapshotLine)
            : string.Join(Environment.NewLine,
                "Token snapshot",
                $"Today total: {todayText}",
                $"Last hour: {TokenLedgerSummaryViewModel.FormatNumber(TokenTrend.LastHourUsage.TotalTokens)}",
                $"Last 24h: {TokenLedgerSummaryViewModel.FormatNumber(TokenTrend.Last24HoursUsage.TotalTokens)}",
                $"This week (Mon-Sun): {TokenLedgerSummaryViewModel.FormatNumber(weekUsage.TotalTokens)}",
                $"This month: {TokenLedgerSummaryViewModel.FormatNumber(monthUsage.TotalTokens)} (1-end)",
                $"Current model: {currentModelText}",
                $"Codex record: {TokenLedgerSummaryViewModel.FormatNumber(TokenLedger.Usage.TotalTokens)}",
                $"Input/output: {TokenLedgerSummaryViewModel.FormatNumber(todayUsage.InputTokens)} / {TokenLedgerSummaryViewModel.FormatNumber(todayUsage.OutputTokens)}",
                $"Live sampled: {TokenLedgerSummaryViewModel.FormatNumber(_liveTokenUsage.TotalTokens)}",
                modelSnapshotLine);
    }

    /// <summary>
    /// Before an exact trend exists, this returns a usage built from the summary total, clamped to
    /// zero or more and passed as the last constructor argument, with the other four zeroed.
    /// </summary>
    private TokenUsage ResolveCurrentPeriodUsage(TokenUsage trendUsage, MonitoringDataSummaryViewModel fallbackSummary)
    {
        if (!HasExactTokenTrend)
        {
            return new TokenUsage(0, 0, 0, 0, Math.Max(0, fallbackSummary.Summary.TotalTokens));
        }

        return trendUsage;
    }

    private string BuildWidgetTokenModelSnapshotLine()
    {
        // With no per-model usage, a fixed line explains that the records lack a model dimension.
        if (TokenLedger.ModelUsages.Count == 0)
        {
            return ResolvedLanguage == "zh"
                ? "模型占比: 当前 token 记录未包含模型维度"
                : "Model mix: model dimension not present in token records";
        }

        var otherLabel = ResolvedLanguage == "zh" ? "其他" : "Other";
        // The snapshot parts use a localized label for the remainder and are joined with ", ".
        var models = TokenLedger.CreateModelShareSnapshot(otherLabel);
        var summary = string.Join(", ", models.Select(model => model.TooltipPart));
        return ResolvedLanguage == "zh"
            ? "模型占比: " + summary
            : "Model mix: " + summary;
    }

    /// <summary>
    /// Values below 1000, including negatives, are shown in full with invariant grouping, for
    /// example 999 → "999". Larger values use the compact token format.
    /// </summary>
    private static string FormatCompactRaw(long value) =>
        value < 1000L
            ? value.ToString("N0", CultureInfo.InvariantCulture)
            : TokenLedgerSummaryViewModel.FormatCompact(value);

    /// <summary>
    /// Widths fall between 2.3 and 38. A non-positive value or scale returns 3. Otherwise the ratio
    /// is clamped to 0.06–1 and multiplied by 38: for example, 10 of 500 gives 0.02, clamped to
    /// 0.06, which is 2.28 and rounds to 2.3, while 600 of 500 gives 38.
    /// </summary>
    private static double ResolveRawBarWidth(long value, long hotValue)
    {
        if (value <= 0 || hotValue <= 0)
        {
            return 3;
        }

        return Math.Round(Math.Clamp((double)value / hotValue, 0.06, 1.0) * 38d, 1);
    }

    /// <summary>
    /// Thresholds are inclusive and hot is checked first. For findings with warn 4 and hot 9, a
    /// count of 3 is the low colour, 4 is warn, and 9 is hot.
    /// </summary>
    private static IBrush ResolveRawBarBrush(long value, long warnValue, long hotValue)
    {
        if (value >= hotValue)
        {
            return new SolidColorBrush(Color.Parse("#B94738"));
        }

        if (value >= warnValue)
        {
            return new SolidColorBrush(Color.Parse("#C0832D"));
        }

        return new SolidColorBrush(Color.Parse("#4F7D54"));
    }

    /// <summary>
    /// Active wins over detected. When neither flag is set, the dot is neutral.
    /// </summary>
    private static IBrush ResolveToolDotBrush(bool active, bool detected)
    {
        if (active)
        {
            return new SolidColorBrush(Color.Parse("#4F7D54"));
        }

        return detected
            ? new SolidColorBrush(Color.Parse("#C0832D"))
            : new SolidColorBrush(Color.Parse("#B7A994"));
    }

    /// <summary>
    /// EnabledUnavailable uses the same colour as the hot gauge colour, and InstalledOff the warn colour;
    /// unknown states fall back to a neutral dot.
    /// </summary>
    private static IBrush ResolveToolDotBrush(ToolAvailabilityState state) =>
        state switch
        {
            ToolAvailabilityState.Ready => new SolidColorBrush(Color.Parse("#4F7D54")),
            ToolAvailabilityState.EnabledUnavailable => new SolidColorBrush(Color.Parse("#B94738")),
            ToolAvailabilityState.InstalledOff => new SolidColorBrush(Color.Parse("#C0832D")),
            _ => new SolidColorBrush(Color.Parse("#B7A994"))
        };

    /// <summary>
    /// A null action gives a null decision, which falls through to the neutral dot, as does any
    /// unlisted decision string.
    /// </summary>
    private static IBrush ResolveActionToolDotBrush(ActionRowViewModel? action) =>
        action?.Decision switch
        {
            "Ready" => new SolidColorBrush(Color.Parse("#4F7D54")),
            "NeedsConfirmation" => new SolidColorBrush(Color.Parse("#C0832D")),
            "Blocked" => new SolidColorBrush(Color.Parse("#B94738")),
            _ => new SolidColorBrush(Color.Parse("#B7A994"))
        };
}
