/*
 * Drives a tabbed workspace panel: it reads overview, capture and recovery data through the
 * client, shows child section view models, and turns failures into a localized Notice. Children
 * are attached after construction through the Attach methods, and each attached child's
 * PropertyChanged raises a blanket Changed here. Every request goes through RunAsync, which counts
 * work in flight for IsBusy and for QuiesceAsync's idle wait. A navigation counter lets newer
 * section selections drop older results and silence their errors. The capture interval is edited
 * as a text draft that is tied to a backend revision, so saves against an outdated revision are
 * blocked until the user rereads it.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using CodexWatchdog.App.Integrations;

namespace CodexWatchdog.App.ViewModels;

/// <summary>
/// Any language code that starts with "zh", in any case, gives Chinese text, for example "zh-CN" or
/// "ZH"; every other value gives English.
/// </summary>
public sealed class LcptWorkspaceViewModel(ILcptPanelClient client, LcptInlineSettingsViewModel settings,
    string language = "zh") : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    public LcptInlineSettingsViewModel Settings { get; } = settings;
    public LcptArchiveViewModel? Archive { get; private set; }
    /// <summary>
    /// The source stamp is snapshotted before subscribing, so the first settings change is compared
    /// with the state at attach time and not with the default tuple.
    /// </summary>
    public void AttachArchive(LcptArchiveViewModel archive)
    {
        Archive = archive;
        _sourceStamp = SourceStamp;
        Settings.ConfigurationWriteStarting += OnSourceConfigurationWriteStarting;
        Settings.PropertyChanged += OnSourceSettingsChanged;
        Changed();
    }
    string? _connectionAccount;
    (long Revision, string? AccountId, long Scope) _sourceStamp;
    public LcptWorkspaceSection Section { get; private set; }
    public bool IsOverviewVisible => Section == LcptWorkspaceSection.Overview;
    public bool IsCaptureVisible => Section == LcptWorkspaceSection.Capture;
    public bool IsAssistantVisible => Section == LcptWorkspaceSection.Assistant;
    public bool IsConnectionsVisible => Section == LcptWorkspaceSection.Connections;
    public LcptConnectionsViewModel? Connections { get; private set; }
    public LcptAdvancedViewModel? Advanced { get; private set; }
    public LcptAssistantViewModel? Assistant { get; private set; }
    public LcptPeersViewModel? Peers { get; private set; }
    (long Revision, string? AccountId, long Scope) SourceStamp =>
        (Settings.AccountsRevision, Settings.CurrentAccount?.AccountId, Settings.ScopeRevision);
    void OnSourceConfigurationWriteStarting(object? sender, EventArgs e) => Archive?.InvalidateAuthority();
    /// <summary>
    /// Settings raise PropertyChanged for many reasons; the archive is invalidated only when the
    /// accounts revision, the current account id or the scope revision actually differs from the
    /// last stamp.
    /// </summary>
    void OnSourceSettingsChanged(object? sender, PropertyChangedEventArgs e)
    {
        var next = SourceStamp;
        if (_sourceStamp.Revision == next.Revision && _sourceStamp.AccountId == next.AccountId &&
            _sourceStamp.Scope == next.Scope) return;
        _sourceStamp = next;
        Archive?.InvalidateAuthority();
    }
    public void AttachTasks(LcptAssistantViewModel assistant, LcptPeersViewModel peers)
    {
        Assistant = assistant; Peers = peers;
        Assistant.PropertyChanged += OnChildChanged; Peers.PropertyChanged += OnChildChanged;
        Assistant.ConnectionsRequested += OnConnectionsRequested;
        Peers.ConnectionsRequested += OnConnectionsRequested;
        Changed();
    }
    /// <summary>
    /// Lets the assistant and peers sections ask to switch the workspace to Connections, which also
    /// starts a refresh of that section.
    /// </summary>
    async void OnConnectionsRequested(object? sender, EventArgs e) =>
        await SelectSectionAsync(LcptWorkspaceSection.Connections);
    /// <summary>
    /// The archive's changes are forwarded only if AttachArchive ran before this call, so the
    /// attach order matters.
    /// </summary>
    public void AttachConnections(LcptConnectionsViewModel connections, LcptAdvancedViewModel advanced)
    {
        Connections = connections; Advanced = advanced;
        Connections.PropertyChanged += OnChildChanged;
        Advanced.PropertyChanged += OnChildChanged;
        Settings.PropertyChanged += OnChildChanged;
        if (Archive is not null) Archive.PropertyChanged += OnChildChanged;
        Changed();
    }
    /// <summary>
    /// When the Connections account id changes, the peers section is deactivated because its state
    /// belonged to the previous account; Changed always runs so the bindings re-read the aggregate
    /// busy state.
    /// </summary>
    void OnChildChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender == Connections && Connections?.CurrentAccount?.AccountId != _connectionAccount)
        {
            _connectionAccount = Connections?.CurrentAccount?.AccountId;
            Peers?.Deactivate();
        }
        Changed();
    }
    bool SectionsBusy => Settings.IsBusy || Archive?.IsBusy == true || Connections?.IsBusy == true ||
        Advanced?.IsBusy == true || Assistant?.IsBusy == true || Peers?.IsBusy == true;
    public void DeactivateSensitiveContent()
    {
        Archive?.Deactivate();
        Connections?.Deactivate(); Assistant?.Deactivate(); Peers?.Deactivate();
    }
    /// <summary>
    /// Sections are drained one after another in a fixed order, and a cancellation stops the chain
    /// at the section that is still waiting.
    /// </summary>
    async Task QuiesceSectionsAsync(CancellationToken ct)
    {
        if (Connections is not null) await Connections.QuiesceAsync(ct);
        if (Advanced is not null) await Advanced.QuiesceAsync(ct);
        if (Assistant is not null) await Assistant.QuiesceAsync(ct);
        if (Peers is not null) await Peers.QuiesceAsync(ct);
    }
    void ResumeSections()
    {
        Connections?.ResumeAccepting(); Advanced?.ResumeAccepting();
        Assistant?.ResumeAccepting(); Peers?.ResumeAccepting();
    }
    /// <summary>
    /// If no account is selected, Connections is opened first so it can pick one; the notice is
    /// shown only when there is still no account after that.
    /// </summary>
    public Task OpenPeersAsync(CancellationToken ct = default) => RunAsync(async () =>
    {
        if (Peers is null || Connections is null) return;
        if (Connections.CurrentAccount is null) await Connections.OpenAsync(ct);
        var account = Connections.CurrentAccount;
        if (account is null) { Notice = "请先选择当前微信账号，再读取协作状态。"; return; }
        await Peers.OpenForAccountAsync(account.AccountId, ct);
    });

    public LcptPanelOverview? Overview { get; private set; }
    public LcptCaptureView? Capture { get; private set; }
    public LcptRecoveryView? Recovery { get; private set; }
    public ObservableCollection<LcptPanelFact> OverviewFacts { get; } = new();
    public ObservableCollection<LcptOverviewAccount> OverviewAccounts { get; } = new();
    public ObservableCollection<LcptCaptureAccount> CaptureAccounts { get; } = new();
    public ObservableCollection<LcptRecoveryStep> RecoverySteps { get; } = new();
    public LcptCaptureAccount? RecoveryAccount { get; set; }
    public bool IntervalNeedsRevisionRefresh { get; private set; }
    /// <summary>
    /// This stays false until a saved interval is known. It compares text, so input "060" against a
    /// saved 60 counts as dirty.
    /// </summary>
    public bool IntervalIsDirty => _savedInterval is not null && _intervalInput !=
        _savedInterval.Value.ToString(CultureInfo.InvariantCulture);
    public string IntervalInput
    {
        get => _intervalInput;
        set
        {
            if (_intervalInput == value) return;
            _intervalInput = value;
            Changed();
        }
    }
    bool _savingInterval;
    string _intervalInput = "";
    int? _savedInterval;
    long _intervalRevision;
    /// <summary>
    /// NumberStyles.None rejects signs, whitespace and separators, so "0", "-5", " 5" and "3601"
    /// all fail while "1" and "3600" pass; saving is also blocked while a stale revision is
    /// unresolved.
    /// </summary>
    public bool CanSaveInterval => IsNotBusy && Capture is not null && IntervalIsDirty &&
        !IntervalNeedsRevisionRefresh && int.TryParse(IntervalInput, NumberStyles.None,
            CultureInfo.InvariantCulture, out var value) && value is >= 1 and <= 3600;
    public string? Notice { get; private set; } = "";
    public bool IsBusy => _requests != 0 || SectionsBusy;
    /// <summary>
    /// IsNotBusy is also false while the workspace is quiesced, even when nothing is running.
    /// </summary>
    public bool IsNotBusy => !IsBusy && _accepting;
    /// <summary>
    /// A null overview and any unrecognized state both fall through to "Not loaded".
    /// </summary>
    public string StateText => Overview?.State switch
    { "paused" => T("已暂停", "Paused"), "running" => T("采集中", "Collecting"),
      "pausing" => T("正在暂停", "Pausing"), "recovering" => T("正在恢复", "Recovering"),
      "stopped" => T("已停止", "Stopped"), "error" => T("需要处理", "Needs attention"),
      "unconfigured" => T("尚未配置", "Not configured"), _ => T("尚未读取", "Not loaded") };
    public string ActivityText => Overview?.Activity.Label ?? T("打开后读取 LCpt 当前工作",
        "Read LCpt activity on opening");
    public string LastCaptureText => TimeText(Overview?.LastCaptureAt);
    public string SupervisorText => Overview?.Supervisor.State switch
    {
        "idle" => T("空闲", "Idle"), "running" => T("运行中", "Running"),
        "paused" => T("已暂停", "Paused"), "starting" => T("正在启动", "Starting"),
        "stopped" => T("已停止", "Stopped"), "recovering" => T("正在恢复", "Recovering"),
        "disabled" => T("未启用", "Disabled"), "error" => T("需要处理", "Needs attention"),
        _ => T("未知", "Unknown")
    };
    public string CaptureStateText => Capture is null ? T("尚未读取采集设置", "Acquisition settings not loaded")
        : Capture.Paused ? T("已暂停 · 保存设置不会恢复采集", "Paused · saving will not resume collection")
        : T("采集中 · 修改名单前请先暂停", "Collecting · pause before editing scope");
    public string RecoveryText => Recovery is null ? T("请选择账号，读取验证状态", "Select an account to read verification state")
        : Recovery.State == "none" ? T("没有恢复任务记录", "No recovery recorded")
        : $"{Recovery.State} · {Recovery.Phase ?? "—"} · {Recovery.ReasonCode ?? "—"}";
    public string OverviewTabText => T("概览", "Overview");
    public string CaptureTabText => T("采集与资料", "Acquisition & archive");
    public string AssistantTabText => T("助理任务", "Assistant tasks");
    public string ConnectionsTabText => T("连接与维护", "Connections");
    bool Zh => language.StartsWith("zh", StringComparison.OrdinalIgnoreCase);
    string T(string zh, string en) => Zh ? zh : en;
    string TimeText(DateTimeOffset? time) => time?.ToLocalTime().ToString(
        "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) ?? T("未知", "Unknown");
    /// <summary>
    /// N0 uses the current culture, so 12345 shows as "12,345" under en-US; a null count shows as
    /// Unknown.
    /// </summary>
    string Count(long? value) => value?.ToString("N0", CultureInfo.CurrentCulture) ?? T("未知", "Unknown");

    public Task OpenAsync(CancellationToken ct = default) => RefreshAsync(ct);
    /// <summary>
    /// The notice is cleared only on a real section change. Re-selecting the current section keeps
    /// Connections active, while peers are deactivated whenever the target is not Connections.
    /// </summary>
    public Task SelectSectionAsync(LcptWorkspaceSection section, CancellationToken ct = default)
    {
        if (Section != section) Notice = "";
        if (section != LcptWorkspaceSection.Capture) Archive?.Deactivate();
        if (Section != section && section != LcptWorkspaceSection.Connections) Connections?.Deactivate();
        if (section != LcptWorkspaceSection.Assistant) Assistant?.Deactivate();
        if (section != LcptWorkspaceSection.Connections) Peers?.Deactivate();
        Section = section;
        Changed();
        return RefreshAsync(ct);
    }

    /// <summary>
    /// The generation and section are captured before any await, and the increment makes any
    /// earlier refresh stale. For example, an overview read at generation 5 that finishes after a
    /// switch to Capture (generation 6) is discarded. The Assistant and Connections cases do not
    /// check the generation.
    /// </summary>
    public Task RefreshAsync(CancellationToken ct = default)
    {
        if (!_accepting) return Task.CompletedTask;
        var generation = ++_navigation;
        var section = Section;
        return RunAsync(async () =>
        {
            switch (section)
            {
                case LcptWorkspaceSection.Overview:
                    var overview = await client.ReadOverviewAsync(ct);
                    if (generation != _navigation) return;
                    Overview = overview;
                    OverviewAccounts.Clear();
                    foreach (var account in overview.Accounts) OverviewAccounts.Add(account);
                    OverviewFacts.Clear();
                    foreach (var fact in new[]
                    {
                        new LcptPanelFact(T("账号", "Accounts"), Count(overview.Counts.Accounts)),
                        new LcptPanelFact(T("关注会话", "Conversations"), Count(overview.Counts.Conversations)),
                        new LcptPanelFact(T("消息", "Messages"), Count(overview.Counts.Messages)),
                        new LcptPanelFact(T("已归档引用", "Archived references"), Count(overview.Counts.ArchivedRefs)),
                        new LcptPanelFact(T("待获取附件", "Pending attachments"), Count(overview.Counts.PendingRefs)),
                        new LcptPanelFact(T("待确认操作", "Pending actions"), Count(overview.Counts.PendingActions))
                    }) OverviewFacts.Add(fact);
                    break;
                case LcptWorkspaceSection.Capture:
                    var capture = await client.ReadCaptureAsync(ct);
                    if (generation != _navigation) return;
                    // The revision is not accepted here, so a dirty draft is never silently
                    // rebased onto a newer backend revision.
                    ApplyCapture(capture, acceptRevision: false);
                    break;
                case LcptWorkspaceSection.Assistant:
                    if (Assistant is not null) await Assistant.OpenAsync(ct);
                    break;
                case LcptWorkspaceSection.Connections:
                    if (Connections is not null) await Connections.OpenAsync(ct);
                    break;
            }
        }, generation);
    }

    public Task OpenScopeAsync(CancellationToken ct = default) => Settings.OpenAsync(ct);
    /// <summary>
    /// Adopts the latest revision while keeping a dirty draft, which clears
    /// IntervalNeedsRevisionRefresh. No navigation is passed, so its errors always reach Notice.
    /// </summary>
    public Task RefreshIntervalRevisionAsync(CancellationToken ct = default) => RunAsync(async () =>
    {
        var capture = await client.ReadCaptureAsync(ct);
        ApplyCapture(capture, acceptRevision: true);
        Notice = T("已读取最新版本并保留草稿，请核对后再保存。",
            "Latest revision read; draft preserved. Review and save explicitly.");
    });
    public Task SaveIntervalAsync(CancellationToken ct = default)
    {
        // _savingInterval blocks a second submission. The value and revision are captured now, so
        // edits made during the save do not change what is sent.
        if (!CanSaveInterval || _savingInterval) return Task.CompletedTask;
        // Parsing cannot fail here because CanSaveInterval already validated the text.
        var seconds = int.Parse(IntervalInput, CultureInfo.InvariantCulture);
        var revision = _intervalRevision;
        _savingInterval = true;
        return RunAsync(async () =>
        {
            try
            {
                try
                {
                    var result = await client.SaveIntervalAsync(seconds, revision, ct);
                    // The backend result must repeat the requested seconds and the current pause
                    // state; otherwise the save is not treated as confirmed.
                    if (result.IntervalSeconds != seconds || result.Paused != Capture!.Paused)
                        throw new LcptPanelException("save_unconfirmed", false);
                    Capture = Capture with { IntervalSeconds = seconds, CaptureRevision = result.CaptureRevision };
                    _savedInterval = seconds; _intervalRevision = result.CaptureRevision;
                    IntervalNeedsRevisionRefresh = false;
                    Notice = T("采集间隔已保存，暂停状态未改变。", "Acquisition interval saved; pause state unchanged.");
                }
                catch (LcptPanelException e) when (e.Reason is "stale_settings_revision" or "stale_snapshot" or "stale_configuration")
                {
                    IntervalNeedsRevisionRefresh = true; throw;
                }
            }
            finally { _savingInterval = false; }
        });
    }
    /// <summary>
    /// Three cases: a clean draft takes the server value and revision; a dirty draft on a plain
    /// read keeps its old revision and is flagged if the revisions differ; a dirty draft with
    /// acceptRevision adopts the revision and keeps its text. Example: saved 60, input "90", held
    /// revision 5, server revision 7, plain read gives the flag set and saving blocked.
    /// </summary>
    void ApplyCapture(LcptCaptureView value, bool acceptRevision)
    {
        // Dirtiness is measured before _intervalInput and _savedInterval are overwritten.
        var dirty = IntervalIsDirty;
        if (!dirty)
        {
            _intervalInput = value.IntervalSeconds.ToString(CultureInfo.InvariantCulture);
            _savedInterval = value.IntervalSeconds;
        }
        if (dirty && value.CaptureRevision != _intervalRevision && !acceptRevision) IntervalNeedsRevisionRefresh = true;
        if (!dirty || acceptRevision)
        {
            _intervalRevision = value.CaptureRevision;
            IntervalNeedsRevisionRefresh = false;
        }
        Capture = value; var account = RecoveryAccount?.AccountId;
        CaptureAccounts.Clear();
        foreach (var item in value.Accounts) CaptureAccounts.Add(item);
        // The selected recovery account is kept by id across the rebuild; otherwise the first
        // account is selected, or null when the list is empty.
        RecoveryAccount = CaptureAccounts.FirstOrDefault(x => x.AccountId == account) ?? CaptureAccounts.FirstOrDefault();
    }
    public Task ReadRecoveryAsync(CancellationToken ct = default) => RecoverAsync(false, ct);
    public Task RetryReadAsync(CancellationToken ct = default) => RecoverAsync(true, ct);
    Task RecoverAsync(bool retry, CancellationToken ct)
    {
        var account = RecoveryAccount;
        // Refused while anything is busy, so a recovery read never overlaps another request.
        if (IsBusy || account is null) return Task.CompletedTask;
        return RunAsync(async () =>
        {
            var data = retry
                ? await client.RetryReadAsync(account.AccountId, account.ScopeRevision, ct)
                : await client.ReadRecoveryAsync(account.AccountId, ct);
            // The result is dropped if the user picked another account meanwhile or if the
            // response names a different account.
            if (RecoveryAccount?.AccountId != account.AccountId || data.AccountId != account.AccountId) return;
            Recovery = data;
            RecoverySteps.Clear();
            foreach (var step in data.Steps) RecoverySteps.Add(step);
        });
    }

    /// <summary>
    /// The first request in flight creates _idle and the last one to finish completes it, which is
    /// what QuiesceAsync waits on. Exceptions other than the two handled kinds propagate after the
    /// counter is restored.
    /// </summary>
    async Task RunAsync(Func<Task> action, long? navigation = null)
    {
        if (!_accepting) return;
        if (_requests == 0) _idle = new TaskCompletionSource(
            TaskCreationOptions.RunContinuationsAsynchronously);
        _requests++; Changed();
        try { await action(); }
        // Only the newest user context may own a cancellation or failure message.
        catch (OperationCanceledException) when (navigation is null || navigation == _navigation)
        {
            Notice = T("操作已取消；未自动重试。", "Canceled; not automatically retried.");
        }
        catch (LcptPanelException e) when (navigation is null || navigation == _navigation)
        {
            Notice = e.OutcomeUncertain
                ? T("结果未确认，请先刷新状态，不要重复提交。", "Outcome unconfirmed. Read status before submitting again.")
                : e.Reason switch
                {
                    "host_install_required" => T("请先安装 LCopilot。", "Install LCopilot first."),
                    "host_upgrade_required" => T("需要升级 LCopilot 才能使用内置工作区。", "Upgrade LCopilot to use the integrated workspace."),
                    "stale_settings_revision" or "stale_snapshot" or "stale_configuration" => T("后端版本已改变，草稿已保留。请先读取最新版本。", "Backend changed; draft retained. Read the latest revision first."),
                    "lcpt_paused" => T("LCopilot 已暂停，此操作需恢复后才能进行。", "LCopilot is paused; this operation needs a running backend."),
                    "session_changed" or "session_expired" => T("连接已改变，请刷新后重新确认；未自动重放操作。", "Session changed. Refresh and confirm again; operation not replayed."),
                    _ => T("当前操作未能完成，请刷新状态后检查连接。", "Operation unavailable. Refresh status and check the connection.")
                };
        }
        // A superseded context stays silent on cancellation or failure.
        catch (Exception e) when (e is OperationCanceledException or LcptPanelException &&
            navigation is not null && navigation != _navigation)
        {
        }
        finally { _requests--; if (_requests == 0) { _idle?.TrySetResult(); _idle = null; } Changed(); }
    }
    // Hide sensitive content before draining outstanding reads. No refresh starts until
    // ResumeAccepting is called.
    public async Task QuiesceAsync(CancellationToken ct = default)
    {
        // Bumping _navigation makes in-flight refreshes discard their results and stay silent on
        // errors. Then the archive, the sections and the settings are drained in order, then this
        // model's own requests, and the client last.
        _accepting = false; _navigation++; Changed(); ClearSensitiveState();
        if (Archive is not null) await Archive.QuiesceAsync(ct);
        await QuiesceSectionsAsync(ct);
        await Settings.QuiesceAsync(ct);
        // WaitAsync(ct) lets cancellation end the wait, but it does not stop the requests still
        // running.
        var idle = _idle; if (idle is not null) await idle.Task.WaitAsync(ct);
        await client.QuiesceAsync(ct);
    }
    public void ResumeAccepting()
    {
        // Sets _accepting first, then resumes every child and the client, mirroring the quiesce
        // order.
        _accepting = true; Settings.ResumeAccepting(); Archive?.ResumeAccepting(); ResumeSections();
        client.ResumeAccepting(); Changed();
    }
    public ValueTask DisposeAsync() => client.DisposeAsync();
    void ClearSensitiveState() => DeactivateSensitiveContent();
    private long _navigation;
    private int _requests;
    private bool _accepting = true;
    private TaskCompletionSource? _idle;
    /// <summary>
    /// An empty property name tells bindings that every property may have changed.
    /// </summary>
    void Changed() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(""));
}

/// <summary>
/// A label and a preformatted value for one overview count.
/// </summary>
public sealed record LcptPanelFact(string Label, string Value);
