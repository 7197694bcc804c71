/*
 * Backs the health console and desktop widget with status, findings, treatment history, BoM repair
 * chat, tool center actions, account state, language and voice input settings. The constructor
 * takes a scanned snapshot plus many optional services and summaries, puts a default in place of
 * each one left out, and then derives tool statuses, the recommended action and the commands. Most
 * display properties compute their text or brush on every read from the resolved language and
 * current state, so any change to that state must raise PropertyChanged for each dependent name.
 * Voice input settings live in one immutable record that committed setters replace with `with`,
 * persist, and then announce, while draft and key-input properties only hold edits and notify.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Controls.Primitives;
using CodexWatchdog.App.VoiceInput;
using CodexWatchdog.Core;
using CodexWatchdog.Collectors;
using CodexWatchdog.Platform;
using CodexWatchdog.Storage;
using NAudio.Wave;

namespace CodexWatchdog.App.ViewModels
{
    public sealed partial class HealthConsoleViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// May still hold null when no config path is passed in, because the constructor assigns
        /// the argument directly; ConfigPath turns that into an empty string for bindings.
        /// </summary>
        private readonly string _configPath;
        /// <summary>
        /// Stored exactly as passed in, so it can be null; unlike the other services below, no
        /// default sender is put in its place.
        /// </summary>
        private readonly IUiBomRepairSender _bomRepairSender;
        private readonly IOptimizeSkillInstaller _optimizeSkillInstaller;
        private readonly ICodexQuietPrecheck _codexQuietPrecheck;
        private readonly ICodexActiveConversationStopper _codexActiveConversationStopper;
        private readonly IUiToolCenterService _toolCenterService;
        private readonly RepairMethodPackManifest _repairMethodPack;
        /// <summary>
        /// Optional; CanRollbackLastTreatmentLoop reports false whenever it is null, whatever loop
        /// id has been recorded.
        /// </summary>
        private readonly IBoundedTreatmentLoopOrchestrator? _boundedTreatmentLoopOrchestrator;
        private readonly IReadOnlyList<TreatmentSituationAssessment> _treatmentSituations;
        /// <summary>
        /// True only when the caller supplied tool statuses; the constructor uses it to skip
        /// loading local statuses so the supplied values stay as given.
        /// </summary>
        private readonly bool _toolStatusesOverridden;
        /// <summary>
        /// Fixed once at construction, from the argument or the local calendar date at that moment,
        /// and not refreshed if the window stays open past midnight.
        /// </summary>
        private readonly DateOnly _bomRepairDate;
        private bool _bomLightEnabled;
        private bool _bomRepairChatEnabled;
        private bool _bomHandoffAccepted;
        private int _bomHandoffStatusCode;
        private bool _bomReplyReceived;
        private int _bomReplyStatusCode;
        private readonly string _widgetIssueText;
        private MonitoringDataPeriod _selectedMonitoringDataPeriod;
        private string _languagePreference;
        private VoiceInputConfig _voiceInputConfig;
        private VoiceInputRunStatus? _voiceInputLastRunStatus;
        private AccountStatusSummaryViewModel _accountStatus;
        private AccountConfig _accountConfig;
        private BuiltInOptimizeState _builtInOptimizeState;
        /// <summary>
        /// Null until a quiet precheck has run; TreatmentCenterSummaryText treats null like a
        /// passing precheck.
        /// </summary>
        private CodexQuietPrecheckResult? _lastCodexQuietPrecheck;
        private bool _voiceCatalogBusy;
        /// <summary>
        /// Keys compare ignoring case, so "BoM" and "bom" reach the same tool entry; the
        /// constructor replaces this empty map.
        /// </summary>
        private IReadOnlyDictionary<string, ToolRuntimeStatus> _toolStatuses = new Dictionary<string, ToolRuntimeStatus>(StringComparer.OrdinalIgnoreCase);
        private string _bomRepairPackagePath = "";
        private string _bomDryRunSendStatus = "Idle";
        /// <summary>
        /// Round ids are kept as zero-padded text starting at "001", not as numbers.
        /// </summary>
        private string _bomRepairRoundId = "001";
        private string _bomReceiveStatus = "Idle";
        private string _bomReceiveBody = "";
        private string _bomHandoffTargetId = "";
        private string _bomHandoffRoundId = "";
        private string _bomReplyTargetId = "";
        /// <summary>
        /// Starts at TokenUsage.Zero rather than null, so readers need no null check.
        /// </summary>
        private TokenUsage _liveTokenUsage = TokenUsage.Zero;
        private string _lowTokenProjectPackPath = "";
        private string _voiceInputHotkeyDraft = "";
        private string _voiceInputApiBaseUrlDraft = "";
        private string _voiceInputTranscriptionModelDraft = "";
        private string _voiceInputPolishApiBaseUrlDraft = "";
        private string _voiceInputPolishModelDraft = "";
        private string _voiceInputApiKeyInput = "";
        private string _voiceInputPolishApiKeyInput = "";
        private string _voiceInputSaveStatus = "";
        private string _voiceInputLastRunDetail = "";
        private string _builtInOptimizeDetail = "";
        private string _toolCenterStatusText = "";
        private string _lastTreatmentLoopId = "";
        private string _treatmentLoopRollbackStatus = "Idle";
        private string _voiceCatalogStatus = "not_checked";
        /// <summary>
        /// Empty until a voice catalog check fills it; _voiceCatalogStatus starts as "not_checked"
        /// to match.
        /// </summary>
        private string[] _voiceAsrModels = Array.Empty<string>();

        /// <summary>
        /// Only the first ten arguments are required; every later one is optional and receives a
        /// default below. The order of steps in the body matters where later steps read fields set
        /// by earlier ones.
        /// </summary>
        public HealthConsoleViewModel(
            string overallStatus,
            int findingCount,
            string bomStatus,
            string bomTargetId,
            bool bomRepairChatEnabled,
            string snapshotId,
            string lastScan,
            IReadOnlyList<CollectorRowViewModel> collectors,
            IReadOnlyList<FindingRowViewModel> findings,
            IReadOnlyList<ActionRowViewModel> actions,
            string? bomBaseUrl = null,
            bool bomLightEnabled = false,
            string? configPath = null,
            IUiBomRepairSender? bomRepairSender = null,
            DateOnly? bomRepairDate = null,
            string widgetIssueText = "",
            TokenLedgerSummaryViewModel? tokenLedger = null,
            TokenUsageTrend? tokenTrend = null,
            ProjectPressureSummaryViewModel? projectPressure = null,
            SessionResumeSummaryViewModel? sessionResume = null,
            PlatformEnvironmentSummaryViewModel? platformEnvironment = null,
            WslHostBridgeSummaryViewModel? wslHostBridge = null,
            DataConfidenceSummaryViewModel? dataConfidence = null,
            ProbeRegistrySummaryViewModel? probeRegistry = null,
            RepairSuggestionSummaryViewModel? repairSuggestions = null,
            TrendDeltaSummaryViewModel? trendDelta = null,
            CodeGraphToolStatus? lowTokenCodeGraphStatus = null,
            IReadOnlyList<MonitoringDataExportSummary>? monitoringDataSummaries = null,
            MonitoringDataPeriod selectedMonitoringDataPeriod = MonitoringDataPeriod.Day,
            UpdateStatusSummaryViewModel? updateStatus = null,
            FeedbackStatusSummaryViewModel? feedbackStatus = null,
            RepairMethodPackStatusSummaryViewModel? repairMethodPackStatus = null,
            AccountConfig? accountConfig = null,
            VoiceInputConfig? voiceInputConfig = null,
            string? languagePreference = null,
            string? currentModelText = null,
            IOptimizeSkillInstaller? optimizeSkillInstaller = null,
            IReadOnlyList<ActionHistoryEntry>? actionHistoryEntries = null,
            IReadOnlyDictionary<string, ToolRuntimeStatus>? toolStatuses = null,
            IUiToolCenterService? toolCenterService = null,
            ICodexQuietPrecheck? codexQuietPrecheck = null,
            ICodexActiveConversationStopper? codexActiveConversationStopper = null,
            RepairMethodPackManifest? repairMethodPack = null,
            IBoundedTreatmentLoopOrchestrator? boundedTreatmentLoopOrchestrator = null,
            IReadOnlyList<TreatmentSituationAssessment>? treatmentSituations = null)
        {
            OverallStatus = overallStatus;
            FindingCount = findingCount;
            BomStatus = bomStatus;
            BomTargetId = bomTargetId;
            _bomRepairChatEnabled = bomRepairChatEnabled;
            SnapshotId = snapshotId;
            LastScan = lastScan;
            Collectors = collectors;
            Findings = findings;
            Actions = actions;
            // Null, empty or whitespace-only base URLs all fall back to the BomLight base URL of a
            // fresh default WatchdogConfig.
            BomBaseUrl = string.IsNullOrWhiteSpace(bomBaseUrl)
                ? WatchdogConfig.CreateDefault().BomLight.BaseUrl
                : bomBaseUrl;
            _bomLightEnabled = bomLightEnabled;
            _configPath = configPath;
            _bomRepairSender = bomRepairSender;
            // Each missing service gets a built-in implementation, so after this block these
            // fields are never null (the BoM sender and the orchestrator excepted).
            _optimizeSkillInstaller = optimizeSkillInstaller ?? new FileSystemOptimizeSkillInstaller();
            _codexQuietPrecheck = codexQuietPrecheck ?? AlwaysQuietCodexPrecheck.Instance;
            _codexActiveConversationStopper = codexActiveConversationStopper ?? NoopCodexActiveConversationStopper.Instance;
            // The default tool center service is built from the same config path, which may be
            // null here.
            _toolCenterService = toolCenterService ?? UiToolCenterService.CreateDefault(configPath);
            _repairMethodPack = repairMethodPack ?? RepairMethodPackCatalog.BuildDefault();
            _boundedTreatmentLoopOrchestrator = boundedTreatmentLoopOrchestrator;
            // A missing list becomes an empty array, so callers can enumerate it without a null
            // check.
            _treatmentSituations = treatmentSituations ?? Array.Empty<TreatmentSituationAssessment>();
            // Uses local time, not UTC, to pick the date.
            _bomRepairDate = bomRepairDate ?? DateOnly.FromDateTime(DateTime.Now);
            _widgetIssueText = widgetIssueText;
            TokenLedger = tokenLedger ?? TokenLedgerSummaryViewModel.Empty;
            TokenTrend = tokenTrend ?? TokenUsageTrend.Empty;
            ProjectPressure = projectPressure ?? ProjectPressureSummaryViewModel.Empty;
            SessionResume = sessionResume ?? SessionResumeSummaryViewModel.Empty;
            PlatformEnvironment = platformEnvironment ?? PlatformEnvironmentSummaryViewModel.Empty;
            WslHostBridge = wslHostBridge ?? WslHostBridgeSummaryViewModel.Empty;
            DataConfidence = dataConfidence ?? DataConfidenceSummaryViewModel.Empty;
            ProbeRegistry = probeRegistry ?? ProbeRegistrySummaryViewModel.Empty;
            RepairSuggestions = repairSuggestions ?? RepairSuggestionSummaryViewModel.Empty;
            TrendDelta = trendDelta ?? TrendDeltaSummaryViewModel.Empty;
            // Summaries must be built before the next step, because resolving the selected period
            // reads them along with the requested period.
            MonitoringDataSummaries = CreateMonitoringDataSummaryViewModels(monitoringDataSummaries);
            _selectedMonitoringDataPeriod = ResolveSelectedMonitoringDataPeriod(
                MonitoringDataSummaries,
                selectedMonitoringDataPeriod);
            // Only the normalized preference is stored; turning it into a concrete language
            // against the UI culture happens again on every ResolvedLanguage read.
            _languagePreference = LocalizationPreference.Normalize(languagePreference);
            // ForVallelia is applied to both the supplied and the default config before anything
            // reads it, so drafts and getters always see the adjusted record.
            _voiceInputConfig = (voiceInputConfig ?? VoiceInputConfig.CreateDefault()).ForVallelia();
            // Drafts are seeded from the stored config so the settings editors open showing the
            // saved values rather than empty text.
            SetVoiceInputDrafts(_voiceInputConfig);
            UpdateStatus = updateStatus ?? UpdateStatusSummaryViewModel.Disabled;
            // Missing feedback status is built from the default config's feedback section with an
            // empty string and two zero counts.
            FeedbackStatus = feedbackStatus ?? FeedbackStatusSummaryViewModel.FromConfig(WatchdogConfig.CreateDefault().Feedback, "", 0, 0);
            // When absent, the pack status is built from the default catalog and default
            // repair-method config at the Free entitlement, not from the _repairMethodPack field
            // set above.
            RepairMethodPackStatus = repairMethodPackStatus
                ?? RepairMethodPackStatusSummaryViewModel.FromManifest(
                    RepairMethodPackCatalog.BuildDefault(),
                    WatchdogConfig.CreateDefault().RepairMethods,
                    ProductEntitlement.Free);
            // Null or blank model text becomes "", and other text is trimmed, so "  gpt  " is
            // shown as "gpt".
            WidgetCurrentModelText = string.IsNullOrWhiteSpace(currentModelText)
                ? ""
                : currentModelText.Trim();
            TreatmentRecords = CreateTreatmentRecords(actionHistoryEntries);
            // The account config and its status summary are both set before the BoM check that
            // follows.
            _accountConfig = accountConfig ?? AccountConfig.CreateDefault();
            _accountStatus = AccountStatusSummaryViewModel.FromConfig(_accountConfig);
            DisableBomIfAccountCannotUseExternalTools();
            // The override flag is taken before the null fallback on the next line, since after it
            // _toolStatuses is never null.
            _toolStatusesOverridden = toolStatuses is not null;
            _toolStatuses = toolStatuses ?? CreateDefaultToolStatuses();
            if (!_toolStatusesOverridden)
            {
                // Only default statuses are passed to the tool center service, which returns the
                // map that replaces them; statuses supplied by a caller are kept untouched.
                _toolStatuses = _toolCenterService.LoadLocalStatuses(_toolStatuses);
            }

            // Runs after tool statuses and account state are final; when it returns null, nothing
            // is marked and the null-conditional call is skipped.
            RecommendedAction = ResolveRecommendedAction();
            RecommendedAction?.MarkRecommended(RecommendedActionReasonText);
            // A missing code graph status is replaced by one with both flags false and all texts
            // empty, so both text resolvers always get a value.
            var codeGraphStatus = lowTokenCodeGraphStatus ?? new CodeGraphToolStatus(false, "", "", "", false);
            LowTokenCodeGraphStatusText = ResolveLowTokenCodeGraphStatusText(codeGraphStatus);
            LowTokenCodeGraphDetailText = ResolveLowTokenCodeGraphDetailText(codeGraphStatus);
            // Every command here has a can-execute check that always returns true, and the async
            // ones pass CancellationToken.None, so a started run cannot be cancelled from the UI.
            SendBomDryRunCommand = new AsyncRelayCommand(() => SendBomDryRunAsync(CancellationToken.None), () => true);
            ReceiveBomReplyCommand = new AsyncRelayCommand(() => ReceiveBomReplyAsync(CancellationToken.None), () => true);
            SelectDayDataCommand = new RelayCommand(() => SelectMonitoringData(MonitoringDataPeriod.Day), () => true);
            SelectWeekDataCommand = new RelayCommand(() => SelectMonitoringData(MonitoringDataPeriod.Week), () => true);
            SelectMonthDataCommand = new RelayCommand(() => SelectMonitoringData(MonitoringDataPeriod.Month), () => true);
            // Tool center actions are told apart by lowercase string ids; RunToolCenterActionAsync
            // receives exactly these literals.
            ToolBomCommand = new AsyncRelayCommand(() => RunToolCenterActionAsync("bom", CancellationToken.None), () => true);
            ToolCodeGraphCommand = new AsyncRelayCommand(() => RunToolCenterActionAsync("codegraph", CancellationToken.None), () => true);
            ToolOpenTunCommand = new AsyncRelayCommand(() => RunToolCenterActionAsync("opentun", CancellationToken.None), () => true);
            ToolCsdCommand = new AsyncRelayCommand(() => RunToolCenterActionAsync("csd", CancellationToken.None), () => true);
            ToolCodexSwitchCommand = new AsyncRelayCommand(() => RunToolCenterActionAsync("codexswitch", CancellationToken.None), () => true);
            // The three language commands pass "auto", "en" or "zh" to SelectLanguage.
            SelectAutoLanguageCommand = new RelayCommand(() => SelectLanguage("auto"), () => true);
            SelectEnglishLanguageCommand = new RelayCommand(() => SelectLanguage("en"), () => true);
            SelectChineseLanguageCommand = new RelayCommand(() => SelectLanguage("zh"), () => true);
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        public string OverallStatus { get; }
        public int FindingCount { get; }
        public string BomStatus { get; }
        public string BomTargetId { get; }
        public string BomBaseUrl { get; }
        public string WidgetAppCode => "CW";
        public string AppTitle => "ObdeDex";
        public string ConsoleTitle => Ui.HealthConsoleWindowTitle;
        public string VersionText => ProductInfo.DisplayVersion;
        public string ConfigPath => _configPath ?? "";
        /// <summary>
        /// Recomputed on each read from the stored preference and CultureInfo.CurrentUICulture,
        /// never cached.
        /// </summary>
        public string ResolvedLanguage => LocalizationPreference.Resolve(_languagePreference, CultureInfo.CurrentUICulture);
        /// <summary>
        /// The text table is chosen again on each access, so every string built from Ui follows the
        /// current language.
        /// </summary>
        public AppUiText Ui => AppUiText.For(ResolvedLanguage);
        public string WidgetStatus => OverallStatus;
        public string WidgetStatusLabel => Ui.StatusLabel(OverallStatus);
        /// <summary>
        /// A new brush is allocated on every read; the brush properties here never cache.
        /// </summary>
        public IBrush WidgetStatusBrush => new SolidColorBrush(ResolveWidgetStatusColor(), 1);
        public IBrush WidgetShellBackgroundBrush => new SolidColorBrush(ResolveWidgetShellColor(), 1);
        public IBrush WidgetShellBorderBrush => new SolidColorBrush(ResolveWidgetShellBorderColor(), 1);
        public string WidgetStatusText => WidgetStatusLabel.ToUpperInvariant();
        public string WidgetStatusGlyph => ResolveWidgetStatusGlyph();
        public string WidgetFindingsText => Ui.FindingCountText(FindingCount);
        public string FindingsSummaryText => Ui.FindingCountText(FindingCount);
        public string WidgetIssueText => ResolveWidgetIssueText();
        public string WidgetIssueDetailText => ResolveWidgetIssueDetailText();
        /// <summary>
        /// Joins the localized status label and findings text with a "reversible" suffix, switching
        /// to the Chinese wording only when the resolved language is exactly "zh".
        /// </summary>
        public string WidgetIssueCompactDetailText => ResolvedLanguage == "zh"
            ? $"{WidgetStatusLabel} · {WidgetFindingsText} · 可还原"
            : $"{WidgetStatusLabel} · {WidgetFindingsText} · reversible";
        public string BuiltInOptimizeStatusText => ResolveBuiltInOptimizeStatusText(_builtInOptimizeState);
        public string BuiltInOptimizeDetailText => _builtInOptimizeDetail;
        public string BuiltInOptimizeResultTitleText => ResolveBuiltInOptimizeResultTitleText();
        public string BuiltInOptimizeResultDetailText => ResolveBuiltInOptimizeResultDetailText();
        public string LastTreatmentLoopId => _lastTreatmentLoopId;
        /// <summary>
        /// Needs both an orchestrator and a non-blank loop id; either one missing hides rollback.
        /// </summary>
        public bool CanRollbackLastTreatmentLoop => _boundedTreatmentLoopOrchestrator is not null
            && !string.IsNullOrWhiteSpace(_lastTreatmentLoopId);
        public string TreatmentLoopRollbackStatus => _treatmentLoopRollbackStatus;
        public string WidgetTargetId => BomTargetId;
        public IReadOnlyList<TreatmentRecordViewModel> TreatmentRecords { get; }
        public bool HasTreatmentRecords => TreatmentRecords.Count > 0;
        /// <summary>
        /// Picks one message in priority order: a failed precheck with active conversations, a
        /// failed precheck with only processes, no records yet, and finally the record counts.
        /// </summary>
        public string TreatmentCenterSummaryText
        {
            get
            {
                var chinese = ResolvedLanguage == "zh";
                // Compared with false on purpose, so a null precheck (none run yet) falls through
                // to the record-based messages instead of blocking.
                if (_lastCodexQuietPrecheck?.CanRunTreatment == false)
                {
                    // A positive active-conversation count asks the user to confirm stopping those
                    // chats; otherwise the message reports the Codex-related process count.
                    if (_lastCodexQuietPrecheck.ActiveConversationCount > 0)
                    {
                        return chinese
                            ? $"检测到 {_lastCodexQuietPrecheck.ActiveConversationCount:N0} 个 active Codex 对话；继续处理前需要确认会先停止这些对话。"
                            : $"{_lastCodexQuietPrecheck.ActiveConversationCount:N0} active Codex chats detected; confirm stopping them before handling continues.";
                    }

                    return chinese
                        ? $"先停止所有 Codex 对话，再执行本地处理；检测到 {_lastCodexQuietPrecheck.ProcessCount:N0} 个 Codex 相关进程。"
                        : $"Stop all Codex chats before local treatment; {_lastCodexQuietPrecheck.ProcessCount:N0} Codex-related processes detected.";
                }

                if (TreatmentRecords.Count == 0)
                {
                    return chinese
                        ? "暂无处理记录。处理前请先停止所有 Codex 对话。"
                        : "No treatment records yet. Stop all Codex chats before treatment.";
                }

                // Counts only records that can roll back; for example, 5 records with 2
                // rollback-capable give "5 treatment records, 2 reversible".
                var reversibleCount = TreatmentRecords.Count(record => record.CanRollback);
                return chinese
                    ? $"{TreatmentRecords.Count} 条处理记录，{reversibleCount} 条可撤销；处理前需停止 Codex 对话"
                    : $"{TreatmentRecords.Count} treatment records, {reversibleCount} reversible; stop Codex chats before treatment";
            }
        }
        /// <summary>
        /// Short widget label in English or Chinese, depending only on BomLightEnabled and whether
        /// the resolved language is "zh".
        /// </summary>
        public string WidgetBomText => BomLightEnabled
            ? (ResolvedLanguage == "zh" ? "BoM 后台" : "BoM bg")
            : (ResolvedLanguage == "zh" ? "BoM 关" : "BoM off");
        public string WidgetBomLabel => Ui.BomStatusText(BomLightEnabled);
        public string WidgetBomConnectionText => ResolveBomConnectionText();
        public IBrush WidgetBomConnectionBrush => new SolidColorBrush(ResolveBomConnectionColor(), 1);
        public IBrush WidgetBomConnectionDotBrush => new SolidColorBrush(ResolveBomConnectionColor(), 1);
        public AccountStatusSummaryViewModel AccountStatus => _accountStatus;
        public string WidgetAccountText => AccountStatus.WidgetText;
        public string AccountActionText => AccountStatus.SignedIn ? Ui.SignOut : Ui.SignIn;
        /// <summary>
        /// The account brush colour depends only on AccountStatus.SignedIn.
        /// </summary>
        public IBrush WidgetAccountBrush => new SolidColorBrush(AccountStatus.SignedIn
            ? Color.Parse("#087443")
            : Color.Parse("#5A3A16"), 1);
        public string WidgetCurrentModelText { get; }
        /// <summary>
        /// The setter returns early on an unchanged value, so re-assigning the same state neither
        /// writes the config nor raises events.
        /// </summary>
        public bool VoiceInputEnabled
        {
            get => _voiceInputConfig.Enabled;
            set
            {
                if (_voiceInputConfig.Enabled == value)
                {
                    return;
                }

                // Records are immutable, so `with` builds a new config; it is persisted before any
                // notification so handlers that read settings see the saved state.
                _voiceInputConfig = _voiceInputConfig with { Enabled = value };
                PersistVoiceInputSetting(_voiceInputConfig);
                // Besides the flag itself, the config and every widget tooltip, overview and brush
                // that shows the enabled state are announced, since they compute from it on read.
                OnPropertyChanged(nameof(VoiceInputEnabled));
                OnPropertyChanged(nameof(VoiceInputConfig));
                OnPropertyChanged(nameof(WidgetVoiceInputTooltipText));
                OnPropertyChanged(nameof(WidgetVoiceInputOverviewText));
                OnPropertyChanged(nameof(WidgetVoiceInputIconBrush));
                OnPropertyChanged(nameof(WidgetVoiceInputButtonBrush));
            }
        }
        public VoiceInputConfig VoiceInputConfig => _voiceInputConfig;
        /// <summary>
        /// Drafts hold unsaved editor text: null becomes "", comparison is ordinal so a change of
        /// case counts as a change, and nothing is persisted here.
        /// </summary>
        public string VoiceInputHotkeyDraft
        {
            get => _voiceInputHotkeyDraft;
            set
            {
                var normalized = value ?? "";
                if (string.Equals(_voiceInputHotkeyDraft, normalized, StringComparison.Ordinal))
                {
                    return;
                }

                _voiceInputHotkeyDraft = normalized;
                OnPropertyChanged(nameof(VoiceInputHotkeyDraft));
            }
        }
        public string VoiceInputTranscriptionModelDraft
        {
            get => _voiceInputTranscriptionModelDraft;
            set
            {
                var normalized = value ?? "";
                if (string.Equals(_voiceInputTranscriptionModelDraft, normalized, StringComparison.Ordinal))
                {
                    return;
                }

                _voiceInputTranscriptionModelDraft = normalized;
                OnPropertyChanged(nameof(VoiceInputTranscriptionModelDraft));
            }
        }
        public string VoiceInputApiBaseUrlDraft
        {
            get => _voiceInputApiBaseUrlDraft;
            set
            {
                var normalized = value ?? "";
                if (string.Equals(_voiceInputApiBaseUrlDraft, normalized, StringComparison.Ordinal))
                {
                    return;
                }

                _voiceInputApiBaseUrlDraft = normalized;
                OnPropertyChanged(nameof(VoiceInputApiBaseUrlDraft));
            }
        }
        public string VoiceInputPolishApiBaseUrlDraft
        {
            get => _voiceInputPolishApiBaseUrlDraft;
            set
            {
                var normalized = value ?? "";
                if (string.Equals(_voiceInputPolishApiBaseUrlDraft, normalized, StringComparison.Ordinal))
                {
                    return;
                }

                _voiceInputPolishApiBaseUrlDraft = normalized;
                OnPropertyChanged(nameof(VoiceInputPolishApiBaseUrlDraft));
            }
        }
        public string VoiceInputPolishModelDraft
        {
            get => _voiceInputPolishModelDraft;
            set
            {
                var normalized = value ?? "";
                if (string.Equals(_voiceInputPolishModelDraft, normalized, StringComparison.Ordinal))
                {
                    return;
                }

                _voiceInputPolishModelDraft = normalized;
                OnPropertyChanged(nameof(VoiceInputPolishModelDraft));
            }
        }
        /// <summary>
        /// Committed hotkey: blank input falls back to the default config's hotkey, other input is
        /// trimmed, so "  F9  " is stored as "F9".
        /// </summary>
        public string VoiceInputHotkey
        {
            get => _voiceInputConfig.Hotkey;
            set
            {
                var normalized = string.IsNullOrWhiteSpace(value) ? VoiceInputConfig.CreateDefault().Hotkey : value.Trim();
                if (string.Equals(_voiceInputConfig.Hotkey, normalized, StringComparison.Ordinal))
                {
                    return;
                }

                // Persisted and then announced together with the tooltip and overview, which both
                // show the hotkey.
                _voiceInputConfig = _voiceInputConfig with { Hotkey = normalized };
                PersistVoiceInputSetting(_voiceInputConfig);
                OnPropertyChanged(nameof(VoiceInputHotkey));
                OnPropertyChanged(nameof(VoiceInputConfig));
                OnPropertyChanged(nameof(WidgetVoiceInputTooltipText));
                OnPropertyChanged(nameof(WidgetVoiceInputOverviewText));
            }
        }
        /// <summary>
        /// Same rules as the hotkey: blank restores the default transcription model, other input is
        /// trimmed before comparing and saving.
        /// </summary>
        public string VoiceInputTranscriptionModel
        {
            get => _voiceInputConfig.TranscriptionModel;
            set
            {
                var normalized = string.IsNullOrWhiteSpace(value)
                    ? VoiceInputConfig.CreateDefault().TranscriptionModel
                    : value.Trim();
                if (string.Equals(_voiceInputConfig.TranscriptionModel, normalized, StringComparison.Ordinal))
                {
                    return;
                }

                _voiceInputConfig = _voiceInputConfig with { TranscriptionModel = normalized };
                PersistVoiceInputSetting(_voiceInputConfig);
                OnPropertyChanged(nameof(VoiceInputTranscriptionModel));
                OnPropertyChanged(nameof(VoiceInputConfig));
                OnPropertyChanged(nameof(WidgetVoiceInputOverviewText));
            }
        }
        public string VoiceInputApiBaseUrl
        {
            get => _voiceInputConfig.ApiBaseUrl;
            set
            {
                var normalized = VoiceInputConfig.ValleliaBaseUrl;
                if (string.Equals(_voiceInputConfig.ApiBaseUrl, normalized, StringComparison.Ordinal))
                {
                    return;
                }

                _voiceInputConfig = _voiceInputConfig with { ApiBaseUrl = normalized };
                PersistVoiceInputSetting(_voiceInputConfig);
                OnPropertyChanged(nameof(VoiceInputApiBaseUrl));
                OnPropertyChanged(nameof(VoiceInputConfig));
                OnPropertyChanged(nameof(WidgetVoiceInputOverviewText));
            }
        }
        public string VoiceInputPolishApiBaseUrl
        {
            get => _voiceInputConfig.PolishApiBaseUrl;
            set
            {
                var normalized = VoiceInputConfig.ValleliaBaseUrl;
                if (string.Equals(_voiceInputConfig.PolishApiBaseUrl, normalized, StringComparison.Ordinal))
                {
                    return;
                }

                _voiceInputConfig = _voiceInputConfig with { PolishApiBaseUrl = normalized };
                PersistVoiceInputSetting(_voiceInputConfig);
                OnPropertyChanged(nameof(VoiceInputPolishApiBaseUrl));
                OnPropertyChanged(nameof(VoiceInputConfig));
                OnPropertyChanged(nameof(WidgetVoiceInputOverviewText));
            }
        }
        public string VoiceInputPolishModel
        {
            get => _voiceInputConfig.PolishModel;
            set
            {
                var normalized = "MiniMax-M3.1-Flash";
                if (string.Equals(_voiceInputConfig.PolishModel, normalized, StringComparison.Ordinal))
                {
                    return;
                }

                _voiceInputConfig = _voiceInputConfig with { PolishModel = normalized };
                PersistVoiceInputSetting(_voiceInputConfig);
                OnPropertyChanged(nameof(VoiceInputPolishModel));
                OnPropertyChanged(nameof(VoiceInputConfig));
                OnPropertyChanged(nameof(WidgetVoiceInputOverviewText));
            }
        }
        public string VoiceInputProviderText => _voiceInputConfig.Provider;
        public string VoiceInputApiKeyCredentialName => _voiceInputConfig.ApiKeyCredentialName;
        public string VoiceInputPolishApiKeyCredentialName => _voiceInputConfig.PolishApiKeyCredentialName;
        /// <summary>
        /// Secret key input is not trimmed or normalized and not persisted by this setter; it only
        /// stores the text and notifies.
        /// </summary>
        public string VoiceInputApiKeyInput
        {
            get => _voiceInputApiKeyInput;
            set
            {
                if (string.Equals(_voiceInputApiKeyInput, value, StringComparison.Ordinal))
                {
                    return;
                }

                _voiceInputApiKeyInput = value;
                OnPropertyChanged(nameof(VoiceInputApiKeyInput));
            }
        }
        public string VoiceInputPolishApiKeyInput
        {
            get => _voiceInputPolishApiKeyInput;
            set
            {
                if (string.Equals(_voiceInputPolishApiKeyInput, value, StringComparison.Ordinal))
                {
                    return;
                }

                _voiceInputPolishApiKeyInput = value;
                OnPropertyChanged(nameof(VoiceInputPolishApiKeyInput));
            }
        }
        /// <summary>
        /// A blank save status shows the localized "key not saved" text instead of an empty label.
        /// </summary>
        public string VoiceInputSaveStatusText => string.IsNullOrWhiteSpace(_voiceInputSaveStatus)
            ? Ui.VoiceInputApiKeyNotSaved
            : _voiceInputSaveStatus;
        /// <summary>
        /// Built from the last run status, which may be null, and its detail text in the current
        /// language.
        /// </summary>
        public string VoiceInputRuntimeStatusText => Ui.VoiceInputRunStatusText(_voiceInputLastRunStatus, _voiceInputLastRunDetail);
        /// <summary>
        /// Chooses between two localized hints depending on whether the configured transcription
        /// base URL looks like a local Codex API to IsLikelyLocalCodexApi.
        /// </summary>
        public string VoiceInputCompatibilityText => IsLikelyLocalCodexApi(_voiceInputConfig.ApiBaseUrl)
            ? Ui.VoiceInputCodexApiUnsupported
            : Ui.VoiceInputAudioApiRequired;
        /// <summary>
        /// Combines enablement, the committed hotkey (not the draft) and the runtime status text.
        /// </summary>
        public string WidgetVoiceInputTooltipText => Ui.VoiceInputTooltip(VoiceInputEnabled, _voiceInputConfig.Hotkey, VoiceInputRuntimeStatusText);
        /// <summary>
        /// Icon colour follows a fixed priority: recording first, then transcribing, then enabled,
        /// and the last colour only when disabled and idle.
        /// </summary>
        public IBrush WidgetVoiceInputIconBrush => new SolidColorBrush(
            IsVoiceInputRecording
                ? Color.Parse("#F6C445")
                : IsVoiceInputTranscribing
                    ? Color.Parse("#68B7D6")
                : VoiceInputEnabled
                    ? Color.Parse("#AAB7BA")
                    : Color.Parse("#697477"),
            1);
    }
}
