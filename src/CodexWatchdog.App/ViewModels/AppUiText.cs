/*
 * Supplies the desktop app's user-facing text in either Chinese or English. Two shared instances
 * are built once, and each fixes a boolean at construction from a normalized language code. Every
 * property and method then picks one of two literals with that flag. For maps any requested
 * language to one of those two instances, so callers hold a cached object rather than building
 * their own. Most members are constant labels. A handful of methods assemble composite text for
 * voice-input tooltips, run status, status levels and counts, replacing blank inputs with
 * placeholder wording.
 */
namespace CodexWatchdog.App.ViewModels;

/// <summary>
/// Sealed with a private constructor, so instances come only from the static fields below. The
/// class holds no mutable state, and each property builds its string on every read.
/// </summary>
public sealed class AppUiText
{
    /// <summary>
    /// Built once during static initialization and handed out by For. Both codes pass through the
    /// same normalization as any caller-supplied code.
    /// </summary>
    private static readonly AppUiText English = new("en");
    private static readonly AppUiText Chinese = new("zh");
    /// <summary>
    /// The single switch behind every bilingual member. It is set in the constructor and never
    /// changed, so an instance's language is fixed for its lifetime.
    /// </summary>
    private readonly bool _zh;

    private AppUiText(string language)
    {
        // Language keeps the normalized form, and _zh is derived from it rather than from the raw
        // argument, so any input that normalizes to "zh" yields Chinese text.
        Language = Core.LocalizationPreference.Normalize(language);
        _zh = Language == "zh";
    }

    /// <summary>
    /// Holds the normalized code. For the English instance this is whatever normalization returns
    /// for "en", not necessarily the literal "en".
    /// </summary>
    public string Language { get; }

    /// <summary>
    /// Normalizes again and compares to "zh"; anything else, including an unrecognized code, gets
    /// the English instance. Example: a code that normalizes to "zh" returns the Chinese instance,
    /// while "fr" returns English unless normalization maps it to "zh". The returned object's
    /// Language is the cached instance's value, not the caller's argument.
    /// </summary>
    public static AppUiText For(string language)
        => Core.LocalizationPreference.Normalize(language) == "zh" ? Chinese : English;

    /// <summary>
    /// Some members, like this one, return the same literal in both languages. They are still
    /// instance properties, so views can bind every label through one object.
    /// </summary>
    public string WindowTitle => "LCwd";
    public string ConsoleWindowTitle => _zh ? "LCwd - 控制台" : "LCwd - Console";
    public string EvidenceWindowTitle => _zh ? "LCwd - 证据" : "LCwd - Evidence";
    public string ActionsWindowTitle => _zh ? "LCwd - 数据与动作" : "LCwd - Data & Actions";
    public string BomWindowTitle => _zh ? "LCwd - 外部工具" : "LCwd - External Tools";
    public string SettingsWindowTitle => _zh ? "LCwd - 设置" : "LCwd - Settings";
    public string HealthConsoleWindowTitle => _zh ? "LCwd - 健康控制台" : "LCwd - Health Console";
    public string UpgradeCenterTitle => _zh ? "LCwd 升级中心" : "LCwd Upgrade Center";
    public string Status => _zh ? "状态" : "Status";
    public string QuickActions => _zh ? "快捷入口" : "Quick Actions";
    public string WatchdogWidgetTitle => _zh ? "LCwd 值守" : "LCwd Guard";
    public string CodexDesktop => "ChatGPT Desktop";
    /// <summary>
    /// Console and ConsolePage return identical text but are separate members, so editing one
    /// leaves the other unchanged.
    /// </summary>
    public string Console => _zh ? "控制台" : "Console";
    public string Evidence => _zh ? "证据" : "Evidence";
    public string Actions => _zh ? "动作" : "Actions";
    public string Settings => _zh ? "设置" : "Settings";
    public string Account => _zh ? "账户" : "Account";
    public string SignIn => _zh ? "登录" : "Sign in";
    public string SignOut => _zh ? "退出" : "Logout";
    public string RunningCompact => _zh ? "运行中" : "running";
    /// <summary>
    /// Carries its own leading separator, so callers append it directly after the preceding text.
    /// RunningCompact and Running hold the same word with different casing.
    /// </summary>
    public string RunningPillSuffix => _zh ? "· 运行中" : "· running";
    public string DragToMove => _zh ? "拖动窗口" : "Drag to move";
    /// <summary>
    /// The current language appears first in the toggle text. The Chinese instance shows the
    /// Chinese mark leading, and the English instance shows EN leading.
    /// </summary>
    public string LanguageToggleText => _zh ? "中 / EN" : "EN / 中";
    /// <summary>
    /// Compact labels for tight layouts. The English wording here is shorter and not a literal
    /// rendering of the Chinese, so translate by meaning when editing either side.
    /// </summary>
    public string OptimizeCompact => _zh ? "优化" : "Fix";
    public string RestoreCompact => _zh ? "还原" : "Undo";
    public string TodayCompact => _zh ? "今日" : "Today";
    public string WeekCompact => _zh ? "本周" : "Week";
    public string MonthCompact => _zh ? "本月" : "Month";
    public string TrayShowHideMiniWindow => _zh ? "显示 / 隐藏小窗" : "Show / hide mini window";
    public string TrayOpenDashboard => _zh ? "打开后台" : "Open dashboard";
    public string TrayVoiceSettings => _zh ? "语音设置" : "Voice settings";
    public string TrayCheckUpdates => _zh ? "检查更新" : "Check updates";
    /// <summary>
    /// Pause and resume are separate labels, and nothing here tracks whether the guard is running,
    /// so the caller picks one by state. The two tray tooltip properties below pair up the same
    /// way.
    /// </summary>
    public string TrayPauseGuard => _zh ? "暂停值守" : "Pause guard";
    public string TrayResumeGuard => _zh ? "继续值守" : "Resume guard";
    public string TrayExit => _zh ? "退出 LCwd" : "Exit LCwd";
    public string TrayTooltipRunning => _zh ? "LCwd - 值守中" : "LCwd - running";
    public string TrayTooltipPaused => _zh ? "LCwd - 已暂停" : "LCwd - paused";
    /// <summary>
    /// Split across lines only for length. Each language yields a single string with no embedded
    /// line breaks.
    /// </summary>
    public string RawPressureTooltip => _zh
        ? "原始 Codex 压力条：越长越重，绿/黄/红表示压力区间。"
        : "Raw Codex pressure bars: longer means heavier; green/yellow/red marks the pressure band.";
    public string RefreshLoginStatus => _zh ? "刷新登录状态" : "Refresh login";
    public string UseFree => _zh ? "使用免费版" : "Use Free";
    public string Plan => _zh ? "计划" : "Plan";
    public string MembershipBoundary => _zh ? "会员边界" : "Membership Boundary";
    public string AccountAccess => _zh ? "账户权限" : "Account Access";
    public string DeviceRegistry => _zh ? "设备登记" : "Device Registry";
    public string DeviceRegistryHint => _zh
        ? "登录后 LCwd 会登记本机；完整设备列表以网页账户页为准。"
        : "After sign-in, LCwd registers this machine. The web account page is the source of truth for the full device list.";
    public string CurrentDevice => _zh ? "本机" : "This device";
    public string DeviceLimit => _zh ? "设备上限" : "Device limit";
    public string ViewOnlineAccount => _zh ? "查看网页账户" : "View web account";
    public string RefreshRegistersDevice => _zh ? "刷新登录状态会重新登记本机。" : "Refresh login registers this machine again.";
    public string LocalMonitoringFree => _zh ? "本地监控始终免费。" : "Local monitoring always remains free.";
    public string LocalHistoryFree => _zh ? "本地历史始终免费，无需登录。" : "Local history is free and does not require sign-in.";
    public string BoM => "BoM";
    public string Close => _zh ? "关闭" : "Close";
    public string Minimize => _zh ? "最小化" : "Minimize";
    public string KeepOnTop => _zh ? "保持置顶" : "Keep on top";
    public string PinOnTop => _zh ? "置顶" : "Pin on top";
    public string RefreshSample => _zh ? "刷新采样" : "Refresh sample";
    public string CwdLogoAlt => _zh ? "LCwd 标识" : "LCwd logo";
    public string OpenConsole => _zh ? "打开控制台" : "Open console";
    public string OpenEvidence => _zh ? "打开证据快照" : "Open evidence snapshot";
    public string OpenActions => _zh ? "打开动作中心" : "Open actions";
    public string OpenBomSettings => _zh ? "打开 BoM 设置" : "Open BoM settings";
    public string OpenSettings => _zh ? "打开设置" : "Open settings";
    public string VoiceInput => _zh ? "语音输入" : "Voice input";
    public string VoiceInputDescription => _zh
        ? "语音输入只经 ValleLia 调用：先检查识别能力，再转写；MiniMax 负责忠实润色。不读取 Codex 登录态，不回退厂商直连。"
        : "Voice input uses ValleLia exclusively: check ASR access before recording, then transcribe and polish with MiniMax. No Codex login access or direct-provider fallback.";
    public string VoiceInputProvider => _zh ? "服务" : "Provider";
    public string VoiceInputApiBaseUrl => _zh ? "API 地址" : "API base URL";
    public string VoiceInputHotkey => _zh ? "快捷键" : "Hotkey";
    public string VoiceInputHotkeyCaptureHint => _zh ? "点此后按组合键" : "Click, then press shortcut";
    public string VoiceInputModel => _zh ? "ASR 引擎" : "ASR engine";
    public string VoiceInputApiKey => _zh ? "ValleLia Key" : "ValleLia key";
    public string VoiceInputApiKeyWatermark => _zh ? "粘贴 ValleLia Key（仅本机加密保存）" : "ValleLia key (encrypted locally)";
    public string VoiceInputPolishApiBaseUrl => _zh ? "润色 API" : "Polish API";
    public string VoiceInputPolishModel => _zh ? "润色模型" : "Polish model";
    public string VoiceInputPolishApiKey => _zh ? "ValleLia 共享密钥" : "Shared ValleLia key";
    /// <summary>
    /// Reuses the ASR key watermark, so the polish key field shows the same hint as the main key
    /// field.
    /// </summary>
    public string VoiceInputPolishApiKeyWatermark => VoiceInputApiKeyWatermark;
    public string SaveVoiceInputApiKey => _zh ? "保存密钥" : "Save secret";
    public string SaveVoiceInputPolishApiKey => _zh ? "保存润色密钥" : "Save polish secret";
    public string ClearVoiceInputRecordings => _zh ? "清理历史录制" : "Clear recordings";
    public string VoiceInputCredential => _zh ? "凭据名" : "Credential";
    public string VoiceInputRuntime => _zh ? "运行状态" : "Runtime";
    public string VoiceInputApiKeyNotSaved => _zh ? "请保存 ValleLia Key" : "Save an ValleLia key";
    public string VoiceInputApiKeyMissing => _zh ? "请先输入 ValleLia Key" : "Enter an ValleLia key first";
    public string VoiceInputApiKeySaved => _zh ? "ValleLia Key 已保存到本机加密凭据，识别与润色共用" : "ValleLia key saved to local encrypted credentials; shared by ASR and polish";
    /// <summary>
    /// This is an alias of VoiceInputApiKeyMissing because ASR and polish share one ValleLia key.
    /// Changing one message changes both.
    /// </summary>
    public string VoiceInputPolishApiKeyMissing => VoiceInputApiKeyMissing;
    /// <summary>
    /// Forwards to the ASR saved message, so saving from either key field reports identical
    /// wording.
    /// </summary>
    public string VoiceInputPolishApiKeySaved => VoiceInputApiKeySaved;
    /// <summary>
    /// The count is inserted unchanged and never special-cased. Zero produces "Cleared 0 temporary
    /// recording(s)", and English keeps the fixed "(s)" form instead of choosing singular or
    /// plural. The separate property below carries the nothing-to-clear wording.
    /// </summary>
    public string VoiceInputRecordingsCleared(int count) => _zh ? $"已清理 {count} 个临时录音" : $"Cleared {count} temporary recording(s)";
    public string VoiceInputRecordingsNone => _zh ? "没有可清理的临时录音" : "No temporary recordings to clear";
    public string ApplyVoiceInputSettings => _zh ? "应用语音参数" : "Apply voice settings";
    public string VoiceInputSettingsApplied => _zh ? "语音参数已应用" : "Voice settings applied";
    /// <summary>
    /// Only text describing the accepted key forms; this class does no hotkey parsing or checking.
    /// </summary>
    public string VoiceInputHotkeyInvalid => _zh
        ? "快捷键无效，请使用 Ctrl/Alt/Shift + 字母/数字/Space，或单独 F1-F24"
        : "Invalid hotkey; use Ctrl/Alt/Shift plus a letter, digit, or Space, or a single F1-F24 key";
    public string VoiceInputCodexApiUnsupported => _zh
        ? "语音输入仅支持 ValleLia，不连接 Codex 本地文本接口或其它厂商。"
        : "Voice input uses ValleLia only, not Codex local text APIs or direct vendors.";
    /// <summary>
    /// The duration in this message is a literal inside both strings, so a wording change has to be
    /// made in both languages.
    /// </summary>
    public string VoiceInputAudioApiRequired => _zh
        ? "录音前检查此 Key 的 ASR 能力；没有识别模型时不会录音。单次最长 58 秒，处理后删除临时录音。"
        : "Check ASR access before recording; no ASR means no recording. Maximum 58 seconds; temporary audio is deleted after processing.";
    public string ResetVoiceInputDefaults => _zh ? "恢复语音默认参数" : "Reset voice defaults";
    public string VoiceInputDefaultsRestored => _zh ? "语音参数已恢复默认；API Key 未删除" : "Voice defaults restored; API key kept";

    /// <summary>
    /// Returns a one-line tooltip. When disabled, it returns at once and ignores hotkey and status.
    /// Otherwise blank inputs become placeholders and all others are trimmed. Example: enabled,
    /// hotkey " Ctrl+Alt+V ", status null gives "Voice input enabled · Ctrl+Alt+V · Ready".
    /// </summary>
    public string VoiceInputTooltip(bool enabled, string hotkey, string status)
    {
        if (!enabled)
            return _zh ? "语音输入未启用" : "Voice input is off";
        // IsNullOrWhiteSpace also covers null, so a null hotkey gets the placeholder before Trim
        // is ever reached.
        var key = string.IsNullOrWhiteSpace(hotkey) ? (_zh ? "未设置快捷键" : "No hotkey set") : hotkey.Trim();
        var state = string.IsNullOrWhiteSpace(status) ? (_zh ? "待命" : "Ready") : status.Trim();
        return _zh
            ? "语音输入已启用 · " + key + " · " + state
            : "Voice input enabled · " + key + " · " + state;
    }

    /// <summary>
    /// Builds an eight-line panel joined with \n. Unlike VoiceInputTooltip, it renders every line
    /// even when disabled; the enabled flag only switches the first line between On and Off. Each
    /// blank text argument becomes "Not set", except status, which becomes "Ready". Example:
    /// enabled false with every string empty gives "Voice input: Off", the two click hints, four
    /// "Not set" lines, then "Status: Ready".
    /// </summary>
    public string VoiceInputOverview(bool enabled, string hotkey, string apiBaseUrl, string model, string polishModel, string status)
    {
        var key = string.IsNullOrWhiteSpace(hotkey) ? (_zh ? "未设置" : "Not set") : hotkey.Trim();
        var api = string.IsNullOrWhiteSpace(apiBaseUrl) ? (_zh ? "未设置" : "Not set") : apiBaseUrl.Trim();
        var asrModel = string.IsNullOrWhiteSpace(model) ? (_zh ? "未设置" : "Not set") : model.Trim();
        var rewriteModel = string.IsNullOrWhiteSpace(polishModel) ? (_zh ? "未设置" : "Not set") : polishModel.Trim();
        var enabledLabel = enabled ? (_zh ? "已开启" : "On") : (_zh ? "未开启" : "Off");
        var state = string.IsNullOrWhiteSpace(status) ? (_zh ? "待命" : "Ready") : status.Trim();
        // The two click hints are fixed text rather than parameters, so they read the same
        // whatever arguments are passed.
        return _zh
            ? $"语音输入：{enabledLabel}\n左键：开始/停止录音\n右键：打开语音设置\n快捷键：{key}\nASR API：{api}\nASR：{asrModel}\n润色：{rewriteModel}\n状态：{state}"
            : $"Voice input: {enabledLabel}\nLeft click: start/stop recording\nRight click: open voice settings\nHotkey: {key}\nASR API: {api}\nASR: {asrModel}\nPolish: {rewriteModel}\nStatus: {state}";
    }

    /// <summary>
    /// Maps a run status to one message. A null status, or any value without its own arm, falls to
    /// the default ready prompt. Detail is used only by TranscriptionFailed, and every other arm
    /// ignores it. Example: TranscriptionFailed with detail " timeout " yields "Transcription
    /// failed: timeout"; with null detail it yields just "Transcription failed".
    /// </summary>
    public string VoiceInputRunStatusText(CodexWatchdog.App.VoiceInput.VoiceInputRunStatus? status, string? detail)
    {
        // Trimming here keeps stray spaces out of the appended detail. A blank detail becomes an
        // empty string, and Suffix then adds nothing.
        var suffix = string.IsNullOrWhiteSpace(detail) ? "" : detail.Trim();
        return status switch
        {
            CodexWatchdog.App.VoiceInput.VoiceInputRunStatus.RecordingStarted => _zh ? "正在录音，再点一次结束并转写" : "Recording; press again to stop and transcribe",
            CodexWatchdog.App.VoiceInput.VoiceInputRunStatus.Transcribing => _zh ? "已停止录音，后续流程处理中；完成后才能再次录音" : "Recording stopped; processing; wait before recording again",
            CodexWatchdog.App.VoiceInput.VoiceInputRunStatus.MissingApiKey => _zh ? "缺少 API Key，请到设置页保存" : "Missing API key; save it in Settings",
            CodexWatchdog.App.VoiceInput.VoiceInputRunStatus.ServiceUnavailable => _zh ? "ValleLia 语音识别暂不可用，请到设置检查模型权限" : "ValleLia ASR unavailable; check model access in Settings",
            CodexWatchdog.App.VoiceInput.VoiceInputRunStatus.TranscriptionFailed => _zh ? "转写失败" + Suffix(suffix) : "Transcription failed" + Suffix(suffix),
            CodexWatchdog.App.VoiceInput.VoiceInputRunStatus.EmptyTranscript => _zh ? "没有识别到文字" : "No text recognized",
            CodexWatchdog.App.VoiceInput.VoiceInputRunStatus.TextInserted => _zh ? "已插入转写文字" : "Transcribed text inserted",
            CodexWatchdog.App.VoiceInput.VoiceInputRunStatus.Disabled => _zh ? "语音输入未启用" : "Voice input is off",
            _ => _zh ? "待命：点麦克风或按快捷键录音" : "Ready: click mic or press the hotkey",
        };
    }

    /// <summary>
    /// Uses a full-width colon with no space for Chinese and ": " for English. A blank detail gives
    /// an empty string, so no dangling colon appears.
    /// </summary>
    private string Suffix(string detail)
        => string.IsNullOrWhiteSpace(detail) ? "" : (_zh ? "：" : ": ") + detail;

    public string TokenMeterDataLens => _zh ? "Token 仪表 / 数据镜头" : "Token Meter / Data Lens";
    public string Codex => "Codex";
    public string Live => _zh ? "实时" : "Live";
    /// <summary>
    /// Only the leading word. Callers append the value, and no separator or trailing space is
    /// included.
    /// </summary>
    public string UpdatedPrefix => _zh ? "更新" : "Updated";

    public string HealthOverview => _zh ? "健康总览" : "Health Overview";
    public string HealthOverviewSubtitle => _zh ? "状态先行，原因紧随，修复动作只在需要时出现。" : "Status first, cause next, repair actions only when needed.";
    public string Overview => _zh ? "总览" : "Overview";
    public string Diagnosis => _zh ? "诊断" : "Diagnosis";
    public string Data => _zh ? "数据" : "Data";
    public string DailyToken => _zh ? "今日 token" : "Today's token";
    /// <summary>
    /// The hours are literal text; this label does not compute or check the day window.
    /// </summary>
    public string NaturalDayReset => _zh ? "今日 00:00-24:00" : "Today 00:00-24:00";
    public string DeltaShort => _zh ? "差异" : "Delta";
    public string DualLedgerDelta => _zh ? "双口径差异" : "Dual-ledger delta";
    public string AttentionIssues => _zh ? "需要关注的问题" : "Issues Needing Attention";
    public string AttentionIssuesHint => _zh ? "只展示会影响使用或需要用户决策的事项" : "Only items that affect usage or need an owner decision";
    public string TokenDetails => _zh ? "Token 明细" : "Token Details";
    public string TokenDetailsHint => _zh ? "Codex 记录与实采流量分开，不混成一个数" : "Codex records and live sampling stay separate";
    public string NoBlockingIssue => _zh ? "无阻断级异常" : "No blocking issue";
    public string LightRisk => _zh ? "轻度风险" : "Light risk";
    public string RepairAction => _zh ? "修复" : "Repair";
    public string DiagnoseAction => _zh ? "排查" : "Diagnose";
    public string OptimizeAction => _zh ? "优化" : "Optimize";
    public string CleanAction => _zh ? "清理" : "Clean";
    public string ExportData => _zh ? "导出数据" : "Export Data";
    public string ViewConversationDetails => _zh ? "查看对话明细" : "View Conversation Details";
    /// <summary>
    /// SourceHeader and Source further down share text but are separate members. The same holds for
    /// ConfidenceHeader and Confidence, whose Chinese wording already differs. Edit the member
    /// bound to the view being changed.
    /// </summary>
    public string SourceHeader => _zh ? "来源" : "Source";
    public string InputHeader => _zh ? "输入" : "Input";
    public string OutputHeader => _zh ? "输出" : "Output";
    public string TotalHeader => _zh ? "合计" : "Total";
    public string ConfidenceHeader => _zh ? "置信度" : "Confidence";
    public string Sampling => _zh ? "采样中" : "Sampling";
    public string HighConfidence => _zh ? "高" : "High";
    public string SamplingWindowAccurate => _zh ? "采样期准确" : "Sample window";
    public string NoTokenEvents => _zh ? "暂无 token_count" : "No token_count yet";

    public string ConsolePage => _zh ? "控制台" : "Console";
    public string EvidenceSnapshot => _zh ? "证据快照" : "Evidence Snapshot";
    public string ActionsPage => _zh ? "数据与动作" : "Data & Actions";
    public string TreatmentCenter => _zh ? "处理中心" : "Treatment Center";
    public string TreatmentRecords => _zh ? "处理记录 / 回滚中心" : "Treatment Records / Rollback Center";
    public string Rollback => _zh ? "撤销" : "Rollback";
    public string UndoPlan => _zh ? "撤销方式" : "Undo Plan";
    public string Operation => _zh ? "操作" : "Operation";
    public string BomRepairChat => _zh ? "BoM（修复会话）" : "BoM (Repair Chat)";
    public string ExternalTools => _zh ? "工具中心" : "Tool Center";
    public string ExternalToolsSubtitle => _zh ? "在这里安装、启用和记录来自 LCwd 已验证 Store 的免费工具。" : "Install, enable, and audit free tools from the LCwd verified Store.";
    public string OpenTunDescription => _zh ? "网络通道状态与修复入口。" : "Network tunnel status and repair lane.";
    public string CsdDescription => _zh ? "Codex 服务诊断与备份健康检查。" : "Codex service diagnostics and backup health.";
    public string CodexSwitchDescription => _zh ? "Codex provider / profile 切换状态。" : "Codex provider/profile switch status.";
    /// <summary>
    /// The usage rule in this text is wording only; nothing in this class enforces when the
    /// enhanced skill may be switched.
    /// </summary>
    public string CodeGraphDescription => _zh ? "大项目代码索引工具。只有从工具页安装/启用后，才允许切换到 CodeGraph 增强版 skill；优化入口不得调用工具。" : "Large-project code index tool. Only installing/enabling it from Tools may switch skills to the CodeGraph-enhanced version; Optimize must not call tools.";
    public string CheckStatus => _zh ? "检查状态" : "Check status";
    public string BomRepairChannelReminder => _zh
        ? "修复通道必须是新版 ChatGPT Desktop 中经过验证的可见通道；不得回退到旧 Codex Desktop 路径。"
        : "The repair channel must be a verified visible route in the new ChatGPT Desktop; never fall back to the legacy Codex Desktop route.";

    public string Collectors => _zh ? "采集器" : "Collectors";
    public string LastScan => _zh ? "最近扫描" : "Last Scan";
    public string TokenUsage => _zh ? "Token 用量" : "Token Usage";
    public string ServiceStatus => _zh ? "服务状态" : "Service Status";
    public string Uptime => _zh ? "运行时长" : "Uptime";
    public string Running => _zh ? "运行中" : "Running";
    public string OpenInExplorer => _zh ? "在资源管理器打开" : "Open in Explorer";
    public string PlatformEnvironment => _zh ? "平台环境" : "Platform Environment";
    public string CodexHome => "Codex Home";
    public string Sessions => _zh ? "会话" : "Sessions";
    public string AppData => "AppData";
    public string Config => _zh ? "配置" : "Config";
    public string History => _zh ? "历史" : "History";
    public string WslHostBridge => _zh ? "WSL 主机桥" : "WSL Host Bridge";
    public string Snapshot => _zh ? "快照" : "Snapshot";
    public string Counts => _zh ? "计数" : "Counts";
    /// <summary>
    /// Repair and RepairAction above return the same text but are separate members, so an edit to
    /// one does not reach the other.
    /// </summary>
    public string Repair => _zh ? "修复" : "Repair";
    public string Delivery => _zh ? "投递" : "Delivery";
    public string DataConfidence => _zh ? "数据可信度" : "Data Confidence";
    public string Signal => _zh ? "信号" : "Signal";
    public string Source => _zh ? "来源" : "Source";
    public string Confidence => _zh ? "可信度" : "Confidence";
    public string CrossCheck => _zh ? "交叉校验" : "Cross-check";
    public string Privacy => _zh ? "隐私" : "Privacy";
    public string ProbeRegistry => _zh ? "探针注册表" : "Probe Registry";
    public string Exact => _zh ? "精确" : "Exact";
    public string Observed => _zh ? "观测" : "Observed";
    public string Inferred => _zh ? "推断" : "Inferred";
    public string SnapshotId => _zh ? "快照 ID" : "Snapshot ID";
    public string CapturedAt => _zh ? "采集时间" : "Captured At";
    public string EvidencePath => _zh ? "证据路径" : "Evidence Path";
    public string BomTarget => _zh ? "BoM 目标" : "BoM Target";
    public string Files => _zh ? "文件" : "Files";
    public string LocalSnapshotSet => _zh ? "本地快照集" : "local snapshot set";
    public string Retention => _zh ? "保留策略" : "Retention";
    /// <summary>
    /// Constant label that reads no retention setting, so it shows this text whatever period is
    /// configured.
    /// </summary>
    public string ThirtyDays => _zh ? "30 天" : "30 days";
    public string SessionResume => _zh ? "会话恢复" : "Session Resume";
    public string Sqlite => "SQLite";
    public string JsonlMeta => "JSONL Meta";
    public string Affected => _zh ? "受影响" : "Affected";
    public string Total => _zh ? "总计" : "Total";
    public string Coverage => _zh ? "覆盖率" : "Coverage";
    public string Flow => _zh ? "流向" : "Flow";
    public string Cache => _zh ? "缓存" : "Cache";
    public string TopSession => _zh ? "最高会话" : "Top Session";
    public string TrendDelta => _zh ? "趋势变化" : "Trend Delta";
    public string MetadataOnly => _zh ? "仅元数据" : "Metadata only";
    public string TokenPace => _zh ? "Token 速度" : "Token pace";
    public string ProjectDrift => _zh ? "项目漂移" : "Project drift";
    public string Suggestions => _zh ? "建议" : "Suggestions";
    public string ProjectPressure => _zh ? "项目压力" : "Project Pressure";
    public string SourceSize => _zh ? "源码体积" : "Source Size";
    public string ContextMap => _zh ? "上下文地图" : "Context Map";
    public string CodeGraph => "CodeGraph";
    public string HeavyDirs => _zh ? "重目录" : "Heavy Dirs";
    public string RepairSuggestions => _zh ? "修复建议" : "Repair Suggestions";
    public string Count => _zh ? "数量" : "Count";
    public string Top => _zh ? "首要" : "Top";
    public string Action => _zh ? "动作" : "Action";
    public string Findings => _zh ? "发现" : "Findings";
    public string AllSeverity => _zh ? "全部级别" : "All Severity";
    public string AllStatus => _zh ? "全部状态" : "All Status";
    public string Id => "ID";
    public string Severity => _zh ? "级别" : "Severity";
    public string Title => _zh ? "标题" : "Title";
    public string Collector => _zh ? "采集器" : "Collector";
    public string Age => _zh ? "时间" : "Age";
    /// <summary>
    /// Like UpdatedPrefix, only the leading word with no separator; the caller supplies the counts
    /// and spacing that follow.
    /// </summary>
    public string ShowingPrefix => _zh ? "显示" : "Showing";
    public string RecommendedNextAction => _zh ? "推荐下一步" : "Recommended Next Action";
    public string Output => _zh ? "输出" : "Output";
    public string Target => _zh ? "目标" : "Target";
    public string Reply => _zh ? "回复" : "Reply";
    public string Boundary => _zh ? "边界" : "Boundary";
    public string Next => _zh ? "下一步" : "Next";
    public string SendToRepairChat => _zh ? "发送到修复会话" : "Send to Repair Chat";
    public string OneClickOptimize => _zh ? "一键处理" : "Handle";
    public string ReceiveReply => _zh ? "接收回复" : "Receive Reply";
    public string MonitoringData => _zh ? "监控数据" : "Monitoring Data";
    public string Day => _zh ? "日" : "Day";
    public string Week => _zh ? "周" : "Week";
    public string Month => _zh ? "月" : "Month";
    public string Window => _zh ? "窗口" : "Window";
    public string Signals => _zh ? "信号" : "Signals";
    public string LowTokenConstruction => _zh ? "低 Token 施工" : "Low-Token Construction";
    public string LowTokenDescription => _zh ? "先使用元数据、记忆、图信号和聚焦读取，再打开大型项目文件。" : "Use metadata, memory, graph signals, and focused reads before opening heavy project files.";
    public string HeavyFoldersSkipped => _zh ? "跳过重目录" : "Heavy folders skipped";
    public string ProjectPack => _zh ? "项目包" : "Project Pack";
    public string BuildPackFirst => _zh ? "先构建包" : "Build Pack first";
    public string NoRawSourceIncluded => _zh ? "不包含原始源码。这个包可以安全交给专用修复会话作为上下文。" : "No raw source included. This pack is safe to hand to a dedicated repair chat as context.";
    public string BuildPack => _zh ? "构建包" : "Build Pack";
    public string AllSafeActions => _zh ? "全部安全动作" : "All Safe Actions";
    public string Mode => _zh ? "模式" : "Mode";
    public string Details => _zh ? "详情" : "Details";
    public string SafeActionsNote => _zh ? "所有动作默认安全。除非明确批准，否则不会做任何变更。" : "All actions are safe by default. No changes are made unless explicitly approved.";
    public string SendDryRun => _zh ? "发送（Dry Run）" : "Send (Dry Run)";
    public string SendDryRunDescription => _zh ? "发送当前证据和发现，不执行任何修改。" : "Send current evidence and findings without making changes.";
    public string SendToBomDryRun => _zh ? "发送到 BoM（Dry Run）" : "Send to BoM (Dry Run)";
    public string ReceiveDryRun => _zh ? "接收回复（Dry Run）" : "Receive Reply (Dry Run)";
    public string ReceiveDryRunDescription => _zh ? "读取修复建议，不应用任何内容。" : "Retrieve repair recommendations without applying anything.";
    public string ReceiveFromBomDryRun => _zh ? "从 BoM 接收（Dry Run）" : "Receive from BoM (Dry Run)";
    public string Connection => _zh ? "连接" : "Connection";
    public string CwdTarget => _zh ? "LCwd 目标" : "LCwd Target";
    public string BaseUrl => "Base URL";
    public string RepairPackagePath => _zh ? "修复包路径" : "Repair Package Path";
    public string GenerateRepairPackageFirst => _zh ? "先从动作页生成修复包" : "Generate a repair package from Actions first";
    public string MethodLibrary => _zh ? "方法库" : "Method Library";
    public string LastSync => _zh ? "最近同步" : "Last Sync";
    public string Monitoring => _zh ? "监控" : "Monitoring";
    public string MonitorInterval => _zh ? "监控间隔" : "Monitor Interval";
    public string CollectorTimeout => _zh ? "采集超时" : "Collector Timeout";
    /// <summary>
    /// Both duration labels are fixed literals with no link to interval or timeout values held
    /// elsewhere.
    /// </summary>
    public string Seconds60 => _zh ? "60 秒" : "60 seconds";
    public string Seconds15 => _zh ? "15 秒" : "15 seconds";
    public string Startup => _zh ? "启动" : "Startup";
    public string StartWithWindows => _zh ? "随 Windows 启动" : "Start with Windows";
    public string MinimizeToTray => _zh ? "最小化到托盘" : "Minimize to Tray";
    public string RetentionPeriod => _zh ? "保留周期" : "Retention Period";
    public string MaxEvidenceSize => _zh ? "最大证据体积" : "Max Evidence Size";
    public string OpenEvidenceFolder => _zh ? "打开证据文件夹" : "Open Evidence Folder";
    public string SafetyBoundaries => _zh ? "安全边界" : "Safety Boundaries";
    public string RequireBomConnection => _zh ? "要求 BoM 连接" : "Require BoM Connection";
    public string BlockHighRiskActions => _zh ? "阻止高风险动作（A4）" : "Block High-Risk Actions (A4)";
    public string EnforceDryRun => _zh ? "默认强制 Dry Run" : "Enforce Dry Run by Default";
    public string LanguageTitle => _zh ? "语言" : "Language";
    public string Display => _zh ? "显示" : "Display";
    public string Auto => _zh ? "自动" : "Auto";
    public string FollowSystem => _zh ? "跟随系统" : "Follow system";
    /// <summary>
    /// The language choice labels are the same in both instances, so each language is named in its
    /// own script whatever the current UI language is.
    /// </summary>
    public string EnglishLabel => "English";
    public string ChineseLabel => "中文";
    public string ControlledUpdates => _zh ? "受控更新" : "Controlled Updates";
    public string Latest => _zh ? "最新" : "Latest";
    public string Detail => _zh ? "详情" : "Detail";

    public string OpenUpgradeCenter => _zh ? "打开升级中心" : "Open Upgrade Center";

    public string Notifications => _zh ? "通知" : "Notifications";
    public string DesktopAlerts => _zh ? "桌面提醒" : "Desktop Alerts";
    public string SoundAlerts => _zh ? "声音提醒" : "Sound Alerts";
    public string FeedbackReporting => _zh ? "反馈上报" : "Feedback Reporting";
    public string Endpoint => _zh ? "端点" : "Endpoint";
    public string Queue => _zh ? "队列" : "Queue";
    public string ResetToDefaults => _zh ? "恢复默认" : "Reset to Defaults";
    public string CurrentVersion => _zh ? "当前版本" : "Current version";
    public string LatestVersion => _zh ? "最新版本" : "Latest version";
    public string Channel => _zh ? "通道" : "Channel";
    public string CheckForUpdates => _zh ? "检查更新" : "Check for Updates";
    public string InstallUpdate => _zh ? "安装更新" : "Install Update";
    public string UpToDate => _zh ? "已是最新版本" : "Up to date";
    public string AdvancedDiagnostics => _zh ? "高级诊断" : "Advanced Diagnostics";
    /// <summary>
    /// The English headings are uppercase in the literal itself, while the Chinese has no case.
    /// Casing comes from the string, not from any styling here.
    /// </summary>
    public string ReleaseGate => _zh ? "发布闸门" : "RELEASE GATE";
    public string VersionLedger => _zh ? "版本账本" : "VERSION LEDGER";
    public string ReleaseNotes => _zh ? "发布说明" : "RELEASE NOTES";
    public string IgnoreThisVersion => _zh ? "忽略此版本" : "Ignore This Version";
    public string RemindLater => _zh ? "稍后提醒" : "Remind Later";
    public string PrepareUpdate => _zh ? "准备更新" : "Prepare Update";
    public string ApplyAfterRestart => _zh ? "重启后应用" : "Apply After Restart";
    public string UpgradeProgress => _zh ? "升级进度" : "Upgrade Progress";
    public string UpgradeProgressHint => _zh ? "检查、下载、校验、准备、安装分阶段展示。" : "Check, download, verify, prepare, and install are shown as separate stages.";
    public string RecentEvent => _zh ? "最近" : "Recent";
    public string Chunk => _zh ? "分片" : "Chunks";
    public string Speed => _zh ? "速度" : "Speed";
    public string Eta => "ETA";
    public string Cancel => _zh ? "取消" : "Cancel";

    /// <summary>
    /// Matching is exact and case-sensitive on the three listed codes. "WARN" gives "Warning", but
    /// "warn" or " WARN " falls through. Null, empty or whitespace gives "Unknown". Any other value
    /// is returned unchanged and untranslated in both languages; for example, "DEGRADED" stays
    /// "DEGRADED".
    /// </summary>
    public string StatusLabel(string status) => status switch
    {
        "OK" => _zh ? "正常" : "OK",
        "WARN" => _zh ? "警告" : "Warning",
        "CRITICAL" => _zh ? "严重" : "Critical",
        _ when string.IsNullOrWhiteSpace(status) => _zh ? "未知" : "Unknown",
        _ => status,
    };

    /// <summary>
    /// Chinese uses one form for every count. English picks the singular only for exactly 1, so 0
    /// gives "0 Findings" and 2 gives "2 Findings". Negative counts are formatted as given.
    /// </summary>
    public string FindingCountText(int count) => _zh ? $"{count} 个问题" : count == 1 ? "1 Finding" : $"{count} Findings";
    /// <summary>
    /// Pure mapping from the flag to a label; it reads no connection state and can be called with
    /// any value.
    /// </summary>
    public string BomStatusText(bool enabled) => enabled ? (_zh ? "已启用" : "Enabled") : (_zh ? "未启用" : "Disabled");
    /// <summary>
    /// The English says "Gate On" or "Gate Off", while the Chinese speaks of the repair session
    /// being open or closed. Both come from the same boolean.
    /// </summary>
    public string GateText(bool enabled) => enabled ? (_zh ? "修复会话已开" : "Gate On") : (_zh ? "修复会话关闭" : "Gate Off");
}
