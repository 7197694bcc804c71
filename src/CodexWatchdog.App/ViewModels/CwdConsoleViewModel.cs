/*
 * Backs the Avalonia console window. It turns one evidence snapshot into localized, bindable text,
 * state flags and diagnostic rows, and it runs the setup, Codex diagnostic handoff and offline
 * network actions. The static factories build instances. FromSnapshot ranks the adjudications and
 * picks the one observation shown in the header, falling back to Unknown when evidence is missing,
 * stale or conflicting, or when it disagrees with the health summary. ConfigureExperience must run
 * before the setup, diagnostic or offline actions do any work, because each of them returns early
 * while its service is null. Those actions share one in-flight flag, so an action started while
 * another is pending returns without work. State changes raise PropertyChanged by name, including
 * for computed getters that depend on them, so bindings re-read them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media;
using CodexWatchdog.Core;

namespace CodexWatchdog.App.ViewModels;

/// <summary>
/// The object is mutable: RefreshAsync swaps the snapshot-derived properties in place so bindings
/// keep the same instance. Page selection, first-run choices and configured services live only in
/// this object's fields.
/// </summary>
public sealed class CwdConsoleViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Fixed at construction from the language argument and read by every localized getter.
    /// RefreshAsync passes Language back in, so a refresh keeps the display language.
    /// </summary>
    private readonly bool _zh;
    /// <summary>
    /// Both first-run choices start from the policy defaults and are replaced by stored choices in
    /// ConfigureExperience or copied by CopyFirstRunPreferencesFrom.
    /// </summary>
    private bool _offerOfficialChatGptInstallWhenMissing;
    private bool _initializeCwdComponents;
    private CwdPrimaryPage _selectedPage;
    /// <summary>
    /// Null for the loading and load-failed models. It is set by FromSnapshot's initializer and by
    /// RefreshAsync, and it is required before a diagnostic package can be prepared or sent.
    /// </summary>
    private EvidenceSnapshot? _snapshot;
    /// <summary>
    /// These four stay null until ConfigureExperience runs. Each action method checks its own
    /// service and returns without effect while that service is missing.
    /// </summary>
    private ICwdFirstRunPreferenceStore? _preferenceStore;
    private CwdFirstRunSetupCoordinator? _setupCoordinator;
    private CwdDiagnosticExperienceService? _diagnosticService;
    private ICndOfflineToolkit? _cndToolkit;
    /// <summary>
    /// Set from the last handoff start and cleared once a receipt check reaches any state other
    /// than AwaitingReceipt. Its presence alone, outside an in-flight action, enables receipt
    /// checks.
    /// </summary>
    private CodexDiagnosticHandoffSession? _diagnosticSession;
    /// <summary>
    /// Only StartCodexDiagnosticAsync assigns this, so the offline network lane opens only after a
    /// handoff attempt whose assessment blocked dispatch.
    /// </summary>
    private CodexNetworkHealthAssessment? _networkAssessment;
    /// <summary>
    /// Gate shared by the setup, diagnostic and offline actions. BeginExperienceAction sets it and
    /// EndExperienceAction clears it.
    /// </summary>
    private bool _experienceActionInFlight;
    private string _diagnosticTargetId = "";
    /// <summary>
    /// These initial texts are English whatever the language. ConfigureExperience replaces the
    /// setup text and RefreshDiagnosticEligibility replaces the diagnostic text with localized
    /// versions.
    /// </summary>
    private string _setupStatusText = "Not assessed";
    private string _diagnosticActionStatusText = "No complete diagnostic package";
    /// <summary>
    /// Empty means no offline action has run yet, and CndActionStatusText shows a localized default
    /// in its place.
    /// </summary>
    private string _cndActionStatusText = "";

    /// <summary>
    /// Private, so instances come only from the static factories, which decide whether a snapshot
    /// is attached.
    /// </summary>
    private CwdConsoleViewModel(
        CwdProblemPresentation observation,
        IReadOnlyList<CwdProblemPresentation> diagnostics,
        string todayTokenText,
        string todayTokenDetailText,
        int historyCount,
        DateTimeOffset? snapshotCreatedAt,
        string language)
    {
        // Must come before the lines below, because ToDiagnosticRow and the navigation labels both
        // read the language flag while the constructor is still running.
        _zh = string.Equals(NormalizeLanguage(language), "zh", StringComparison.Ordinal);
        Observation = observation;
        DiagnosticRows = diagnostics.Select(ToDiagnosticRow).ToArray();
        TodayTokenText = todayTokenText;
        TodayTokenDetailText = todayTokenDetailText;
        HistoryCount = historyCount;
        SnapshotCreatedAt = snapshotCreatedAt;
        // Labels are chosen once here, so Label() and the page label properties never change
        // language afterwards.
        Navigation = CwdProductExperiencePolicy.PrimaryNavigation
            .Select(item => new CwdNavigationViewItem(item.Page, _zh ? item.ChineseLabel : item.Label))
            .ToArray();
        // The fields are written directly rather than through the setters. No change events fire
        // during construction, and no subscriber exists yet.
        CwdFirstRunPreferences defaults = CwdProductExperiencePolicy.DefaultFirstRunPreferences;
        _offerOfficialChatGptInstallWhenMissing = defaults.OfferOfficialChatGptInstallWhenMissing;
        _initializeCwdComponents = defaults.InitializeCwdComponents;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Builds a model from one scan snapshot. A null adjudication list becomes empty and null
    /// entries are dropped. Each remaining adjudication is presented against now and ordered by
    /// StateRank, highest first, with ties broken by problem id ignoring case.
    /// </summary>
    public static CwdConsoleViewModel FromSnapshot(EvidenceSnapshot snapshot, int historyCount, DateTimeOffset now, string language)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // Example: Suspected "b", Confirmed "x" and Suspected "A" sort as Confirmed "x", Suspected
        // "A", Suspected "b". This order is also the diagnostic row order, and it decides
        // SelectCurrent's fallback pick.
        CwdProblemPresentation[] presentations = (snapshot.ProblemAdjudications ?? [])
            .Where(item => item is not null)
            .Select(item => CwdProductExperiencePolicy.Present(item, now))
            .OrderByDescending(item => StateRank(item.State))
            .ThenBy(item => item.ProblemId, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // SelectCurrent also receives the raw snapshot, so a null entry filtered out above still
        // turns the header observation into Unknown.
        CwdProblemPresentation observation = SelectCurrent(snapshot, presentations, now);
        (string todayText, string todayDetail) = ResolveTodayToken(snapshot.TokenTrend, language);
        // A negative history count is clamped, so -3 shows as 0. A default CreatedAt is treated as
        // no timestamp, so SnapshotAgeText reports that there is no fresh snapshot.
        return new CwdConsoleViewModel(observation, presentations, todayText, todayDetail,
            Math.Max(0, historyCount), snapshot.CreatedAt == default ? null : snapshot.CreatedAt, language)
        {
            _snapshot = snapshot
        };
    }

    /// <summary>
    /// Placeholder shown before the first scan completes. With no snapshot attached, CanSendToCodex
    /// stays false and the observation is Unknown with reason collection_pending.
    /// </summary>
    public static CwdConsoleViewModel CreateLoading(string? language)
    {
        // A null language is passed on as it is, and NormalizeLanguage treats null as English.
        return new CwdConsoleViewModel(CwdProductExperiencePolicy.Unknown("collection_pending", DateTimeOffset.Now),
            [], Localize(language, "Unknown", "未知"),
            Localize(language, "Today's exact token evidence is not available yet.", "今日精确 token 证据尚未就绪。"),
            0, null, language!);
    }

    /// <summary>
    /// Same shape as CreateLoading, but the caller's reason code goes into the Unknown observation
    /// so the header shows why no snapshot loaded.
    /// </summary>
    public static CwdConsoleViewModel CreateLoadFailed(string reasonCode, string? language)
    {
        return new CwdConsoleViewModel(CwdProductExperiencePolicy.Unknown(reasonCode, DateTimeOffset.Now),
            [], Localize(language, "Unknown", "未知"),
            Localize(language, "Today's token evidence is unavailable.", "今日 token 证据不可用。"),
            0, null, language!);
    }

    /// <summary>
    /// Reports only the normalized form: an input such as zh-CN reports zh, and anything not
    /// recognized as Chinese reports en. The instance Localize calls pass this value.
    /// </summary>
    public string Language => _zh ? "zh" : "en";
    public string BrandName => "LCwd";
    public string BrandExpansion => _zh ? "桌面 Agent 辅助工具集" : "Desktop Agent Toolkit";
    public string WindowTitle => $"{BrandName} · {BrandExpansion}";
    /// <summary>
    /// Depends on the selected page, which is why SelectPage raises a change for it too.
    /// </summary>
    public string HeaderSubtitleText => IsLcopilotVisible
        ? (_zh ? "LCopilot · 桌面助理工作区" : "LCopilot · Desktop assistant workspace")
        : (_zh ? "Codex 证据与诊断" : "Codex-first evidence and diagnosis");
    public string OverviewIntroText => _zh ? "一眼查看真实的 Codex 观测状态。" : "Truthful Codex observation at a glance.";
    public string TodayTokensLabelText => _zh ? "今日 token" : "Today's tokens";
    public string LocalHistoryLabelText => _zh ? "本地历史" : "Local history";
    public string LocalHistoryDetailText => _zh ? "本地元数据无需账号即可使用。" : "Local metadata remains available without an account.";
    public string FreeAccessTitleText => _zh ? "免费本地功能" : "Free local access";

    public IReadOnlyList<CwdNavigationViewItem> Navigation { get; }

    public CwdProblemPresentation Observation { get; private set; }

    public IReadOnlyList<CwdDiagnosticRowViewModel> DiagnosticRows { get; private set; }
    public bool HasDiagnosticRows => DiagnosticRows.Count > 0;
    public bool HasNoDiagnosticRows => !HasDiagnosticRows;

    /// <summary>
    /// Baseline learning takes precedence over the state, so a presentation in baseline learning
    /// never shows its state name here.
    /// </summary>
    public string ObservationStateText => Observation.IsBaselineLearning ? Localize(Language, "Baseline learning", "基线学习中") : LocalizedState(Observation.State);
    /// <summary>
    /// In Chinese the reason code is followed by a fixed sentence instead of the presentation's own
    /// detail text.
    /// </summary>
    public string ObservationDetailText => _zh ? Observation.ReasonCode + "。此分类由证据约束，在独立复检前保持初步状态。" : Observation.DetailText;
    public string ObservationReasonText => Observation.ReasonCode;
    public bool HasConfirmedProblem => Observation.IsConfirmedProblem;
    public bool IsBaselineLearning => Observation.IsBaselineLearning;

    /// <summary>
    /// Returns a new brush on every read. States are grouped so that each group shares one color,
    /// and any other state, Unknown included, gets the fallback color.
    /// </summary>
    public IBrush ObservationBrush => new SolidColorBrush(Observation.State switch
    {
        ProblemAdjudicationState.Confirmed or ProblemAdjudicationState.Unresolved => Color.Parse("#D92D20"),
        ProblemAdjudicationState.Suspected or ProblemAdjudicationState.Pending => Color.Parse("#E68A00"),
        ProblemAdjudicationState.Observed or ProblemAdjudicationState.Diagnosing or ProblemAdjudicationState.Verifying => Color.Parse("#2779BD"),
        ProblemAdjudicationState.NotDetected or ProblemAdjudicationState.Resolved => Color.Parse("#21875A"),
        _ => Color.Parse("#7B8794")
    });

    public string TodayTokenText { get; private set; }
    public string TodayTokenDetailText { get; private set; }
    public int HistoryCount { get; private set; }
    /// <summary>
    /// N0 adds group separators for the current culture; for example, 12345 shows as 12,345 under
    /// an English culture.
    /// </summary>
    public string HistoryCountText => _zh ? $"{HistoryCount:N0} 条本地记录" : $"{HistoryCount:N0} local records";
    public DateTimeOffset? SnapshotCreatedAt { get; private set; }
    /// <summary>
    /// Shows the snapshot's own timestamp with its UTC offset, not an elapsed age.
    /// </summary>
    public string SnapshotAgeText => SnapshotCreatedAt is null
        ? Localize(Language, "No fresh snapshot", "没有新鲜快照")
        : Localize(Language, $"Observed {SnapshotCreatedAt:yyyy-MM-dd HH:mm:ss zzz}", $"观测于 {SnapshotCreatedAt:yyyy-MM-dd HH:mm:ss zzz}");
    /// <summary>
    /// Both flags come straight from the product policy and do not depend on configuration or
    /// sign-in.
    /// </summary>
    public bool AllCoreCapabilitiesFree => CwdProductExperiencePolicy.Access.AllCoreCapabilitiesFree;
    public bool RegistrationRequired => CwdProductExperiencePolicy.Access.RegistrationRequired;
    public string FreeAccessText => _zh
        ? "监测、诊断、初始化、历史和反馈全部免费，无需登录。"
        : "Monitoring, diagnostics, initialization, history, and feedback are free without sign-in.";
    public string OptionalAccountText => _zh
        ? "登录和注册仅为以后扩展保留，不改变本地功能权限。匿名和登录用户都可反馈。"
        : "Sign-in and registration are optional and do not change local access. Feedback works anonymously or signed in.";

    /// <summary>
    /// The setter raises a change only when the value differs. Choices are persisted only by
    /// SaveFirstRunPreferencesAsync.
    /// </summary>
    public bool OfferOfficialChatGptInstallWhenMissing
    {
        get => _offerOfficialChatGptInstallWhenMissing;
        set => SetProperty(ref _offerOfficialChatGptInstallWhenMissing, value);
    }

    public bool InitializeCwdComponents
    {
        get => _initializeCwdComponents;
        set => SetProperty(ref _initializeCwdComponents, value);
    }

    /// <summary>
    /// These Can flags are computed on each read, so any path that changes one of their inputs must
    /// raise their names. BeginExperienceAction and EndExperienceAction do this for the in-flight
    /// part.
    /// </summary>
    public bool CanSendToCodex => _diagnosticService is not null && _snapshot is not null && !_experienceActionInFlight;
    public bool CanCheckDiagnosticReceipt => _diagnosticSession is not null && !_experienceActionInFlight;
    /// <summary>
    /// A null assessment counts as not blocked, so the lane stays hidden until a handoff attempt
    /// reports a blocked route.
    /// </summary>
    public bool IsNetworkRecoveryVisible => _networkAssessment?.BlocksDiagnosticHandoff == true;
    public bool CanRunCndActions => IsNetworkRecoveryVisible && _cndToolkit is not null && !_experienceActionInFlight;
    public bool ExperienceActionInFlight => _experienceActionInFlight;
    public string SetupStatusText => _setupStatusText;
    public string DiagnosticActionStatusText => _diagnosticActionStatusText;
    public string CndActionStatusText => string.IsNullOrEmpty(_cndActionStatusText)
        ? Localize(Language, "No offline action has started.", "尚未启动离线动作。")
        : _cndActionStatusText;

    public string AssessSetupText => _zh ? "检查环境" : "Check environment";
    public string RunSetupText => _zh ? "执行所选初始化" : "Run selected setup";
    public string RollbackSetupText => _zh ? "回滚初始化" : "Rollback setup";
    public string UninstallSetupText => _zh ? "卸载初始化组件" : "Uninstall setup components";
    public string SendToCodexText => _zh ? "交给 Codex 诊断" : "Send to Codex diagnosis";
    /// <summary>
    /// The wording switches once the network lane is open, and NotifyNetworkRecoveryState refreshes
    /// it.
    /// </summary>
    public string DiagnosticPrimaryActionText => IsNetworkRecoveryVisible
        ? Localize(Language, "Retry network, then hand off", "重新检查网络，再交接")
        : Localize(Language, "Check network, then hand off", "检查网络，再交接");
    public string CheckReceiptText => _zh ? "检查 Codex 回执" : "Check Codex receipt";
    public string DiagnosticActionTitleText => _zh ? "Codex 诊断交接" : "Codex diagnostic handoff";
    public string NetworkRecoveryTitleText => _zh ? "本机网络检测与修复" : "Local network check and repair";
    /// <summary>
    /// The null-forgiving read is reached only when IsNetworkRecoveryVisible is true, which
    /// requires a non-null assessment. Localize receives both strings, so both are built on every
    /// read.
    /// </summary>
    public string NetworkRecoveryDetailText => IsNetworkRecoveryVisible
        ? Localize(Language,
            $"Codex route state: {_networkAssessment!.Readiness}. Start with one-click check. If the report matches the v2rayN TUN signature, choose one-click repair; use speed check when the route works but feels slow.",
            $"Codex 通道状态：{NetworkReadinessChinese(_networkAssessment.Readiness)}。先一键检测；如果报告命中 v2rayN TUN 特征，再选择一键修复；网络能通但体感慢时查网速。")
        : Localize(Language, "No offline recovery is required.", "当前不需要离线恢复。");
    public string CndInspectText => _zh ? "一键检测" : "One-click check";
    public string CndCollectText => _zh ? "采集网络证据" : "Collect evidence";
    public string CndSpeedText => _zh ? "查网速" : "Check speed";
    public string CndRepairText => _zh ? "一键修复" : "One-click repair";
    public string CndRollbackText => _zh ? "回滚 CND 修复" : "Rollback CND repair";
    public string SetupActionTitleText => _zh ? "本机初始化" : "Local setup";
    public string ChatGptInstallChoiceText => _zh ? "缺少 ChatGPT Desktop 时，提示安装经验证的 OpenAI 官方版本" : "Offer the verified official ChatGPT Desktop when missing";
    public string InitializeChoiceText => _zh ? "首次启动时初始化 LCwd 组件（执行前仍可取消）" : "Initialize LCwd components on first run (still cancellable before execution)";
    public string DiagnosticsEmptyText => _zh ? "没有可裁决的科学证据；状态保持未知。" : "No adjudicable scientific evidence is available; state remains Unknown.";
    public string DiagnosticsBoundaryText => _zh ? "数值高、运行久或上下文大只是观测，不会单独成为已确认问题。" : "High metrics, long duration, or large context are observations and never confirm a problem alone.";
    public string PerformanceIntroText => _zh ? "指标描述使用情况，本身不诊断问题。" : "Metrics describe usage. They do not diagnose a problem by themselves.";
    public string HistoryIntroText => _zh ? "本地观测与复检元数据。" : "Local observation and verification metadata.";
    public string HistoryDetailText => _zh ? "历史无需注册即可在本地使用。未知值始终保持未知。" : "History remains local and available without registration. Unknown values stay Unknown.";
    public string SettingsIntroText => _zh ? "本地权限与首次启动选项。" : "Local access and first-run choices.";
    public string FirstRunTitleText => _zh ? "首次启动" : "First run";
    public string CancellableChoicesText => _zh ? "任何安装或初始化动作执行前，这两个选项都可以取消。" : "These choices can be cancelled before any installation or initialization action.";
    public string AccessFeedbackTitleText => _zh ? "权限与反馈" : "Access and feedback";
    public string ReasonLabelText => _zh ? "原因" : "Reason";
    public string EvidenceQualityLabelText => _zh ? "证据质量" : "Evidence quality";
    public string EvidenceIdsLabelText => _zh ? "证据 ID" : "Evidence IDs";

    public string PerformanceTitle => _zh ? "今日 Codex 使用" : "Today's Codex usage";
    public string RefreshText => _zh ? "刷新" : "Refresh";
    public string DetailedPerformanceText => _zh ? "打开详细性能" : "Open detailed performance";
    public string ConfirmedIndicatorText => HasConfirmedProblem
        ? Localize(Language, "Confirmed problem", "已确认问题")
        : Localize(Language, "No confirmed problem", "没有已确认问题");

    /// <summary>
    /// Holds the enum's default value until SelectPage first changes it.
    /// </summary>
    public CwdPrimaryPage SelectedPage => _selectedPage;
    public bool IsOverviewVisible => _selectedPage == CwdPrimaryPage.Overview;
    public bool IsPerformanceVisible => _selectedPage == CwdPrimaryPage.Performance;
    public bool IsDiagnosticsVisible => _selectedPage == CwdPrimaryPage.Diagnostics;
    public bool IsHistoryVisible => _selectedPage == CwdPrimaryPage.History;
    public bool IsSettingsVisible => _selectedPage == CwdPrimaryPage.Settings;
    public bool IsLcopilotVisible => _selectedPage == CwdPrimaryPage.Lcopilot;
    public string OverviewLabel => Label(CwdPrimaryPage.Overview);
    public string PerformanceLabel => Label(CwdPrimaryPage.Performance);
    public string DiagnosticsLabel => Label(CwdPrimaryPage.Diagnostics);
    public string HistoryLabel => Label(CwdPrimaryPage.History);
    public string SettingsLabel => Label(CwdPrimaryPage.Settings);

    /// <summary>
    /// Undefined values, such as an out-of-range cast, and reselection of the current page are
    /// ignored, and no change events fire for them.
    /// </summary>
    public void SelectPage(CwdPrimaryPage page)
    {
        if (!Enum.IsDefined(page) || _selectedPage == page)
        {
            return;
        }
        _selectedPage = page;
        // Every visibility flag and the subtitle are computed from the page, so each name is
        // raised here. A new page-dependent property needs its name added to this list.
        OnPropertyChanged(nameof(SelectedPage));
        OnPropertyChanged(nameof(IsOverviewVisible));
        OnPropertyChanged(nameof(IsPerformanceVisible));
        OnPropertyChanged(nameof(IsDiagnosticsVisible));
        OnPropertyChanged(nameof(IsHistoryVisible));
        OnPropertyChanged(nameof(IsSettingsVisible));
        OnPropertyChanged(nameof(IsLcopilotVisible));
        OnPropertyChanged(nameof(HeaderSubtitleText));
    }

    /// <summary>
    /// Carries the user's first-run choices over from another instance, for example when a loaded
    /// model replaces a loading placeholder. Going through the setters raises change events only
    /// for values that differ.
    /// </summary>
    public void CopyFirstRunPreferencesFrom(CwdConsoleViewModel source)
    {
        ArgumentNullException.ThrowIfNull(source);
        OfferOfficialChatGptInstallWhenMissing = source.OfferOfficialChatGptInstallWhenMissing;
        InitializeCwdComponents = source.InitializeCwdComponents;
    }

    /// <summary>
    /// Attaches the services that the action methods need. All of them are required, while a null
    /// target id becomes empty.
    /// </summary>
    public void ConfigureExperience(
        CwdFirstRunPreferenceLoadResult preferences,
        ICwdFirstRunPreferenceStore preferenceStore,
        CwdFirstRunSetupCoordinator setupCoordinator,
        CwdDiagnosticExperienceService diagnosticService,
        ICndOfflineToolkit cndToolkit,
        string diagnosticTargetId)
    {
        ArgumentNullException.ThrowIfNull(preferences);
        _preferenceStore = preferenceStore ?? throw new ArgumentNullException(nameof(preferenceStore));
        _setupCoordinator = setupCoordinator ?? throw new ArgumentNullException(nameof(setupCoordinator));
        _diagnosticService = diagnosticService ?? throw new ArgumentNullException(nameof(diagnosticService));
        _cndToolkit = cndToolkit ?? throw new ArgumentNullException(nameof(cndToolkit));
        _diagnosticTargetId = diagnosticTargetId ?? "";
        // Stored choices replace the current ones even when the load result is not Valid; only the
        // status text differs between the two cases.
        OfferOfficialChatGptInstallWhenMissing = preferences.Preferences.OfferOfficialChatGptInstallWhenMissing;
        InitializeCwdComponents = preferences.Preferences.InitializeCwdComponents;
        _setupStatusText = preferences.Valid
            ? $"{Localize(Language, "Choices loaded", "选项已加载")} · {preferences.Reason}"
            : $"{Localize(Language, "Preferences unavailable", "偏好不可用")} · {preferences.Reason}";
        // Called after the services are attached, so the diagnostic status reflects whether a
        // package can be prepared from the current snapshot.
        RefreshDiagnosticEligibility();
        // The setup status field is written directly, so its change is raised by hand.
        OnPropertyChanged(nameof(SetupStatusText));
    }

    /// <summary>
    /// Saves the two current choices. Without a configured store nothing is written and a completed
    /// task is returned.
    /// </summary>
    public Task SaveFirstRunPreferencesAsync(CancellationToken cancellationToken = default)
    {
        return _preferenceStore is null
            ? Task.CompletedTask
            : _preferenceStore.SaveAsync(new CwdFirstRunPreferences(
                OfferOfficialChatGptInstallWhenMissing,
                InitializeCwdComponents), cancellationToken);
    }

    /// <summary>
    /// Each setup method follows one pattern. It returns silently when unconfigured or when another
    /// action is in flight, runs the coordinator call, and shows the result's state and reason. The
    /// finally block releases the gate, so a thrown or cancelled call still re-enables the actions.
    /// </summary>
    public async Task AssessSetupAsync(CancellationToken cancellationToken = default)
    {
        if (_setupCoordinator is null || !BeginExperienceAction())
        {
            return;
        }
        try
        {
            CwdFirstRunSetupResult result = await _setupCoordinator.AssessAsync(cancellationToken);
            // If the coordinator throws, this line is skipped and the previous setup status stays
            // on screen.
            ApplySetupResult(result);
        }
        finally
        {
            EndExperienceAction();
        }
    }

    /// <summary>
    /// Sends the choices currently on screen, not the stored ones, together with the user's
    /// confirmation unchanged.
    /// </summary>
    public async Task RunSelectedSetupAsync(bool userConfirmed, CancellationToken cancellationToken = default)
    {
        if (_setupCoordinator is null || !BeginExperienceAction())
        {
            return;
        }
        try
        {
            CwdFirstRunSetupResult result = await _setupCoordinator.ExecuteSelectedAsync(new CwdFirstRunPreferences(
                OfferOfficialChatGptInstallWhenMissing,
                InitializeCwdComponents), userConfirmed, cancellationToken);
            ApplySetupResult(result);
        }
        finally
        {
            EndExperienceAction();
        }
    }

    /// <summary>
    /// Same pattern as AssessSetupAsync, with the confirmation passed straight to the coordinator.
    /// </summary>
    public async Task RollbackSetupAsync(bool userConfirmed, CancellationToken cancellationToken = default)
    {
        if (_setupCoordinator is null || !BeginExperienceAction())
        {
            return;
        }
        try
        {
            CwdFirstRunSetupResult result = await _setupCoordinator.RollbackAsync(userConfirmed, cancellationToken);
            ApplySetupResult(result);
        }
        finally
        {
            EndExperienceAction();
        }
    }

    public async Task UninstallSetupAsync(bool userConfirmed, CancellationToken cancellationToken = default)
    {
        if (_setupCoordinator is null || !BeginExperienceAction())
        {
            return;
        }
        try
        {
            CwdFirstRunSetupResult result = await _setupCoordinator.UninstallAsync(userConfirmed, cancellationToken);
            ApplySetupResult(result);
        }
        finally
        {
            EndExperienceAction();
        }
    }

    /// <summary>
    /// Starts a handoff for the current snapshot and records the network assessment and session the
    /// service returns. The assessment drives the offline lane and the session drives receipt
    /// checks.
    /// </summary>
    public async Task StartCodexDiagnosticAsync(bool userConfirmed, CancellationToken cancellationToken = default)
    {
        if (_diagnosticService is null || _snapshot is null || !BeginExperienceAction())
        {
            return;
        }
        try
        {
            // Uses the same target id and literal 1 as the Prepare call in
            // RefreshDiagnosticEligibility, so the prepared status describes the same request.
            CwdDiagnosticExperienceStartResult result = await _diagnosticService.StartAsync(
                _snapshot,
                _diagnosticTargetId,
                1,
                userConfirmed,
                cancellationToken);
            // Both values are overwritten on every start, so a new attempt without a handoff drops
            // the previous session and disables receipt checks.
            _networkAssessment = result.Network;
            _diagnosticSession = result.Handoff?.Session;
            // The package path is appended only when the handoff was sent and awaits its receipt. Otherwise
            // Handoff may be null, and the null check short-circuits before Artifact is read.
            string packagePath = result.Handoff?.State == CodexDiagnosticHandoffState.AwaitingReceipt
                ? " · " + result.Handoff.Artifact.PackagePath
                : "";
            // A blocked route takes precedence: no package path is shown, and the localized prefix
            // is placed before the service's reason.
            _diagnosticActionStatusText = result.Network?.BlocksDiagnosticHandoff == true
                ? $"{Localize(Language, "No dispatch. The Codex network route is not ready; use the offline lane and retry. ", "不会发送。Codex 网络通道尚未就绪；请先使用离线恢复，再重新检查。")}{result.Reason}"
                : result.Reason + packagePath;
            OnPropertyChanged(nameof(DiagnosticActionStatusText));
            OnPropertyChanged(nameof(CanCheckDiagnosticReceipt));
            // The network fields changed, so the lane visibility, its detail text and the primary
            // button text are raised together.
            NotifyNetworkRecoveryState();
        }
        catch (IOException ex)
        {
            // The artifact store keeps one package per id; a second send of the same scan's
            // package is refused there and reported here instead of ending the program.
            _diagnosticActionStatusText = ex.Message;
            // When StartAsync itself throws, the earlier assessment and session are kept; only the
            // status text changes.
            OnPropertyChanged(nameof(DiagnosticActionStatusText));
        }
        finally
        {
            EndExperienceAction();
        }
    }

    /// <summary>
    /// Runs one offline network action, but only while the lane is open. The result replaces the
    /// offline status text with a localized description.
    /// </summary>
    public async Task RunCndOfflineActionAsync(CndOfflineAction action, bool userConfirmed, CancellationToken cancellationToken = default)
    {
        if (_cndToolkit is null || !IsNetworkRecoveryVisible || !BeginExperienceAction())
        {
            return;
        }
        try
        {
            CndOfflineToolkitResult result = await _cndToolkit.RunAsync(action, userConfirmed, cancellationToken);
            _cndActionStatusText = DescribeCndActionResult(result);
            OnPropertyChanged(nameof(CndActionStatusText));
        }
        finally
        {
            EndExperienceAction();
        }
    }

    /// <summary>
    /// Asks the service for a receipt on the stored session. Callers can repeat this until the
    /// state leaves AwaitingReceipt.
    /// </summary>
    public async Task CheckCodexDiagnosticReceiptAsync(CancellationToken cancellationToken = default)
    {
        if (_diagnosticService is null || _diagnosticSession is null || !BeginExperienceAction())
        {
            return;
        }
        try
        {
            CodexDiagnosticCheckResult result = await _diagnosticService.CheckAsync(_diagnosticSession, cancellationToken);
            _diagnosticActionStatusText = result.Reason;
            // The session is kept only while the receipt is still awaited. Any final state clears
            // it, which disables further receipt checks.
            if (result.State != CodexDiagnosticHandoffState.AwaitingReceipt)
            {
                _diagnosticSession = null;
            }
            OnPropertyChanged(nameof(DiagnosticActionStatusText));
            OnPropertyChanged(nameof(CanCheckDiagnosticReceipt));
        }
        finally
        {
            EndExperienceAction();
        }
    }

    /// <summary>
    /// Rescans the agent home off the UI thread and shows the new scan in this model, in its own
    /// language; the first-run choices and the configured services stay as they are.
    /// </summary>
    public async Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        // Task.Run keeps the scan off the calling thread. If it throws or is cancelled, nothing
        // below runs and the model keeps its previous data.
        HealthConsoleScan scan = await Task.Run(() => HealthConsoleViewModelLoader.ScanAsync(cancellationToken), cancellationToken);
        // A temporary model is built only to reuse the FromScan mapping. Its values are copied
        // across so existing bindings keep pointing at this instance.
        CwdConsoleViewModel fresh = CwdConsoleViewModelLoader.FromScan(scan, Language);
        _snapshot = fresh._snapshot;
        Observation = fresh.Observation;
        DiagnosticRows = fresh.DiagnosticRows;
        TodayTokenText = fresh.TodayTokenText;
        TodayTokenDetailText = fresh.TodayTokenDetailText;
        HistoryCount = fresh.HistoryCount;
        SnapshotCreatedAt = fresh.SnapshotCreatedAt;
        // Computed getters that read the copied values are listed too. A new snapshot-derived
        // property must be added here, or it will keep showing the old values.
        foreach (string name in new[]
        {
            nameof(Observation), nameof(DiagnosticRows), nameof(HasDiagnosticRows), nameof(HasNoDiagnosticRows),
            nameof(ObservationStateText), nameof(ObservationDetailText), nameof(ObservationReasonText),
            nameof(HasConfirmedProblem), nameof(IsBaselineLearning), nameof(ObservationBrush), nameof(ConfirmedIndicatorText),
            nameof(TodayTokenText), nameof(TodayTokenDetailText), nameof(HistoryCount), nameof(HistoryCountText),
            nameof(SnapshotCreatedAt), nameof(SnapshotAgeText)
        })
        {
            OnPropertyChanged(name);
        }
        // Runs last so package preparation uses the new snapshot. It also replaces any handoff
        // status text, although a pending session is kept.
        RefreshDiagnosticEligibility();
    }

    /// <summary>
    /// Asks the service whether the current snapshot would make a dispatchable package and writes
    /// the answer to the diagnostic status. Without a service or a snapshot, the result is a fixed
    /// not-configured reason.
    /// </summary>
    private void RefreshDiagnosticEligibility()
    {
        CwdDiagnosticPackagePreparation preparation = _diagnosticService is not null && _snapshot is not null
            ? _diagnosticService.Prepare(_snapshot, _diagnosticTargetId, 1)
            : new CwdDiagnosticPackagePreparation(false, "cwd_diagnostic_not_configured", null);
        // Example: an eligible result with two fault-case references reads "Evidence package ready
        // · reason · 2 prior-case candidates", and an ineligible one reads "No dispatch · reason".
        _diagnosticActionStatusText = preparation.Eligible
            ? Localize(Language, "Evidence package ready", "证据包已就绪") + " · " + preparation.Reason + FaultCandidateText(preparation.Package?.FaultCaseReferences.Count ?? 0)
            : $"{Localize(Language, "No dispatch", "不会发送")} · {preparation.Reason}";
        OnPropertyChanged(nameof(CanSendToCodex));
        OnPropertyChanged(nameof(DiagnosticActionStatusText));
    }

    /// <summary>
    /// The state is shown by its enum name in both languages; only the reason text comes from the
    /// coordinator.
    /// </summary>
    private void ApplySetupResult(CwdFirstRunSetupResult result)
    {
        _setupStatusText = result.State + " · " + result.Reason;
        OnPropertyChanged(nameof(SetupStatusText));
    }

    /// <summary>
    /// Non-reentrant gate. It returns false while an action is running, so the caller exits without
    /// work. Otherwise it sets the flag and raises the three Can flags that read it.
    /// </summary>
    private bool BeginExperienceAction()
    {
        if (_experienceActionInFlight)
        {
            return false;
        }
        _experienceActionInFlight = true;
        OnPropertyChanged(nameof(ExperienceActionInFlight));
        OnPropertyChanged(nameof(CanSendToCodex));
        OnPropertyChanged(nameof(CanCheckDiagnosticReceipt));
        OnPropertyChanged(nameof(CanRunCndActions));
        return true;
    }

    /// <summary>
    /// Every caller invokes this from a finally block, so the gate is released after success,
    /// failure or cancellation.
    /// </summary>
    private void EndExperienceAction()
    {
        _experienceActionInFlight = false;
        OnPropertyChanged(nameof(ExperienceActionInFlight));
        OnPropertyChanged(nameof(CanSendToCodex));
        OnPropertyChanged(nameof(CanCheckDiagnosticReceipt));
        OnPropertyChanged(nameof(CanRunCndActions));
    }

    /// <summary>
    /// Raises every property that reads the network assessment, after it has been replaced.
    /// </summary>
    private void NotifyNetworkRecoveryState()
    {
        OnPropertyChanged(nameof(IsNetworkRecoveryVisible));
        OnPropertyChanged(nameof(CanRunCndActions));
        OnPropertyChanged(nameof(DiagnosticPrimaryActionText));
        OnPropertyChanged(nameof(NetworkRecoveryDetailText));
    }

    /// <summary>
    /// Zero or fewer candidates add nothing. A count of 1 gives " · 1 prior-case candidate" and 3
    /// gives " · 3 prior-case candidates"; the Chinese text has no plural form.
    /// </summary>
    private string FaultCandidateText(int count)
    {
        return count <= 0 ? "" : Localize(Language, $" · {count:N0} prior-case candidate{(count == 1 ? "" : "s")}", $" · {count:N0} 个历史故障候选");
    }

    /// <summary>
    /// Any readiness not listed shows the unknown text.
    /// </summary>
    private static string NetworkReadinessChinese(CodexNetworkReadiness readiness) => readiness switch
    {
        CodexNetworkReadiness.Ready => "可用",
        CodexNetworkReadiness.Degraded => "受限",
        CodexNetworkReadiness.CodexRouteUnavailable => "Codex 通道不可用",
        _ => "未知"
    };

    /// <summary>
    /// Every state other than the three listed maps to the start-failed text.
    /// </summary>
    private static string CndStateChinese(CndOfflineToolkitState state) => state switch
    {
        CndOfflineToolkitState.Started => "已启动",
        CndOfflineToolkitState.NeedsConfirmation => "需要确认",
        CndOfflineToolkitState.Unavailable => "不可用",
        _ => "启动失败"
    };

    /// <summary>
    /// Only a Started result gets extra guidance. Inspect, Speed and Repair each add their own
    /// hint, while other actions and any non-started state show just state and reason. The English
    /// text uses the state's enum name.
    /// </summary>
    private string DescribeCndActionResult(CndOfflineToolkitResult result)
    {
        string baseText = Localize(Language, $"{result.State} · {result.Reason}", CndStateChinese(result.State) + " · " + result.Reason);
        if (result.State != CndOfflineToolkitState.Started)
        {
            return baseText;
        }
        return result.Action switch
        {
            CndOfflineAction.Inspect => baseText + Localize(Language, " · Read the local report first. If it matches the v2rayN TUN signature, choose one-click repair.", " · 请先看本机报告；如果命中 v2rayN TUN 特征，再选择一键修复。"),
            CndOfflineAction.Speed => baseText + Localize(Language, " · Read-only speed check; it does not change proxy, TUN, DNS, routes, or processes.", " · 查网速是只读动作，不修改代理、TUN、DNS、路由或进程。"),
            CndOfflineAction.Repair => baseText + Localize(Language, " · CND backs up configuration first and only handles the scoped v2rayN TUN repair.", " · CND 会先备份配置，只处理限定范围内的 v2rayN TUN 修复。"),
            _ => baseText
        };
    }

    /// <summary>
    /// Builds one row per presentation. IDs are joined with " · ", an empty ID list gets a
    /// localized placeholder, and baseline learning replaces the state text as it does in the
    /// header.
    /// </summary>
    private CwdDiagnosticRowViewModel ToDiagnosticRow(CwdProblemPresentation item)
    {
        string evidenceText = item.EvidenceIds.Count == 0
            ? Localize(Language, "No retained evidence IDs", "没有保留的证据 ID")
            : string.Join(" · ", item.EvidenceIds);
        string limitation = item.HasEvidenceLimitation ? Localize(Language, "Evidence limitation", "证据受限") : "";
        string state = item.IsBaselineLearning ? Localize(Language, "Baseline learning", "基线学习中") : LocalizedState(item.State);
        // In Chinese, an Unavailable quality gets a translated label and a fixed explanation in
        // place of the presentation's detail.
        return new CwdDiagnosticRowViewModel(state, item.ProblemId, item.RuleVersion, item.ReasonCode,
            FormatAge(item.EvidenceAge), LocalizeEvidenceQuality(item.EvidenceQualityText),
            _zh && string.Equals(item.EvidenceQualityText, "Unavailable", StringComparison.Ordinal)
                ? "此快照未保留证据质量；LCwd 不会自行推断。"
                : item.EvidenceQualityDetail,
            evidenceText,
            limitation,
            item.IsConfirmedProblem);
    }

    /// <summary>
    /// Enumerable.First throws when the policy navigation has no entry for the page, so every page
    /// used by a label property must appear there.
    /// </summary>
    private string Label(CwdPrimaryPage page) => Navigation.First(item => item.Page == page).Label;

    /// <summary>
    /// For English, a minimal placeholder adjudication in the requested state is presented through
    /// the policy and only its StateText is kept, so English labels use the policy's own wording.
    /// </summary>
    private string LocalizedState(ProblemAdjudicationState state)
    {
        if (!_zh)
        {
            return CwdProductExperiencePolicy.Present(new ProblemAdjudicationResult("problem.ui", "ui", state, "ui_state", Array.Empty<string>(), DateTimeOffset.Now), DateTimeOffset.Now).StateText;
        }
        return state switch
        {
            ProblemAdjudicationState.NotDetected => "未发现",
            ProblemAdjudicationState.Observed => "已观测",
            ProblemAdjudicationState.Pending => "等待持续性证据",
            ProblemAdjudicationState.Suspected => "疑似",
            ProblemAdjudicationState.Confirmed => "已确认",
            ProblemAdjudicationState.Diagnosing => "诊断中",
            ProblemAdjudicationState.Verifying => "复检中",
            ProblemAdjudicationState.Resolved => "已解决",
            ProblemAdjudicationState.Unresolved => "未解决",
            _ => "未知"
        };
    }

    /// <summary>
    /// Only the exact string "Unavailable" is translated. Any other value, null included, passes
    /// through unchanged.
    /// </summary>
    private string LocalizeEvidenceQuality(string? value)
    {
        return _zh && string.Equals(value, "Unavailable", StringComparison.Ordinal) ? "不可用" : value!;
    }

    /// <summary>
    /// A null age is reported as unavailable. Ages under a minute, negative ones included, show the
    /// under-a-minute text; otherwise minutes are floored, so 150 seconds reads "2 minutes old".
    /// </summary>
    private string FormatAge(TimeSpan? age)
    {
        if (age is null)
        {
            return Localize(Language, "Age unavailable", "时间不可用");
        }
        if (age < TimeSpan.FromMinutes(1))
        {
            return Localize(Language, "Less than 1 minute old", "不到 1 分钟");
        }
        return Localize(Language, $"{Math.Floor(age.Value.TotalMinutes):N0} minutes old", $"{Math.Floor(age.Value.TotalMinutes):N0} 分钟前");
    }

    /// <summary>
    /// Chooses the single presentation for the header and returns Unknown with a reason code
    /// whenever the evidence cannot support one. The checks run in order, and the first one that
    /// fails decides the reason.
    /// </summary>
    private static CwdProblemPresentation SelectCurrent(EvidenceSnapshot snapshot, IReadOnlyList<CwdProblemPresentation> presentations, DateTimeOffset now)
    {
        // A missing list or any null entry makes the whole observation Unknown, even though
        // FromSnapshot still shows rows for the non-null entries.
        if (snapshot.ProblemAdjudications is null || snapshot.ProblemAdjudications.Any(static item => item is null))
        {
            return CwdProductExperiencePolicy.Unknown("adjudication_unavailable", now);
        }
        if (presentations.Count == 0)
        {
            return CwdProductExperiencePolicy.Unknown("adjudication_unavailable", now);
        }
        // Each adjudication must have been evaluated no more than five minutes before now and no
        // more than five seconds after. One evaluated six minutes ago, or ten seconds in the
        // future, marks the observation stale.
        if (snapshot.ProblemAdjudications.Any(item => item.EvaluatedAt == default || now - item.EvaluatedAt > TimeSpan.FromMinutes(5) || item.EvaluatedAt - now > TimeSpan.FromSeconds(5)))
        {
            return CwdProductExperiencePolicy.Unknown("adjudication_stale", now);
        }
        // A conflict is two presentations for the same problem id, ignoring case, that differ in
        // rule version or state. Exact duplicates collapse under Distinct and pass this check.
        if (presentations.GroupBy(item => item.ProblemId, StringComparer.OrdinalIgnoreCase)
            .Any(group => group.Select(item => (item.RuleVersion, item.State)).Distinct().Count() > 1))
        {
            return CwdProductExperiencePolicy.Unknown("adjudication_conflict", now);
        }

        // When the health summary names a defined state, the header must agree with it. An
        // undefined enum value is ignored and the ranking decides instead.
        ProblemAdjudicationState? summaryState = snapshot.HealthSummary?.ProblemState;
        if (summaryState is not null && Enum.IsDefined(summaryState.Value))
        {
            if (summaryState.Value == ProblemAdjudicationState.Unknown)
            {
                return CwdProductExperiencePolicy.Unknown("health_summary_unknown", now);
            }
            // The presentations are already ranked, so this picks the first sorted entry in the
            // summary's state; if no entry has that state, the result is a mismatch.
            CwdProblemPresentation? matches = presentations.FirstOrDefault(p => p.State == summaryState.Value);
            return matches ?? CwdProductExperiencePolicy.Unknown("health_summary_adjudication_mismatch", now);
        }
        // Without a usable summary, the top-ranked presentation is shown.
        return presentations[0];
    }

    /// <summary>
    /// A higher rank sorts first in FromSnapshot. Unknown and any unlisted state rank 0 and sort
    /// last.
    /// </summary>
    private static int StateRank(ProblemAdjudicationState state) => state switch
    {
        ProblemAdjudicationState.Confirmed => 100,
        ProblemAdjudicationState.Unresolved => 95,
        ProblemAdjudicationState.Suspected => 90,
        ProblemAdjudicationState.Pending => 80,
        ProblemAdjudicationState.Diagnosing => 70,
        ProblemAdjudicationState.Verifying => 65,
        ProblemAdjudicationState.Observed => 60,
        ProblemAdjudicationState.Resolved => 40,
        ProblemAdjudicationState.NotDetected => 30,
        _ => 0
    };

    /// <summary>
    /// Static and takes a language string because FromSnapshot calls it before an instance exists.
    /// </summary>
    private static (string Text, string Detail) ResolveTodayToken(TokenUsageTrend? trend, string language)
    {
        TokenPeriodEvidence? current = trend?.CurrentDay;
        // A Conflict between sources is reported as Unknown rather than showing either count.
        // A missing count is never shown as zero.
        if (current is null || !current.Available || current.Usage is null || current.VerificationState == CrossSourceVerificationState.Conflict)
        {
            return (Localize(language, "Unknown", "未知"), Localize(language, "Today's exact token evidence is unavailable; LCwd does not substitute zero.", "今日精确 token 证据不可用；LCwd 不会用 0 代替。"));
        }
        // Verified and Partial both show a compact count. The English detail uses the verification
        // state's enum name, for example "Verified evidence · 42 events".
        return (FormatCompact(current.Usage.TotalTokens), Localize(language, $"{current.VerificationState} evidence · {trend!.CurrentDayEventCount:N0} events", $"{VerificationStateText(current.VerificationState)} · {trend.CurrentDayEventCount:N0} 个事件"));
    }

    /// <summary>
    /// Scales to one unit with up to two decimals: 1_234_567 gives 1.23M, 1_500 gives 1.5K, and 999
    /// gives 999.
    /// </summary>
    private static string FormatCompact(long value)
    {
        if (value >= 1_000_000_000)
        {
            return $"{value / 1_000_000_000d:0.##}B";
        }
        if (value >= 1_000_000)
        {
            return $"{value / 1_000_000d:0.##}M";
        }
        if (value >= 1_000)
        {
            return $"{value / 1_000d:0.##}K";
        }
        return value.ToString("N0", CultureInfo.InvariantCulture);
    }

    private static string VerificationStateText(CrossSourceVerificationState state) => state switch
    {
        CrossSourceVerificationState.Verified => "已交叉验证",
        CrossSourceVerificationState.Partial => "部分验证",
        CrossSourceVerificationState.Conflict => "证据冲突",
        _ => "未知"
    };

    /// <summary>
    /// "zh" and " ZH " match after trimming, and any value starting with "zh-", such as zh-CN or
    /// zh-Hant, also maps to zh. Null, empty, and forms like zh_CN map to en.
    /// </summary>
    private static string NormalizeLanguage(string? language)
    {
        return string.Equals(language?.Trim(), "zh", StringComparison.OrdinalIgnoreCase) || language?.StartsWith("zh-", StringComparison.OrdinalIgnoreCase) == true
            ? "zh"
            : "en";
    }

    /// <summary>
    /// Normalizes again on every call, so it accepts raw culture names as well as the zh or en
    /// reported by Language.
    /// </summary>
    private static string Localize(string? language, string english, string chinese)
    {
        return NormalizeLanguage(language) == "zh" ? chinese : english;
    }

    /// <summary>
    /// Returns false and raises nothing when the new value equals the old one under the default
    /// comparer. CallerMemberName supplies the calling property's name.
    /// </summary>
    private bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    /// <summary>
    /// Invokes subscribers synchronously; with no subscribers nothing happens.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
