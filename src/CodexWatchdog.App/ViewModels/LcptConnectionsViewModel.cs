/*
 * Drives a connections settings page for the selected accounts. It reads the account list, loads
 * each account's connection view and conversation scope, discovers owner and pad candidates, and
 * runs a preview-then-apply flow for owner, pad and peer bindings. A separate flow reads and saves
 * a model key and model through the panel client. Every async operation runs through RunAsync,
 * which captures a Context of generation and both clients' session epochs; after each await,
 * Current(context) drops results from an account switch, deactivation or session change. Any form
 * edit bumps _intent and drops the pending confirmation, so an apply only uses a preview whose
 * inputs are still unchanged.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using CodexWatchdog.App.Integrations;

namespace CodexWatchdog.App.ViewModels;

/// <summary>
/// Values of language starting with "zh" (case-insensitive) select the first text of each T pair;
/// any other value selects the second.
/// </summary>
public sealed class LcptConnectionsViewModel(ILcptConnectionsClient connections, ILcptPanelClient panel, ILcptSettingsClient settings, string language = "zh") : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Per-account form drafts keyed by AccountId with ordinal comparison; OpenAsync prunes entries
    /// for accounts that are no longer selected.
    /// </summary>
    private readonly Dictionary<string, SafeDraft> _drafts = new(StringComparer.Ordinal);
    /// <summary>
    /// Incremented by OpenAsync, SelectAccountAsync and Deactivate; a Context carrying an older
    /// value fails Current, so its late results are ignored.
    /// </summary>
    private long _generation;
    /// <summary>
    /// Form-intent counter bumped by Edit, ClearSecrets and a change of owner instances; a
    /// Confirmation remembers the value it was built under and stops counting as current once it
    /// moves.
    /// </summary>
    private long _intent;
    /// <summary>
    /// Stays -1 until a load records the connections client's SessionEpoch; SessionCurrent compares
    /// it with the live epoch, so a session change makes NeedsRefresh true without any request.
    /// </summary>
    private long _loadedConnectionsEpoch = -1;
    private long _loadedPanelEpoch = -1;
    /// <summary>
    /// Number of RunAsync calls in flight; it goes above one only when OpenAsync or
    /// SelectAccountAsync starts with allowWhileBusy.
    /// </summary>
    private int _requests;
    /// <summary>
    /// Cleared by QuiesceAsync and set again by ResumeAccepting; while false, every public action
    /// returns at once and Current fails for all contexts.
    /// </summary>
    private bool _accepting = true;
    private bool _loaded;
    private bool _needsRefresh;
    private bool _setupConsent;
    private bool _valleliaConsent;
    private bool _ownerAccountAcknowledged;
    private bool _padAccountAcknowledged;
    /// <summary>
    /// Created when _requests goes from 0 to 1 and completed when it returns to 0, so QuiesceAsync
    /// can await the end of every in-flight run.
    /// </summary>
    private TaskCompletionSource? _idle;
    private Confirmation? _confirmation;
    private LcptOwnerCandidate? _ownerCandidate;
    private LcptPadCandidate? _padCandidate;
    private LcptConnectionConversation? _padConversation;
    private LcptPadTaskContext _padTaskContext = SourcePadContext;
    private LcptConnectionOption? _ownerAccess;
    private LcptConnectionOption? _padAccess;
    private LcptConnectionOption? _peerAccess;
    private LcptConnectionOption? _networkScope;
    private string _peerId = "";
    private string _endpoint = "";
    private string _skillId = "";
    private string _navigationLabel = "";
    private string _peerCredential = "";
    private string _apiKey = "";
    private string? _selectedModel;
    /// <summary>
    /// TimeProvider used for the two-minute preview window through GetTimestamp and GetElapsedTime,
    /// so it can be replaced to control time.
    /// </summary>
    public TimeProvider Clock { get; init; } = TimeProvider.System;
    public ObservableCollection<LcptConnectionAccount> Accounts { get; } = [];
    public ObservableCollection<LcptOwnerCandidate> OwnerCandidates { get; } = [];
    public ObservableCollection<LcptPadCandidate> PadCandidates { get; } = [];
    public ObservableCollection<LcptConnectionConversation> Conversations { get; } = [];
    public ObservableCollection<string> Models { get; } = [];
    /// <summary>
    /// Always starts with SourcePadContext; UpdateConnections adds one entry per owner instance id
    /// after it.
    /// </summary>
    public ObservableCollection<LcptPadTaskContext> PadTaskContexts { get; } = [SourcePadContext];
    /// <summary>
    /// Each option Value is the string sent to the backend and matched by ValidatePermissions;
    /// index 0 is the default the access getters fall back to.
    /// </summary>
    public IReadOnlyList<LcptConnectionOption> OwnerAccessOptions { get; } = [new("inbox", "仅收件箱"), new("assistant", "本地助理与草稿")];
    public IReadOnlyList<LcptConnectionOption> PadAccessOptions { get; } = [new("review", "仅审阅"), new("send", "审阅与发送授权")];
    public IReadOnlyList<LcptConnectionOption> PeerAccessOptions { get; } = [new("observe", "仅发现元数据（observe）"), new("exchange", "明确授权包交换与 A2A 发送（exchange）")];
    public IReadOnlyList<LcptConnectionOption> NetworkScopeOptions { get; } = [new("lan", "私有局域网（LAN）"), new("vpn", "私有 VPN")];
    public LcptConnectionAccount? CurrentAccount { get; private set; }
    public LcptConnectionsView? Connections { get; private set; }
    public LcptValleliaView? Vallelia { get; private set; }
    /// <summary>
    /// Stays -1 until the first accounts read; Ready requires it to be non-negative, and every
    /// request sends it so the backend can reject a stale list.
    /// </summary>
    public long AccountsRevision { get; private set; } = -1;
    public bool IsBusy => _requests != 0;
    public bool IsNotBusy => _accepting && !IsBusy;
    public bool NeedsRefresh => _needsRefresh || !SessionCurrent;
    private bool SessionCurrent => _loadedConnectionsEpoch == connections.SessionEpoch && _loadedPanelEpoch == panel.SessionEpoch;
    /// <summary>
    /// Ready needs a completed load, no pending refresh, unchanged session epochs, a chosen account
    /// and a read revision; most Can* gates build on it.
    /// </summary>
    private bool Ready => _loaded && !_needsRefresh && SessionCurrent && CurrentAccount is not null && AccountsRevision >= 0;
    public bool Paused => Ready && (Connections?.Paused ?? false);
    private bool CanRead => IsNotBusy && Ready;
    private bool CanSetup => CanRead && Paused;
    public bool CanDiscoverOwner => CanRead;
    public bool CanDiscoverPad => CanRead;
    /// <summary>
    /// Owner preview needs a paused backend, an unconfigured owner binding, and a logged-in
    /// candidate from the current discovery list; without native verification the manual
    /// acknowledgement must be ticked.
    /// </summary>
    public bool CanPreviewOwner => CanSetup && Connections?.Owner.State == "unconfigured" && OwnerCandidate is { LoggedIn: true } && OwnerCandidates.Contains(OwnerCandidate) && OwnerAccessOptions.Contains(OwnerAccess) && (OwnerCandidate.AccountAssociation == "native_verified" || OwnerAccountAcknowledged);
    /// <summary>
    /// CanSetup implies Paused, which needs Connections?.Paused to be true, so Connections is
    /// non-null at the null-forgiving access. The chosen task context's owner instance must still
    /// be listed in Connections.Owner.InstanceIds.
    /// </summary>
    public bool CanPreviewPad => CanSetup && PadCandidate is not null && PadCandidates.Contains(PadCandidate) && PadConversation is not null && Conversations.Contains(PadConversation) && ValidText(NavigationLabel, 128) && PadAccessOptions.Contains(PadAccess) && PadTaskContexts.Contains(PadTaskContext) && (PadTaskContext.OwnerInstanceId is null || Connections!.Owner.InstanceIds.Contains(PadTaskContext.OwnerInstanceId)) && (PadCandidate.AccountAssociation == "native_verified" || PadAccountAcknowledged);
    /// <summary>
    /// Peer preview checks every field locally first: ids through ValidId, an HTTPS /a2a/inbound
    /// endpoint, a credential charset and length, and options from the fixed lists.
    /// </summary>
    public bool CanPreviewPeer => CanSetup && ValidId(PeerId) && ValidId(SkillId) && SafeEndpoint(PeerEndpoint) && ValidCredential(PeerCredential) && NetworkScopeOptions.Contains(NetworkScope) && PeerAccessOptions.Contains(PeerAccess);
    /// <summary>
    /// The confirmation must match the live generation and epochs, the same intent, account and
    /// accounts revision, and be younger than two minutes. A preview started at t is still usable
    /// at t+119s but not at t+120s.
    /// </summary>
    private bool ConfirmationCurrent => _confirmation is { } c && Current(c.Context) && c.Intent == _intent && c.Preview.AccountId == CurrentAccount?.AccountId && c.Preview.AccountsRevision == AccountsRevision && Clock.GetElapsedTime(c.StartedAt) < TimeSpan.FromMinutes(2);
    public bool HasPreview => Ready && ConfirmationCurrent;
    public LcptConnectionPreview? Preview => HasPreview ? _confirmation!.Preview : null;
    public string PreviewDetails => HasPreview ? _confirmation!.Details : "";
    public IReadOnlyList<string> PreviewPermissions => Preview?.Summary.Permissions ?? [];
    /// <summary>
    /// Apply needs the same paused state as setup, a current preview and an explicit consent that
    /// was given after that preview.
    /// </summary>
    public bool CanApply => CanSetup && HasPreview && SetupConsent;
    /// <summary>
    /// An empty key passes ValidKey; ReadModelsAsync and ConnectValleliaAsync then send null
    /// instead of the empty string.
    /// </summary>
    public bool CanReadModels => CanRead && ValidKey(ApiKey);
    public bool CanCheckVallelia => CanRead && Vallelia is not null;
    /// <summary>
    /// The model must come from the Models list read from the panel, and consent must have been
    /// given while Ready.
    /// </summary>
    public bool CanConnectVallelia => CanRead && Vallelia is { Revision: >= 0 } && ValleliaConsent && ValidKey(ApiKey) && SelectedModel is not null && Models.Contains(SelectedModel) && ValidText(SelectedModel, 256);
    /// <summary>
    /// Choosing a different candidate clears the manual account acknowledgement before the edit, so
    /// a tick given for one candidate never carries over to another; setting the same candidate
    /// does nothing.
    /// </summary>
    public LcptOwnerCandidate? OwnerCandidate { get => _ownerCandidate; set { if (_ownerCandidate == value) return; _ownerAccountAcknowledged = false; Edit(ref _ownerCandidate, value); } }
    public LcptPadCandidate? PadCandidate { get => _padCandidate; set { if (_padCandidate == value) return; _padAccountAcknowledged = false; Edit(ref _padCandidate, value); } }
    public bool OwnerAccountAcknowledged { get => _ownerAccountAcknowledged; set => Edit(ref _ownerAccountAcknowledged, value); }
    public bool PadAccountAcknowledged { get => _padAccountAcknowledged; set => Edit(ref _padAccountAcknowledged, value); }
    /// <summary>
    /// Null assignments are ignored, so a task context is always selected; a real change clears the
    /// pad acknowledgement, as do changes of pad candidate and conversation.
    /// </summary>
    public LcptPadTaskContext PadTaskContext { get => _padTaskContext; set { if (value is not null && _padTaskContext != value) { _padAccountAcknowledged = false; Edit(ref _padTaskContext, value); } } }
    public LcptConnectionConversation? PadConversation { get => _padConversation; set { if (_padConversation == value) return; _padAccountAcknowledged = false; Edit(ref _padConversation, value); } }
    /// <summary>
    /// When the backing field is null, the getter falls back to the first option, so these
    /// properties never return null.
    /// </summary>
    public LcptConnectionOption OwnerAccess { get => _ownerAccess ?? OwnerAccessOptions[0]; set => Edit(ref _ownerAccess, value); }
    public LcptConnectionOption PadAccess { get => _padAccess ?? PadAccessOptions[0]; set => Edit(ref _padAccess, value); }
    public LcptConnectionOption PeerAccess { get => _peerAccess ?? PeerAccessOptions[0]; set => Edit(ref _peerAccess, value); }
    public LcptConnectionOption NetworkScope { get => _networkScope ?? NetworkScopeOptions[0]; set => Edit(ref _networkScope, value); }
    /// <summary>
    /// Null input is stored as an empty string, so the validators always receive a string.
    /// </summary>
    public string PeerId { get => _peerId; set => Edit(ref _peerId, value ?? ""); }
    public string PeerEndpoint { get => _endpoint; set => Edit(ref _endpoint, value ?? ""); }
    public string SkillId { get => _skillId; set => Edit(ref _skillId, value ?? ""); }
    public string NavigationLabel { get => _navigationLabel; set => Edit(ref _navigationLabel, value ?? ""); }
    /// <summary>
    /// JsonIgnore keeps the credential and the API key out of any System.Text.Json serialization of
    /// this object.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore] public string PeerCredential { get => _peerCredential; set => Edit(ref _peerCredential, value ?? ""); }
    [System.Text.Json.Serialization.JsonIgnore] public string ApiKey { get => _apiKey; set => Edit(ref _apiKey, value ?? ""); }
    public string? SelectedModel { get => _selectedModel; set => Edit(ref _selectedModel, value); }
    /// <summary>
    /// Consent is stored only while a preview is current, and the getter re-checks HasPreview, so
    /// consent reads false as soon as the preview expires or changes.
    /// </summary>
    public bool SetupConsent { get => _setupConsent && HasPreview; set { _setupConsent = value && HasPreview; Changed(); } }
    public bool ValleliaConsent { get => _valleliaConsent && Ready; set { _valleliaConsent = value && Ready; Changed(); } }
    public string Notice { get; private set; } = "";
    public string OwnerDiscoveryText { get; private set; } = "尚未发现；点击发现只读取已有的兼容 Owner producer。";
    public string PadDiscoveryText { get; private set; } = "尚未发现；点击发现只列出已安装 ADB 可见的设备，不安装运行时。";
    public string Title => T("连接与维护", "Connections");
    /// <summary>
    /// Shows three states: no current snapshot, paused (setup allowed), or not paused (view and
    /// discover only).
    /// </summary>
    public string StateText => !Ready ? T("尚无当前账号的有效快照，请重新读取。", "Read a current snapshot for this account.") : Paused ? T("后端已确认暂停 · 保存不会恢复采集或启动发送", "Backend confirms paused · saving never resumes or sends") : T("后端未暂停 · 可查看与发现；配置预览和保存前请先暂停", "Backend is not paused · pause before previewing or saving setup");
    public string AccountText => Accounts.Count == 0 ? T("没有已选账号，请到采集与资料选择账号；此处不修改名单。", "Select accounts in Acquisition first; this page never changes scope.") : T($"仅显示已选账号 · 账号版本 {AccountsRevision}", $"Selected accounts only · revision {AccountsRevision}");
    /// <summary>
    /// This identity block is reused in both consent texts and in every preview's details string. A
    /// blank WeChatId is shown as not provided.
    /// </summary>
    public string AccountIdentityText => CurrentAccount is { } a ? $"当前账号：{a.Label}\n微信 ID：{(string.IsNullOrWhiteSpace(a.WeChatId) ? "未提供（不可推断）" : a.WeChatId)}\n内部账号 ID：{a.AccountId}" : "尚未选择账号";
    public string OwnerAccountConsentText => "我已人工核对所选 FileHelper 当前登录的微信，正是以下当前账号；不是仅核对浏览器实例身份。\n" + AccountIdentityText;
    public string PadAccountConsentText => "我已人工核对所选 Pad 当前登录的微信，正是以下当前账号；设备在线、标签或会话 ID 不等于微信归属证明。\n" + AccountIdentityText;
    public string OwnerAccountAssociationText => CandidateAssociation(OwnerCandidate?.AccountAssociation);
    public string PadAccountAssociationText => CandidateAssociation(PadCandidate?.AccountAssociation);
    /// <summary>
    /// Maps the backend summary's association to a label; any unknown value shows nothing.
    /// </summary>
    public string PreviewAccountAssociationText => Preview?.Summary.AccountAssociation switch
    {
        "native_verified" => "账号归属：后端报告已有原生同账号证明。",
        "owner_confirmed" => "账号归属：已人工核对（Owner 确认），不是原生验证。",
        "not_applicable" => "账号归属：通用 peer，不适用设备微信归属证明。",
        _ => ""
    };
    /// <summary>
    /// Only native_verified and confirmation_required get specific guidance; null or other values
    /// show the prompt to pick a candidate.
    /// </summary>
    private static string CandidateAssociation(string? association) => association switch
    {
        "native_verified" => "后端报告已有原生同账号证明；人工核对框可保持未勾选。",
        "confirmation_required" => "没有原生同微信账号证明。请先人工核对当前登录微信与以下账号一致，再明确勾选；不会自动勾选。",
        _ => "选择候选项后显示账号归属证明状态。"
    };
    /// <summary>
    /// Shows "unknown" until Ready, even when a view is loaded, so a stale snapshot never reads as
    /// configured.
    /// </summary>
    public string OwnerStateText => BindingState(Connections?.Owner.State);
    public string PadStateText => BindingState(Connections?.Pad.State);
    public string PeerStateText => BindingState(Connections?.Peers.State);
    public string OwnerBindingsText => Connections is null ? "" : string.Join(" · ", Connections.Owner.InstanceIds);
    /// <summary>
    /// Empty unless a pad device id exists; otherwise the device comes first, followed by the
    /// target ids.
    /// </summary>
    public string PadBindingsText => Connections?.Pad.DeviceId is { } device ? device + " · " + string.Join(" · ", Connections.Pad.TargetIds) : "";
    public string PeerBindingsText => Connections is null ? "" : string.Join(" · ", Connections.Peers.PeerIds);
    /// <summary>
    /// Describes the same permission sets that ValidatePermissions accepts for the owner's inbox
    /// and assistant access.
    /// </summary>
    public string OwnerPermissionText => OwnerAccess.Value == "inbox"
        ? "仅收件箱：owner.session.manage、owner.inbox.read。无发送权限，不调用 ValleLia。"
        : "本地助理额外申请：content.analyze、reply.generate、owner.delivery.prepare、settlement.policy.manage、content.store；仍无 channel.send，ValleLia 需另行同意。";
    /// <summary>
    /// A non-Source task context appends the owner.delivery.prepare note, matching the extra
    /// permission ValidatePermissions allows for that case.
    /// </summary>
    public string PadPermissionText => (PadAccess.Value == "review"
        ? "仅审阅：content.analyze、target.manage、action.review、source.read；不含 channel.send。"
        : "发送授权额外包含 channel.send；后续每次发送仍须经过原生草稿、审阅、授权、读回与发送围栏。本次不会试发。")
        + (PadTaskContext.OwnerInstanceId is null ? "" : " 所选传输助手任务实例还申请 owner.delivery.prepare；仅绑定这个明确实例，不扩展其他实例或 Source 名单。");
    public string PeerPermissionText => PeerAccess.Value == "observe" ? "observe 仅申请 peer.discover；不授予 package.prepare、package.export 或 a2a.send。" : "exchange 将明确申请 peer.discover、package.prepare、package.export、a2a.send。后续每次交换仍须经过原生 canonical authorize / preview / apply，本次不探测、不发送。";
    public string SetupConsentText => T("我同意为当前账号和以上原生身份保存所列权限。确认仅本次有效（120 秒），保存后仍需另行恢复。", "I consent to the listed native identity and permissions for this account. Single-use, 120 seconds; saving does not resume.");
    /// <summary>
    /// Lists every selected account with its id and the accounts revision, because saving the key
    /// covers all of them, not just CurrentAccount.
    /// </summary>
    public string ValleliaConsentText => T("保存 Key 同时为当前所有已选账号启用内容处理与诊断：", "Saving also enables content processing and diagnostics for all currently selected accounts: ") + string.Join("、", Accounts.Select(x => x.Label + " (" + x.AccountId + ")")) + $" · accounts revision {AccountsRevision}";
    public string ValleliaStateText => Vallelia is { } status ? $"ValleLia · {status.State} · Key {status.KeyState} · revision {status.Revision}\n" + T($"诊断：{(status.DiagnosticsEnabled ? "已启用" : "未启用")} · {status.DiagnosticsAccounts} 个账号", $"Diagnostics: {status.DiagnosticsEnabled} · {status.DiagnosticsAccounts} accounts") : T("尚未读取 ValleLia", "ValleLia not loaded");
    /// <summary>
    /// A hint is shown as given only if it contains '*' or '•'; any other stored hint is replaced
    /// by a generic saved-key message.
    /// </summary>
    public string KeyHintText => Vallelia?.KeyHint is { } hint ? (hint.Contains('*') || hint.Contains('•') ? hint : T("Key 已保存（不显示）", "Key saved (hidden)")) : T("没有可显示的已保存 Key 掩码", "No saved key hint");
    public string PreviewIdentityText => Preview is { } preview ? preview.Summary.Kind + " · " + preview.Summary.Identity : "";
    /// <summary>
    /// Any state other than "configured" (for example "unconfigured") shows as not configured.
    /// </summary>
    private string BindingState(string? state) => Ready && state is not null ? state == "configured" ? T("已配置 · 不代表在线", "Configured · availability not checked") : T("尚未配置", "Not configured") : T("未知", "Unknown");

    /// <summary>
    /// Saves the old account's draft, bumps the generation so in-flight runs are ignored, and
    /// resets the view before reading. It runs with allowWhileBusy so a reload can start while
    /// another request is still pending.
    /// </summary>
    public Task OpenAsync(CancellationToken ct = default)
    {
        if (!_accepting) return Task.CompletedTask;
        SaveDraft();
        var previousAccount = CurrentAccount?.AccountId;
        _generation++;
        ResetView();
        CurrentAccount = null;
        return RunAsync(async context =>
        {
            var result = await settings.ReadAccountsAsync(ct);
            // A newer generation or session change during the read ends this run without touching
            // the freshly reset view.
            if (!Current(context)) return;
            ValidateAccounts(result);
            AccountsRevision = result.Revision;
            Accounts.Clear();
            // Only selected entries with an id are kept; a blank label falls back to the account
            // id.
            foreach (var account in result.Accounts.Where(x => x.Selected && x.AccountId is not null))
                Accounts.Add(new(account.AccountId!, string.IsNullOrWhiteSpace(account.Label) ? account.AccountId! : account.Label, account.WeChatId));
            // Drops drafts for accounts no longer selected, so a deselected account's draft is not
            // restored later.
            foreach (var id in _drafts.Keys.Where(id => !Accounts.Any(a => a.AccountId == id)).ToArray()) _drafts.Remove(id);
            // Keeps the previously shown account if it is still selected; otherwise the first one,
            // or null when none are selected.
            CurrentAccount = Accounts.FirstOrDefault(x => x.AccountId == previousAccount) ?? Accounts.FirstOrDefault();
            RestoreDraft();
            // Records the epochs captured at the start of the run; if either changed meanwhile,
            // SessionCurrent stays false and the page asks for a refresh.
            _loadedConnectionsEpoch = context.ConnectionsEpoch;
            _loadedPanelEpoch = context.PanelEpoch;
            if (CurrentAccount is not null)
            {
                await LoadAccountAsync(context, ct);
            }
            else
            {
                // With no selected account, the page counts as loaded but Ready stays false
                // because CurrentAccount is null.
                _loaded = true;
                _needsRefresh = false;
            }
            if (!Current(context)) return;
            // The panel view is read only after the account load succeeded and the context is
            // still current.
            var vallelia = await panel.ReadValleliaAsync(ct);
            ApplyVallelia(vallelia, context);
        }, ct, true);
    }

    /// <summary>
    /// Ignores unknown accounts and reselecting the current one. The draft swap happens
    /// synchronously, so the form shows the new account's draft before any request finishes.
    /// </summary>
    public Task SelectAccountAsync(LcptConnectionAccount account, CancellationToken ct = default)
    {
        if (!_accepting || account is null || !Accounts.Contains(account) || account == CurrentAccount) return Task.CompletedTask;
        SaveDraft();
        _generation++;
        ResetView();
        CurrentAccount = account;
        RestoreDraft();
        Changed();
        return RunAsync(async context =>
        {
            // Re-reads the account list and fails with stale_account_revision if the selection
            // changed since it was loaded.
            await EnsureAccountsAsync(context, ct);
            if (!Current(context)) return;
            _loadedConnectionsEpoch = context.ConnectionsEpoch;
            _loadedPanelEpoch = context.PanelEpoch;
            await LoadAccountAsync(context, ct);
            if (!Current(context)) return;
            var vallelia = await panel.ReadValleliaAsync(ct);
            ApplyVallelia(vallelia, context);
        }, ct, true);
    }

    /// <summary>
    /// Reads the connection view, then the conversation scope; _loaded is set only when both pass
    /// validation, and any throw leaves it false for Fail to handle.
    /// </summary>
    private async Task LoadAccountAsync(Context context, CancellationToken ct)
    {
        var account = CurrentAccount!.AccountId;
        var view = await connections.ReadAsync(account, ct);
        if (!Current(context)) return;
        RequireView(view, account, AccountsRevision);
        UpdateConnections(view);
        var scope = await settings.ReadScopeAsync(account, ct);
        if (!Current(context)) return;
        ApplyScope(scope, account);
        _loaded = true;
        _needsRefresh = false;
    }

    /// <summary>
    /// Clears the old candidates and the pending confirmation before the request, so no stale
    /// candidate can be previewed while discovery runs.
    /// </summary>
    public Task DiscoverOwnerAsync(CancellationToken ct = default)
    {
        if (!CanDiscoverOwner) return Task.CompletedTask;
        InvalidateConfirmation();
        OwnerCandidates.Clear();
        _ownerCandidate = null;
        _ownerAccountAcknowledged = false;
        return RunAsync(async context =>
        {
            var account = CurrentAccount!.AccountId;
            await EnsureAccountsAsync(context, ct);
            if (!Current(context)) return;
            var result = await connections.DiscoverOwnerAsync(account, ct);
            if (!Current(context)) return;
            // Discovery results for another account or an older accounts revision are rejected
            // before any candidate is shown.
            RequireRevision(result.AccountId, result.AccountsRevision, account);
            foreach (var item in result.Items) OwnerCandidates.Add(item);
            // An empty result shows the backend's reason code as text; otherwise it prompts for an
            // explicit choice.
            OwnerDiscoveryText = result.Items.Count == 0 ? DiscoveryReasonText(result.ReasonCode) : T("发现已有的兼容 producer，请明确选择；不会自动启动或复用其他浏览器。", "Choose an existing compatible producer; no browser is started or reused.");
        }, ct);
    }

    public Task DiscoverPadAsync(CancellationToken ct = default)
    {
        if (!CanDiscoverPad) return Task.CompletedTask;
        InvalidateConfirmation();
        PadCandidates.Clear();
        _padCandidate = null;
        _padAccountAcknowledged = false;
        return RunAsync(async context =>
        {
            var account = CurrentAccount!.AccountId;
            await EnsureAccountsAsync(context, ct);
            if (!Current(context)) return;
            var result = await connections.DiscoverPadAsync(account, ct);
            if (!Current(context)) return;
            RequireRevision(result.AccountId, result.AccountsRevision, account);
            foreach (var item in result.Items) PadCandidates.Add(item);
            PadDiscoveryText = result.Items.Count == 0 ? DiscoveryReasonText(result.ReasonCode) : T("请选择已允许调试的设备；还需原生账号、几何与前台会话验证。", "Choose an approved device; native account, geometry and foreground-chat evidence is still required.");
        }, ct);
    }

    /// <summary>
    /// Also used by ErrorText for device reasons; any unknown code falls back to a generic
    /// incomplete-discovery message.
    /// </summary>
    public static string DiscoveryReasonText(string reason) => reason switch
    {
        "owner_external_start_required" => "尚无兼容的 Owner producer。请由 Owner 单独启动原生 producer 并完成当前账号登录，再点击发现；此处不会启动浏览器或借用其他 profile。",
        "adb_install_required" => "未发现可用的原生 ADB。请 Owner 在外部安装并配置可信 ADB，再点击发现；此处不会安装 APK 或运行时。",
        "device_unavailable" => "尚无可用 Pad。请检查设备连接、调试状态和现有 ADB，再点击发现；不会发送测试消息。",
        "device_approval_required" => "Pad 尚未允许此电脑调试。请在设备上明确允许，再点击发现；不会自动批准。",
        _ => "发现未完成。请检查原生组件和当前账号后重新读取；未创建任何连接。"
    };

    /// <summary>
    /// Form values are captured before the request, so the call sends exactly what was checked by
    /// CanPreviewOwner. Later edits bump _intent, and PreviewAsync then discards the result.
    /// </summary>
    public Task PreviewOwnerAsync(CancellationToken ct = default)
    {
        if (!CanPreviewOwner) return Task.CompletedTask;
        var account = CurrentAccount!.AccountId;
        var candidate = OwnerCandidate!;
        var access = OwnerAccess.Value;
        var acknowledge = OwnerAccountAcknowledged;
        var details = AccountIdentityText + "\n" + candidate.Label + "\n" + OwnerAccess.Label + "\n" + OwnerPermissionText;
        return PreviewAsync("owner", details, async (context, token) =>
        {
            // Re-checks the account list and the paused state against the backend before asking
            // for a preview.
            await RequirePausedAsync(context, account, token);
            if (!Current(context)) return null;
            return await connections.PreviewOwnerAsync(account, candidate.CandidateId, access, acknowledge, AccountsRevision, token);
        }, ct);
    }
    /// <summary>
    /// Captures candidate, conversation, label, access and task context up front, like the owner
    /// preview; the details text is what the confirmation later shows.
    /// </summary>
    public Task PreviewPadAsync(CancellationToken ct = default)
    {
        if (!CanPreviewPad) return Task.CompletedTask;
        var account = CurrentAccount!.AccountId;
        var candidate = PadCandidate!;
        var conversation = PadConversation!;
        var label = NavigationLabel;
        var access = PadAccess.Value;
        var acknowledge = PadAccountAcknowledged;
        var taskContext = PadTaskContext;
        var details = AccountIdentityText + "\n设备：" + candidate.DeviceLabel + "\n任务归属：" + taskContext.Label + "\n已选会话 ID：" + conversation.Id + "\n导航标签（Owner 输入）：" + label + "\n" + PadAccess.Label + "\nID 和标签不是账号或目标证据；由原生后端核验。";
        return PreviewAsync("pad", details, async (context, token) =>
        {
            await RequirePausedAsync(context, account, token);
            if (!Current(context)) return null;
            // RequirePausedAsync has just refreshed Connections; if the chosen owner instance is
            // gone, the request stops with account_binding_changed.
            if (taskContext.OwnerInstanceId is { } ownerId && !Connections!.Owner.InstanceIds.Contains(ownerId)) throw new LcptPanelException("account_binding_changed", false);
            var scope = await settings.ReadScopeAsync(account, token);
            if (!Current(context)) return null;
            // Scope is re-read so a conversation removed from the account's scope since load
            // cannot be bound.
            if (scope.AccountId != account || scope.Revision < 0 || !scope.ConversationIds.Contains(conversation.Id)) throw new LcptPanelException("conversation_not_in_scope", false);
            return await connections.PreviewPadAsync(account, candidate.CandidateId, conversation.Id, label, access, acknowledge, taskContext.OwnerInstanceId, AccountsRevision, token);
        }, ct);
    }
    /// <summary>
    /// The credential is captured and then cleared directly, not through Edit, so clearing it does
    /// not bump _intent and discard this preview.
    /// </summary>
    public Task PreviewPeerAsync(CancellationToken ct = default)
    {
        if (!CanPreviewPeer) return Task.CompletedTask;
        var account = CurrentAccount!.AccountId;
        var peer = PeerId;
        var endpoint = PeerEndpoint;
        var network = NetworkScope.Value;
        var skill = SkillId;
        var credential = PeerCredential;
        var access = PeerAccess.Value;
        _peerCredential = "";
        Changed();
        // The details shown with the confirmation leave out the credential.
        var details = $"{account}\nPeer：{peer}\n{endpoint}\n{network} · Skill：{skill}\n{PeerAccess.Label}\n{PeerPermissionText}\n不探测网络、不声称远程在线。";
        return PreviewAsync("peer", details, async (context, token) =>
        {
            await RequirePausedAsync(context, account, token);
            return Current(context) ? await connections.PreviewPeerAsync(account, peer, endpoint, network, skill, credential, access, AccountsRevision, token) : null;
        }, ct);
    }

    /// <summary>
    /// Drops any earlier confirmation and snapshots intent and start time before the request. The
    /// two-minute window counts from here, so request latency uses part of it.
    /// </summary>
    private Task PreviewAsync(string kind, string details, Func<Context, CancellationToken, Task<LcptConnectionPreview?>> request, CancellationToken ct)
    {
        InvalidateConfirmation();
        var intent = _intent;
        var started = Clock.GetTimestamp();
        return RunAsync(async context =>
        {
            var preview = await request(context, ct);
            // A null preview means the request callback found the context stale; an outdated
            // intent or an elapsed window also discards the result silently.
            if (preview is null || !Current(context) || intent != _intent || Clock.GetElapsedTime(started) >= TimeSpan.FromMinutes(2)) return;
            RequireRevision(preview.AccountId, preview.AccountsRevision, CurrentAccount!.AccountId);
            // The backend must report state "preview", the kind that was requested, and a summary
            // that still requires resume; anything else counts as an invalid response.
            if (preview.State != "preview" || preview.Summary.Kind != kind || !preview.Summary.RequiresResume) throw new LcptPanelException("host_invalid_response", false);
            // Both checks compare the summary with the current form values; the intent check above
            // keeps those equal to the values that were sent.
            ValidatePermissions(preview.Summary);
            ValidateAssociation(preview.Summary);
            // The confirmation keeps the preview, the context, the intent and the start time that
            // ConfirmationCurrent checks later.
            _confirmation = new(preview, context, intent, started, details);
            // Any consent given before this preview is cleared, so it must be given again for this
            // preview.
            _setupConsent = false;
            Notice = T("预览完成，尚未保存。请核对原生身份和逐项权限，再明确同意并保存；120 秒内仅可使用一次。", "Preview only, not saved. Review native identity and exact permissions, then explicitly consent and apply once within 120 seconds.");
        }, ct);
    }

    public Task ApplyAsync(CancellationToken ct = default)
    {
        if (!CanApply)
        {
            // When apply is blocked because the confirmation went stale, it is dropped so
            // HasPreview and the consent box update at once.
            if (!ConfirmationCurrent)
            {
                InvalidateConfirmation();
                Changed();
            }
            return Task.CompletedTask;
        }
        // The confirmation is captured before the run; the checks inside compare it against the
        // live state after the pause check.
        var confirmation = _confirmation!;
        return RunAsync(async context =>
        {
            var account = confirmation.Preview.AccountId;
            await RequirePausedAsync(context, account, ct);
            // RequirePausedAsync can change Connections and bump _intent, so currency and consent
            // are checked again after it.
            if (!Current(context) || !ConfirmationCurrent || !_setupConsent) return;
            // The confirmation is consumed before the apply call, making it single-use; a failed
            // or uncertain apply needs a new preview.
            InvalidateConfirmation();
            // The apply endpoint is chosen from the preview's own kind; any other kind is treated
            // as an invalid response.
            var result = confirmation.Preview.Summary.Kind switch
            {
                "owner" => await connections.ApplyOwnerAsync(account, confirmation.Preview.ConfirmationId, confirmation.Preview.AccountsRevision, ct),
                "pad" => await connections.ApplyPadAsync(account, confirmation.Preview.ConfirmationId, confirmation.Preview.AccountsRevision, ct),
                "peer" => await connections.ApplyPeerAsync(account, confirmation.Preview.ConfirmationId, confirmation.Preview.AccountsRevision, ct),
                _ => throw new LcptPanelException("host_invalid_response", false)
            };
            if (!Current(context)) return;
            // A response that does not confirm a paused save for this account and revision is
            // reported as uncertain, so the user is told to reload instead of resubmitting.
            if (!result.Saved || !result.RequiresResume || !result.View.Paused || result.View.AccountId != account || result.View.AccountsRevision < confirmation.Preview.AccountsRevision) throw new LcptPanelException("save_unconfirmed", true);
            UpdateConnections(result.View);
            // Takes the revision the backend returned, which may be higher than the preview's.
            AccountsRevision = result.View.AccountsRevision;
            // After a save, model consent, candidates and acknowledgements are reset, so the next
            // setup starts from fresh discovery.
            _valleliaConsent = false;
            OwnerCandidates.Clear();
            PadCandidates.Clear();
            _ownerCandidate = null;
            _padCandidate = null;
            _ownerAccountAcknowledged = false;
            _padAccountAcknowledged = false;
            Notice = T("原生连接与本次明确确认的权限已保存，后端仍暂停。未启动监听器、调用模型、导航微信或发送消息；后续动作仍须走原生授权流程。", "Native connection and explicitly confirmed permissions saved; still paused. No listener, model, navigation or message; later actions retain their native authorization fences.");
        }, ct);
    }

    /// <summary>
    /// The key is captured and cleared directly, not through Edit, so intent is unchanged and the
    /// reply is still accepted; an empty key is sent as null.
    /// </summary>
    public Task ReadModelsAsync(CancellationToken ct = default)
    {
        if (!CanReadModels) return Task.CompletedTask;
        var key = ApiKey.Length == 0 ? null : ApiKey;
        _apiKey = "";
        var intent = _intent;
        Changed();
        return RunAsync(async context =>
        {
            await EnsureAccountsAsync(context, ct);
            if (!Current(context)) return;
            var models = await panel.ReadModelsAsync(key, ct);
            if (!Current(context) || intent != _intent) return;
            // More than 4096 models or any blank, control-character or over-256-character name
            // rejects the whole list.
            if (models.Count > 4096 || models.Any(x => !ValidText(x, 256))) throw new LcptPanelException("host_invalid_response", false);
            var selected = SelectedModel;
            Models.Clear();
            // Duplicates are removed with ordinal comparison; the prior selection is kept only if
            // the new list still offers it.
            foreach (var model in models.Distinct(StringComparer.Ordinal)) Models.Add(model);
            _selectedModel = selected is not null && Models.Contains(selected) ? selected : null;
            _valleliaConsent = false;
            Notice = models.Count == 0 ? T("ValleLia 未返回模型，请检查 Key 或服务状态；没有默认补选。", "ValleLia returned no models; no default was invented.") : T("模型列表已读取；请选择模型。输入的 Key 已清除，保存新 Key 时请重新输入并明确同意。", "Model list read. Key cleared; re-enter a new key and explicitly consent before saving.");
        }, ct);
    }

    /// <summary>
    /// Captures the panel revision and accounts revision before clearing the key and consent, so
    /// the save is tied to what the user saw.
    /// </summary>
    public Task ConnectValleliaAsync(CancellationToken ct = default)
    {
        if (!CanConnectVallelia) return Task.CompletedTask;
        var key = ApiKey.Length == 0 ? null : ApiKey;
        var model = SelectedModel!;
        var revision = Vallelia!.Revision;
        var accountsRevision = AccountsRevision;
        var intent = _intent;
        _apiKey = "";
        _valleliaConsent = false;
        Changed();
        return RunAsync(async context =>
        {
            await EnsureAccountsAsync(context, ct);
            if (!Current(context)) return;
            var current = await panel.ReadValleliaAsync(ct);
            if (!Current(context) || intent != _intent) return;
            // If the panel revision moved since the page read it, the run stops before sending
            // anything.
            if (current.Revision != revision) throw new LcptPanelException("stale_vallelia_revision", false);
            var result = await panel.ConnectValleliaAsync(key, model, revision, accountsRevision, ct);
            if (!Current(context)) return;
            // A saved revision lower than the one sent is treated as an invalid response.
            if (result.Revision < revision) throw new LcptPanelException("host_invalid_response", false);
            ApplyVallelia(result, context);
            Notice = T("ValleLia 已返回保存状态。Key 输入已清除；内容处理与诊断授权范围为本次确认的已选账号，不授予发送。", "ValleLia returned saved status. Key cleared; processing and diagnostics cover the confirmed selected accounts, not sending.");
        }, ct);
    }

    /// <summary>
    /// ApplyVallelia checks the context itself, so the result is ignored if the page moved on
    /// during the check.
    /// </summary>
    public Task CheckValleliaAsync(CancellationToken ct = default)
    {
        if (!CanCheckVallelia) return Task.CompletedTask;
        return RunAsync(async context =>
        {
            await EnsureAccountsAsync(context, ct);
            if (!Current(context)) return;
            var result = await panel.CheckValleliaAsync(ct);
            ApplyVallelia(result, context);
            if (Current(context)) Notice = T("已按你的操作请求 ValleLia 检查，显示原生返回状态；未自动保存或授予权限。", "Explicit ValleLia check returned native status; no automatic save or grant.");
        }, ct);
    }
    /// <summary>
    /// Rejects negative revisions or counts and invalid model ids. A reported model is added to
    /// Models and selected only if nothing is selected yet.
    /// </summary>
    private void ApplyVallelia(LcptValleliaView result, Context context)
    {
        if (!Current(context)) return;
        if (result.Revision < 0 || result.DiagnosticsAccounts < 0 || result.ModelId is not null && !ValidText(result.ModelId, 256)) throw new LcptPanelException("host_invalid_response", false);
        Vallelia = result;
        if (result.ModelId is { } model)
        {
            if (!Models.Contains(model)) Models.Add(model);
            _selectedModel ??= model;
        }
    }
    /// <summary>
    /// Re-reads accounts and requires the same revision, the same selected id set, a still-selected
    /// current account, and unchanged WeChatId values.
    /// </summary>
    private async Task EnsureAccountsAsync(Context context, CancellationToken ct)
    {
        var result = await settings.ReadAccountsAsync(ct);
        if (!Current(context)) return;
        ValidateAccounts(result);
        var selected = result.Accounts.Where(x => x.Selected && x.AccountId is not null).Select(x => x.AccountId).ToHashSet(StringComparer.Ordinal);
        if (result.Revision != AccountsRevision || !selected.SetEquals(Accounts.Select(x => x.AccountId)) || CurrentAccount is null || !selected.Contains(CurrentAccount.AccountId)) throw new LcptPanelException("stale_account_revision", false);
        // Single cannot fail here because the set comparison above already proved each selected id
        // is in Accounts.
        if (result.Accounts.Where(x => x.Selected).Any(x => Accounts.Single(a => a.AccountId == x.AccountId).WeChatId != x.WeChatId)) throw new LcptPanelException("account_binding_changed", false);
    }
    /// <summary>
    /// Validates the fresh view against the current account and revision, stores it, and only then
    /// requires it to be paused, so the page always shows the latest state.
    /// </summary>
    private async Task RequirePausedAsync(Context context, string account, CancellationToken ct)
    {
        await EnsureAccountsAsync(context, ct);
        if (!Current(context)) return;
        var view = await connections.ReadAsync(account, ct);
        if (!Current(context)) return;
        RequireView(view, account, AccountsRevision);
        UpdateConnections(view);
        if (!view.Paused) throw new LcptPanelException("connections_pause_required", false);
    }
    /// <summary>
    /// A wrong account or negative revision is a malformed reply; a well-formed reply with another
    /// revision is reported as stale.
    /// </summary>
    private void RequireRevision(string account, long revision, string expectedAccount)
    {
        if (account != expectedAccount || revision < 0) throw new LcptPanelException("host_invalid_response", false);
        if (revision != AccountsRevision) throw new LcptPanelException("stale_account_revision", false);
    }
    /// <summary>
    /// The pad task contexts are rebuilt only when the owner instance set changes. For example,
    /// going from {A} to {A, B} rebuilds the list, resets selection to Source, clears the
    /// acknowledgement and bumps intent.
    /// </summary>
    private void UpdateConnections(LcptConnectionsView view)
    {
        var previousContexts = PadTaskContexts.Where(x => x.OwnerInstanceId is not null).Select(x => x.OwnerInstanceId!).ToHashSet(StringComparer.Ordinal);
        Connections = view;
        if (previousContexts.SetEquals(view.Owner.InstanceIds)) return;
        PadTaskContexts.Clear(); PadTaskContexts.Add(SourcePadContext);
        foreach (var owner in view.Owner.InstanceIds) PadTaskContexts.Add(new(owner, "该传输助手任务实例：" + owner + "（含 owner.delivery.prepare）"));
        _padTaskContext = SourcePadContext; _padAccountAcknowledged = false; _intent++; InvalidateConfirmation();
    }
    /// <summary>
    /// Same split as RequireRevision, applied to a full view: a malformed reply is invalid, a
    /// different revision is stale.
    /// </summary>
    private static void RequireView(LcptConnectionsView view, string account, long revision)
    {
        if (view.AccountId != account || view.AccountsRevision < 0) throw new LcptPanelException("host_invalid_response", false);
        if (view.AccountsRevision != revision) throw new LcptPanelException("stale_account_revision", false);
    }
    /// <summary>
    /// More than 32 accounts or reported selection failures count as stale. Selected entries need a
    /// valid id, bounded control-free label and WeChatId, and no duplicate ids.
    /// </summary>
    private static void ValidateAccounts(LcptAccounts result)
    {
        if (result.Revision < 0 || result.Accounts.Count > 32 || result.HasSelectionFailures) throw new LcptPanelException("stale_account_revision", false);
        var selected = result.Accounts.Where(x => x.Selected).ToArray();
        if (selected.Any(x => x.AccountId is null || !ValidId(x.AccountId) || x.Label.Length > 256 || x.Label.Any(char.IsControl) || x.WeChatId.Length > 256 || x.WeChatId.Any(char.IsControl))
            || selected.Select(x => x.AccountId).Distinct(StringComparer.Ordinal).Count() != selected.Length) throw new LcptPanelException("host_invalid_response", false);
    }
    /// <summary>
    /// Scope must belong to the account and hold at most 256 distinct valid ids. Any failure
    /// rejects it before the conversation list is replaced.
    /// </summary>
    private void ApplyScope(LcptScope scope, string account)
    {
        if (scope.AccountId != account || scope.Revision < 0 || scope.ConversationIds.Count > 256 || scope.ConversationIds.Any(x => !ValidId(x)) || scope.ConversationIds.Distinct(StringComparer.Ordinal).Count() != scope.ConversationIds.Count) throw new LcptPanelException("host_invalid_response", false);
        Conversations.Clear();
        _padConversation = null;
        foreach (var id in scope.ConversationIds)
        {
            var label = scope.SelectedItems?.FirstOrDefault(x => x.Id == id)?.Label;
            // A missing or invalid label falls back to a generic name; the id is always shown.
            Conversations.Add(new(id, ValidText(label, 256) ? label + " · " + id : "已选会话（名称不可用） · " + id));
        }
    }
    /// <summary>
    /// The allowed set follows the current access choice and task context. Any permission outside
    /// it is rejected, and peer exchange must also include all three exchange permissions, so a
    /// partial grant cannot pass.
    /// </summary>
    private void ValidatePermissions(LcptConnectionSummary summary)
    {
        var allowed = summary.Kind switch
        {
            "owner" when OwnerAccess.Value == "inbox" => new[] { "owner.session.manage", "owner.inbox.read" },
            "owner" => ["owner.session.manage", "owner.inbox.read", "content.analyze", "reply.generate", "owner.delivery.prepare", "settlement.policy.manage", "content.store"],
            "pad" when PadTaskContext.OwnerInstanceId is null && PadAccess.Value == "review" => ["content.analyze", "target.manage", "action.review", "source.read"],
            "pad" when PadTaskContext.OwnerInstanceId is null => ["content.analyze", "target.manage", "action.review", "source.read", "channel.send"],
            "pad" when PadAccess.Value == "review" => ["content.analyze", "target.manage", "action.review", "source.read", "owner.delivery.prepare"],
            "pad" => ["content.analyze", "target.manage", "action.review", "source.read", "channel.send", "owner.delivery.prepare"],
            "peer" when PeerAccess.Value == "observe" => ["peer.discover"],
            "peer" => ["peer.discover", "package.prepare", "package.export", "a2a.send"],
            _ => Array.Empty<string>()
        };
        if (summary.Permissions.Any(p => !allowed.Contains(p, StringComparer.Ordinal)) ||
            summary.Kind == "peer" && PeerAccess.Value == "exchange" && new[] { "package.prepare", "package.export", "a2a.send" }.Any(p => !summary.Permissions.Contains(p, StringComparer.Ordinal)))
            throw new LcptPanelException("host_invalid_response", false);
    }
    /// <summary>
    /// Peers must report not_applicable. With the acknowledgement ticked, the backend must report
    /// owner_confirmed; without it, both the candidate and the summary must be native_verified.
    /// </summary>
    private void ValidateAssociation(LcptConnectionSummary summary)
    {
        var valid = summary.Kind switch
        {
            "peer" => summary.AccountAssociation == "not_applicable",
            "owner" when OwnerAccountAcknowledged => summary.AccountAssociation == "owner_confirmed",
            "owner" => OwnerCandidate?.AccountAssociation == "native_verified" && summary.AccountAssociation == "native_verified",
            "pad" when PadAccountAcknowledged => summary.AccountAssociation == "owner_confirmed",
            "pad" => PadCandidate?.AccountAssociation == "native_verified" && summary.AccountAssociation == "native_verified",
            _ => false
        };
        if (!valid) throw new LcptPanelException("host_invalid_response", false);
    }
    /// <summary>
    /// A second run is dropped while busy unless allowWhileBusy is set. The context is taken before
    /// work starts, so any later generation or epoch change marks it stale.
    /// </summary>
    private async Task RunAsync(Func<Context, Task> work, CancellationToken ct, bool allowWhileBusy = false)
    {
        if (!_accepting || IsBusy && !allowWhileBusy) return;
        var context = new Context(_generation, connections.SessionEpoch, panel.SessionEpoch);
        // Only the first concurrent run creates the idle signal; continuations run asynchronously
        // so awaiters do not resume inside this finally block.
        if (_requests++ == 0) _idle = new(TaskCreationOptions.RunContinuationsAsynchronously);
        Notice = "";
        Changed();
        // Known exception types keep their reason; cancellation and unknown exceptions are
        // reported as uncertain outcomes.
        try { ct.ThrowIfCancellationRequested(); await work(context); }
        catch (OperationCanceledException) { Fail(context, "cancelled", true); }
        catch (LcptPanelException ex) { Fail(context, ex.Reason, ex.OutcomeUncertain); }
        catch (LcptSettingsException ex) { Fail(context, ex.Reason, false); }
        catch (Exception) { Fail(context, "connections_operation_failed", true); }
        finally
        {
            // Runs from an older generation leave the state alone, since the view was already
            // reset for the new account.
            if (context.Generation == _generation)
            {
                ClearSecretFields();
                // The generation is current but an epoch moved, so the session changed during the
                // run: the preview is dropped and a refresh is required.
                if (!Current(context) && _accepting)
                {
                    InvalidateConfirmation();
                    _needsRefresh = true;
                    Notice = ErrorText("session_changed", false);
                }
            }
            if (--_requests == 0) { _idle?.TrySetResult(); _idle = null; }
            Changed();
        }
    }
    /// <summary>
    /// Errors from an older generation are ignored; otherwise all secrets, consents,
    /// acknowledgements and the confirmation are cleared and a refresh is required.
    /// </summary>
    private void Fail(Context context, string reason, bool uncertain)
    { if (context.Generation != _generation) return; ClearSecretFields(); InvalidateConfirmation(); _valleliaConsent = false; _ownerAccountAcknowledged = false; _padAccountAcknowledged = false; _needsRefresh = true; Notice = ErrorText(reason, uncertain); }
    /// <summary>
    /// An uncertain outcome always uses the reload-before-resubmitting text, whatever the reason
    /// code.
    /// </summary>
    private string ErrorText(string reason, bool uncertain) => uncertain
        ? T("请求结果未确认。输入的秘密已清除；请重新读取，不要重复提交。未自动重试。", "Outcome unconfirmed. Secrets cleared; reload before submitting again. No automatic retry.")
        : reason switch
        {
            "stale_account_revision" or "stale_configuration" or "stale_vallelia_revision" or "stale_settings_revision" => T("账号或 ValleLia 版本已变化。未覆盖其他修改；安全草稿保留，请重新读取并重新确认。", "Account or ValleLia revision changed. No overwrite; safe drafts retained. Reload and confirm again."),
            "connections_pause_required" or "host_config_pause_required" => T("后端要求先暂停 WholeAgent，并等待两个 worker 停止；此页不会代为暂停或猜测就绪。", "Pause WholeAgent and wait for both workers to stop. This page never guesses readiness."),
            "session_changed" or "session_expired" or "stale_confirmation" => T("会话或确认已失效。请重新读取并生成新预览，未重放操作。", "Session or confirmation expired. Reload and preview again; nothing was replayed."),
            "host_install_required" => T("请先在 LCwd 设置中安装 LCopilot，再重新读取。", "Install LCopilot in LCwd Settings, then reload."),
            "host_upgrade_required" or "operation_unavailable" => T("原生接口尚不可用，请更新到支持连接设置的 LCopilot 后重新读取。", "Update LCopilot to a version supporting native setup, then reload."),
            "owner_protocol_unavailable" => DiscoveryReasonText("owner_external_start_required"),
            "account_confirmation_required" => "缺少同微信账号的原生证明。请重新读取，人工核对 FileHelper / Pad 当前登录正是所选账号后明确勾选；实例身份或设备在线不能代替归属证明。",
            "adb_install_required" or "device_unavailable" or "device_approval_required" => DiscoveryReasonText(reason),
            "device_calibration_required" => "Pad 几何尚不受支持。请 Owner 在外部完成原生设备校准，再重新发现；未自动调整设备。",
            "target_input_unavailable" or "manual_device_setup_required" => "Pad 输入组件尚未就绪。请 Owner 在外部完成原生输入设置，再重新发现；未安装 APK。",
            "owner_identity_mismatch" or "account_marker_unavailable" or "collaboration_account_mismatch" => "原生账号证据不匹配或不可用。请核对当前账号与设备登录，再重新读取；不会借用其他账号。",
            "target_lock_changed" or "conversation_not_in_scope" => T("会话已不在当前名单或目标证据已变；请重新读取，并核对设备前台会话与导航标签。", "Scope or target evidence changed. Reload and verify the foreground conversation and label."),
            "pad_already_configured" or "peer_already_configured" or "owner_already_configured" => T("该原生连接已配置。请重新读取；不会覆盖已有绑定。", "Already configured. Reload; existing bindings are not overwritten."),
            "connections_access_downgrade_unavailable" => "该 Pad 已有发送权限；选择仅审阅不能静默撤销既有授权。请核对原生权限状态；需要撤销时使用原有权限管理流程，此处不会自动改选更高权限。",
            "account_binding_changed" or "account_authorization_changed" => "当前账号绑定或权限已变化，请重新读取并再次核对真实微信账号；没有沿用旧确认。",
            "host_panel_busy" or "connections_busy" => T("原生服务忙，请等待当前操作结束后重新读取。", "Native service busy. Reload after the current operation finishes."),
            "vallelia_key_required" => T("ValleLia 需要 Key；请重新读取后输入新 Key，或确认存在可复用的加密 Key。", "ValleLia needs a key. Reload, then enter one or reuse an existing encrypted key."),
            "vallelia_model_required" => T("请选择 ValleLia 返回的模型；可明确点击联网读取模型。", "Select an ValleLia model; model lookup is an explicit network action."),
            "vallelia_unavailable" => T("ValleLia 暂不可用。请核对原生服务后重新读取，未切换其他供应商。", "ValleLia unavailable. Check the native service and reload; no provider fallback."),
            "invalid_connections_request" => T("输入未通过原生校验。请核对 ID、HTTPS 私网端点、导航标签或凭据格式后重新读取。", "Check identifiers, private HTTPS endpoint, navigation label and credential format, then reload."),
            _ => T("原生请求未完成，秘密输入已清除。请核对状态后重新读取；没有自动重试或发送。", "Native request incomplete. Secrets cleared; check status and reload. No automatic retry or send.")
        };
    /// <summary>
    /// Bumping intent here also invalidates any preview request that is still in flight.
    /// </summary>
    public void ClearSecrets()
    { _intent++; ClearSecretFields(); InvalidateConfirmation(); _valleliaConsent = false; _ownerAccountAcknowledged = false; _padAccountAcknowledged = false; Changed(); }
    /// <summary>
    /// Clears the fields directly, not through Edit, so the intent of a running preview or model
    /// read is not disturbed.
    /// </summary>
    private void ClearSecretFields() { _peerCredential = ""; _apiKey = ""; _valleliaConsent = false; }
    /// <summary>
    /// A session change is reported only once per load, because _needsRefresh is set afterwards.
    /// Otherwise it drops a confirmation that has expired or whose intent moved.
    /// </summary>
    public void ExpireConfirmation()
    {
        if (!SessionCurrent && _loaded && !_needsRefresh)
        {
            ClearSecrets();
            _needsRefresh = true;
            Notice = ErrorText("session_changed", false);
            Changed();
        }
        else if (_confirmation is not null && !ConfirmationCurrent)
        {
            InvalidateConfirmation();
            Notice = T("预览确认已超过 120 秒或表单意图已变，请重新预览；没有自动保存。", "Confirmation expired or form changed. Preview again; nothing was saved automatically.");
            Changed();
        }
    }
    /// <summary>
    /// Stops accepting new work and deactivates, then waits for runs already in flight; cancelling
    /// ct ends only the wait.
    /// </summary>
    public async Task QuiesceAsync(CancellationToken ct = default)
    {
        _accepting = false;
        Deactivate();
        var idle = _idle;
        if (idle is not null) await idle.Task.WaitAsync(ct);
    }
    /// <summary>
    /// Keeps the draft so reopening the same account can restore it.
    /// </summary>
    public void Deactivate() { SaveDraft(); _generation++; ResetView(); Changed(); }
    public void ResumeAccepting() { _accepting = true; Changed(); }
    /// <summary>
    /// True only while accepting and while the generation and both session epochs still match the
    /// context.
    /// </summary>
    private bool Current(Context context) => _accepting && context.Generation == _generation && context.ConnectionsEpoch == connections.SessionEpoch && context.PanelEpoch == panel.SessionEpoch;
    /// <summary>
    /// Resets everything except drafts and the account list, including access options back to their
    /// first entries.
    /// </summary>
    private void ResetView()
    { ClearSecrets(); _loaded = false; _needsRefresh = false; Connections = null; Vallelia = null; OwnerCandidates.Clear(); PadCandidates.Clear(); Conversations.Clear(); Models.Clear(); PadTaskContexts.Clear(); PadTaskContexts.Add(SourcePadContext); _padTaskContext = SourcePadContext; _ownerCandidate = null; _padCandidate = null; _padConversation = null; _selectedModel = null; _ownerAccess = OwnerAccessOptions[0]; _padAccess = PadAccessOptions[0]; _peerAccess = PeerAccessOptions[0]; OwnerDiscoveryText = "尚未发现兼容 Owner producer，请点击发现。"; PadDiscoveryText = "尚未发现 Pad，请点击发现。"; Notice = ""; }
    /// <summary>
    /// Only fields that pass validation are stored, with network scope falling back to "lan"; the
    /// credential and API key are never part of a draft.
    /// </summary>
    private void SaveDraft() { if (CurrentAccount is { } account) _drafts[account.AccountId] = new(account.WeChatId, ValidId(PeerId) ? PeerId : "", SafeEndpoint(PeerEndpoint) ? PeerEndpoint : "", NetworkScopeOptions.Contains(NetworkScope) ? NetworkScope.Value : "lan", ValidId(SkillId) ? SkillId : "", ValidText(NavigationLabel, 128) ? NavigationLabel : ""); }
    /// <summary>
    /// A draft is restored only if its WeChatId still matches. For example, a draft saved under one
    /// WeChatId is dropped if the account now reports another.
    /// </summary>
    private void RestoreDraft() { var draft = CurrentAccount is { } account ? _drafts.GetValueOrDefault(account.AccountId) : null; if (draft?.WeChatId != CurrentAccount?.WeChatId) draft = null; _peerId = draft?.PeerId ?? ""; _endpoint = draft?.Endpoint ?? ""; _skillId = draft?.SkillId ?? ""; _navigationLabel = draft?.NavigationLabel ?? ""; _networkScope = NetworkScopeOptions.FirstOrDefault(x => x.Value == draft?.NetworkScope) ?? NetworkScopeOptions[0]; }
    /// <summary>
    /// Every real change bumps intent, drops the confirmation and model consent, and notifies;
    /// equal values change nothing.
    /// </summary>
    private void Edit<T>(ref T field, T value)
    { if (EqualityComparer<T>.Default.Equals(field, value)) return; field = value; _intent++; InvalidateConfirmation(); _valleliaConsent = false; Changed(); }
    private void InvalidateConfirmation() { _confirmation = null; _setupConsent = false; }
    /// <summary>
    /// Null, whitespace-only, too long, or containing any control character fails.
    /// </summary>
    private static bool ValidText(string? value, int max) => !string.IsNullOrWhiteSpace(value) && value.Length <= max && !value.Any(char.IsControl);
    private static bool ValidKey(string value) => value.Length == 0 || ValidText(value, 8192);
    /// <summary>
    /// Between 16 and 3072 characters, each an ASCII letter, a digit, '-', '.', '_' or '~'.
    /// </summary>
    private static bool ValidCredential(string value) => value.Length is >= 16 and <= 3072 && value.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_' or '~');
    private static bool SafeEndpoint(string value) => ValidText(value, 2048) && Uri.TryCreate(value, UriKind.Absolute, out var url) && url.Scheme == "https" && url.UserInfo.Length == 0 && url.AbsolutePath == "/a2a/inbound" && url.Query.Length == 0 && url.Fragment.Length == 0;
    /// <summary>
    /// Uses the protocol's Id check and treats InvalidDataException as invalid.
    /// </summary>
    private static bool ValidId(string value) { try { LcptPanelProtocol.Id(value); return true; } catch (InvalidDataException) { return false; } }
    /// <summary>
    /// An empty property name tells bindings that all properties may have changed.
    /// </summary>
    private void Changed() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(""));
    private bool Zh => language.StartsWith("zh", StringComparison.OrdinalIgnoreCase);
    private string T(string zh, string en) => Zh ? zh : en;
    /// <summary>
    /// The default task context; its null OwnerInstanceId means no owner instance is bound and no
    /// owner.delivery.prepare is allowed.
    /// </summary>
    private static readonly LcptPadTaskContext SourcePadContext = new(null, "关注聊天 / Source 回复（不绑定传输助手任务）");
    /// <summary>
    /// Snapshot taken by RunAsync; Current compares it with live values.
    /// </summary>
    private sealed record Context(long Generation, long ConnectionsEpoch, long PanelEpoch);
    /// <summary>
    /// StartedAt is a TimeProvider timestamp; Details is the text shown with the preview.
    /// </summary>
    private sealed record Confirmation(LcptConnectionPreview Preview, Context Context, long Intent, long StartedAt, string Details);
    /// <summary>
    /// Holds only non-secret form fields plus the WeChatId that RestoreDraft compares.
    /// </summary>
    private sealed record SafeDraft(string WeChatId, string PeerId, string Endpoint, string NetworkScope, string SkillId, string NavigationLabel);
}
