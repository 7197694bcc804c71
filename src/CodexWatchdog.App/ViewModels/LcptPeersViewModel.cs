/*
 * Drives a panel that reads one peer's native state through an injected client, previews one
 * chosen action and applies it only after explicit consent. Every asynchronous step runs through
 * RunAsync, which captures the current generation and session epoch; results that arrive after
 * either has moved on are dropped. Bumping _generation is how view changes, action changes and
 * deactivation cancel stale work and stored confirmations. The call order is: open, select or
 * refresh to load a view; PreviewAsync to re-read and store a Pending confirmation; then
 * ApplyAsync to re-read, re-validate and submit. Selections whose write outcome is unknown are
 * remembered, and only status, read and recover actions are allowed on them afterwards.
 */
using CodexWatchdog.App.Integrations;

namespace CodexWatchdog.App.ViewModels;

/// <summary>通用原生 peer 视图的 Avalonia 表现层状态；不拥有上下文、授权或远端副作用。</summary>
public sealed class LcptPeersViewModel : System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// Source of every read, preview and apply, and of the SessionEpoch that each operation, view
    /// and confirmation is checked against.
    /// </summary>
    private ILcptPeersClient _client;
    /// <summary>
    /// Measures the 120-second lifetime of a confirmation; defaults to the system clock.
    /// </summary>
    private readonly TimeProvider _clock;
    /// <summary>
    /// Selections whose last apply gave no confirmed result. Entries are added before the write is
    /// sent and removed only after a confirmed result, so a failed or abandoned write leaves the
    /// mark in place.
    /// </summary>
    private readonly HashSet<LcptPeerSelection> _uncertain = [];
    /// <summary>
    /// _accepting is false between QuiesceAsync and ResumeAccepting, and every entry point checks
    /// it. _busy is true while RunAsync runs. Both consent flags are reset whenever a preview is
    /// cleared.
    /// </summary>
    private bool _accepting = true, _busy, _consent, _sendConsent;
    /// <summary>
    /// _generation increases on every view invalidation or action change, and operations and
    /// pendings carry the value they started with. _viewEpoch is the session epoch that View was
    /// published under.
    /// </summary>
    private long _generation, _viewEpoch;
    /// <summary>
    /// A null value means the identity is not yet constrained; Bind adopts it from the first
    /// accepted view and enforces it on later views.
    /// </summary>
    private string? _owner, _account;
    /// <summary>
    /// Completion source of the operation in flight. Open and select wait on it before starting
    /// their own load.
    /// </summary>
    private TaskCompletionSource? _active;
    /// <summary>
    /// The one stored confirmation from the last successful preview; it is dropped on any
    /// invalidation.
    /// </summary>
    private Pending? _pending;
    private LcptPeerActionChoice? _action;

    /// <summary>
    /// Starts with no peers, the generic profile and an idle notice; nothing is read until an open
    /// call.
    /// </summary>
    public LcptPeersViewModel(ILcptPeersClient client, TimeProvider? clock = null)
    {
        _client = client;
        _clock = clock ?? TimeProvider.System;
        PeerIds = Array.Empty<string>();
        // Fixed profile list; SelectProfileAsync ignores anything outside it.
        Profiles = Array.AsReadOnly(new[] { "generic", "wla-minimal-ingress" });
        Actions = Array.AsReadOnly(new LcptPeerActionChoice[]
        {
            new(LcptPeerAction.Authorize, "确认本次交换授权（不创建 grant）"),
            new(LcptPeerAction.Prepare, "准备原生信息包"),
            new(LcptPeerAction.Enqueue, "将信息包加入原生队列"),
            new(LcptPeerAction.Send, "发送确切队列消息"),
            new(LcptPeerAction.Recover, "原生恢复（不重发）"),
            new(LcptPeerAction.Disable, "停用此 peer"),
            new(LcptPeerAction.Enable, "重新启用此 peer")
        });
        CurrentProfile = "generic";
        Notice = "尚未读取 peer；此页不会自动联网、授权或发送。";
        ProgressText = "";
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    /// <summary>由宿主视图订阅的连接设置显示请求。</summary>
    public event EventHandler? ConnectionsRequested;

    public IReadOnlyList<string> PeerIds { get; private set; }

    public IReadOnlyList<string> Profiles { get; }

    public IReadOnlyList<LcptPeerActionChoice> Actions { get; }

    public string? CurrentPeer { get; private set; }

    public string CurrentProfile { get; private set; }

    /// <summary>宿主原生视图上下文；操作结果生成、会话和上下文变化失效。</summary>
    public LcptPeerView? View { get; private set; }

    public bool IsBusy => _busy;

    /// <summary>
    /// False while an operation runs and also while quiesced, so the same guard blocks both cases.
    /// </summary>
    public bool IsNotBusy => _accepting && !_busy;

    /// <summary>只有当前页面快照对应本会话时才有授权意义。</summary>
    public bool HasView => View is not null && _viewEpoch == _client.SessionEpoch;

    public bool NeedsConnections { get; private set; }

    public string? Notice { get; private set; }

    public string? ProgressText { get; private set; }

    public string StateText => !HasView
        ? NeedsConnections ? "尚无可用的原生 peer。请前往连接设置。" : "尚未读取当前会话的原生 peer 状态。"
        : $"{View!.PeerState} · 传输 {View.TransportState} · profile {View.ProfileState}";

    public string SelectionText => !HasView
        ? ""
        : $"Owner：{View!.OwnerId}\n账号：{View.AccountId}\nPeer：{View.PeerId} · profile：{View.ProfileId}\nPeer revision：{View.PeerRevision} · 到期：{View.ExpiresAt:O}";

    public string CardText => !HasView
        ? ""
        : $"Agent：{View!.Card.AgentId} · Card revision：{View.Card.Revision}\n协议：{View.Card.ProtocolVersion} · 要求{(View.Card.RequirementsMet ? "已满足" : "未满足")}\nSkills：{string.Join(", ", View.Card.Skills)}\nRequired：{string.Join(", ", View.Card.RequiredSkills)}\nCard SHA-256：{View.Card.CardSha256}";

    public string PermissionText => HasView
        ? $"view={View!.Permissions.View} · manage={View.Permissions.Manage} · export={View.Permissions.Export} · send={View.Permissions.Send} · recover={View.Permissions.Recover}\n本次 authorized={View.Authorized}。false 不表示可以补授权；此页不创建或扩张 grants。"
        : "权限未核验；所有写入关闭。";

    public string PackageText => HasView && View!.Package is { } package
        ? $"Decision：{package.DecisionId}\nPackage：{package.PackageId} · Artifact count：{package.ArtifactCount}\nPackage SHA-256：{package.PackageSha256}\nContent SHA-256：{package.ContentSha256}"
        : "尚无原生信息包。";

    public string DispatchText => HasView && View!.Dispatch is { } dispatch
        ? $"Dispatch：{dispatch.DispatchId} · revision {dispatch.Revision} · {dispatch.State}\nMessage：{dispatch.MessageId} · queue position {dispatch.QueuePosition}\nMessage SHA-256：{dispatch.MessageSha256}\nReceipt：{dispatch.ReceiptId ?? "无"} · {dispatch.ReceiptState ?? "无"}\nCorrelation：{dispatch.CorrelationId ?? "无"}\nTask：{dispatch.TaskId ?? "无"} · 原生报告状态 {dispatch.TaskState ?? "无"}\nWLa assignment：无\nremote_completed=false；传输或回执 accepted 不代表远端完成。"
        : "尚无 dispatch。";

    /// <summary>
    /// QueueCount is the native total, which can exceed the number of rows carried in Queue.
    /// </summary>
    public string QueueText => !HasView
        ? "尚未读取队列。"
        : $"原生队列共 {View!.QueueCount} 项；仅显示前 {View.Queue.Count} 项。历史仅显示最近 {View.History.Count} 项。";

    public IReadOnlyList<string> QueueRows => HasView
        ? View!.Queue.Select(q => $"{q.State} · revision {q.Revision}\nDispatch：{q.DispatchId}\nMessage：{q.MessageId}\nPackage：{q.PackageId}").ToArray()
        : Array.Empty<string>();

    public IReadOnlyList<string> HistoryRows => HasView
        ? View!.History.Select(h => $"revision {h.Revision} · {h.Kind} · {h.State}").ToArray()
        : Array.Empty<string>();

    /// <summary>
    /// Changing the action bumps the generation, so a stored preview is dropped and the later
    /// results of any running operation are discarded.
    /// </summary>
    public LcptPeerActionChoice? SelectedAction
    {
        get => _action;
        set
        {
            if (Equals(_action, value))
            {
                return;
            }

            // Values that are not one of the predefined choices are ignored silently.
            if (value is not null && !Actions.Contains(value))
            {
                return;
            }

            _action = value;
            _generation++;
            ClearPreview();
            Changed();
        }
    }

    public bool Consent
    {
        get => _consent;
        set
        {
            // Consent only sticks while a valid preview exists; setting true without one stores
            // false.
            _consent = value && HasPreview;
            Changed();
        }
    }

    public bool SendConsent
    {
        get => _sendConsent;
        set
        {
            // Second consent, required only for a Send preview.
            _sendConsent = value && IsSendPreview;
            Changed();
        }
    }

    /// <summary>
    /// Re-validated on every read, so expiry or a context change turns it false without any event;
    /// ExpireConfirmation is what raises the notification.
    /// </summary>
    public bool HasPreview => _pending is { } pending && Valid(pending);

    public bool IsSendPreview => HasPreview && _pending!.Action == LcptPeerAction.Send;

    public bool CanPreview => IsNotBusy && HasView && _action is { } action && Allowed(View!, action.Action);

    /// <summary>
    /// A Send needs both Consent and SendConsent; every other action needs only Consent.
    /// </summary>
    public bool CanApply => IsNotBusy && HasPreview && Consent && (!IsSendPreview || SendConsent);

    public string ActionExplanation => _action?.Action switch
    {
        LcptPeerAction.Authorize => "仅确认当前 peer/profile 的短期原生授权证明；需已有 export 与 send 权限，不创建任何 grant。非 queued 的已有 dispatch 不得重新授权。",
        LcptPeerAction.Prepare => "仅使用后端已有的中性 Preparation 与确切权限准备信息包；没有信息包时才可操作。",
        LcptPeerAction.Enqueue => "仅将已有信息包加入原生队列；不会发送，也不创建第二条队列。",
        LcptPeerAction.Send => "仅发送当前 queued 消息。先预览并核对完整 ID 与哈希，再单独确认发送风险；不自动重试。",
        LcptPeerAction.Recover => "只调用原生恢复；需后端确认独占接管且旧 worker 已停止。恢复不重发，不保证结果变为成功。",
        LcptPeerAction.Enable => "只启用已停用且允许管理的 peer；不能逆转 revoked，也不授予交换权限。",
        LcptPeerAction.Disable => "只停用当前 peer，不影响其他 peer 或本地工作；原生后端使授权证明失效。",
        _ => "选择一个动作；每个动作都需要独立预览和明确同意。"
    };

    public string ActionAvailability
    {
        get
        {
            if (!HasView)
            {
                return "先读取原生状态。";
            }

            if (_action is null)
            {
                return "尚未选择动作。";
            }

            if (CanPreview)
            {
                return "当前快照允许预览；点击后仍重新核验原生权限、状态与版本。";
            }

            // Explains a refusal caused by an unconfirmed earlier write, as distinct from ordinary
            // permission or state rules.
            return _uncertain.Contains(View!.Selection)
                ? "上次写入结果未确认；只读核对或原生恢复，不要重发或重新授权。"
                : "当前权限、生命周期、profile、授权证明或队列状态不允许此动作。后端仍是最终权限依据。";
        }
    }

    public string ConfirmationSummary
    {
        get
        {
            if (!HasPreview)
            {
                return "";
            }

            // Built from the preview's own view rather than the current View, so the user confirms
            // exactly what will be submitted.
            Pending pending = _pending!;
            LcptPeerView view = pending.Preview.View;
            string package = view.Package is { } p
                ? $"Decision：{p.DecisionId}\nPackage：{p.PackageId}\nPackage SHA-256：{p.PackageSha256}\nContent SHA-256：{p.ContentSha256}"
                : "Package：无";
            string dispatch = view.Dispatch is { } d
                ? $"Dispatch：{d.DispatchId} · revision {d.Revision} · {d.State}\nMessage：{d.MessageId}\nMessage SHA-256：{d.MessageSha256}"
                : "Dispatch / Message：无";
            return $"动作：{LcptPeersActions.Code(pending.Action)}\nOwner：{view.OwnerId}\n账号：{view.AccountId}\nPeer：{view.PeerId}\nProfile：{view.ProfileId} · Peer revision：{view.PeerRevision}\nCard SHA-256：{view.Card.CardSha256}\nState SHA-256：{view.StateSha256}\n{package}\n{dispatch}\n单次确认，最多有效 120 秒；上下文、版本、动作或会话变化立即失效。";
        }
    }

    public string SendWarning =>
        "发送会将上述确切信息包交给该 peer。核对 Peer / Package / Dispatch / Message ID 与全部哈希。传输或回执 accepted 不代表远端完成；不确定结果不得重发或重新授权。";

    /// <summary>
    /// Reuses the last owner and account. When both are null, Bind adopts whichever identity the
    /// first view reports.
    /// </summary>
    public Task OpenAsync(CancellationToken ct = default) => OpenCoreAsync(_owner, _account, ct);

    /// <summary>
    /// Owner is left null, so it is adopted from the first bound view while the account is
    /// enforced.
    /// </summary>
    public Task OpenForAccountAsync(string accountId, CancellationToken ct = default)
    {
        try
        {
            LcptPanelProtocol.Id(accountId);
        }
        catch (InvalidDataException)
        {
            // Maps a malformed id to a panel error with a certain (not uncertain) outcome.
            throw new LcptPanelException("invalid_host_panel_request", false);
        }

        return OpenCoreAsync(null, accountId, ct);
    }

    public Task OpenAsync(string ownerId, string accountId, CancellationToken ct = default)
    {
        // Exceptions from these id checks propagate unchanged to the caller.
        LcptPanelProtocol.Id(ownerId);
        LcptPanelProtocol.Id(accountId);
        return OpenCoreAsync(ownerId, accountId, ct);
    }

    /// <summary>
    /// Deactivate clears the old context and bumps the generation before the new owner and account
    /// are recorded. The previous peer is captured first so it can be reselected if it is still
    /// listed. The profile is reset to generic.
    /// </summary>
    private async Task OpenCoreAsync(string? owner, string? account, CancellationToken ct)
    {
        if (!_accepting)
        {
            return;
        }

        string? previousPeer = CurrentPeer;
        Deactivate();
        _owner = owner;
        _account = account;
        long generation = _generation;
        if (_active is { } active)
        {
            // With a cancelled token this wait throws OperationCanceledException directly to the
            // caller, outside RunAsync's handling.
            await active.Task.WaitAsync(ct);
        }

        // Another invalidation during the wait means a newer request owns the panel, so this one
        // gives up.
        if (!_accepting || generation != _generation)
        {
            return;
        }

        await RunAsync(async op =>
        {
            LcptPeersOptions options = await _client.OptionsAsync(ct);
            if (!Current(op))
            {
                return;
            }

            PeerIds = Array.AsReadOnly(options.PeerIds.ToArray());
            // For example, a configured state with zero peer ids still counts as needing
            // connections.
            NeedsConnections = options.State == "unconfigured" || PeerIds.Count == 0;
            if (NeedsConnections)
            {
                Notice = "请前往连接设置配置真实通用 peer；仅 observe 权限不能交换或发送。";
                return;
            }

            // Example: previous "b" with list [a, b] keeps "b"; a null or unlisted previous peer
            // falls back to "a".
            CurrentPeer = PeerIds.Contains(previousPeer) ? previousPeer : PeerIds[0];
            await LoadAsync(op, CurrentPeer!, CurrentProfile);
        }, "正在读取原生 peer 目录与状态…", ct);
    }

    /// <summary>
    /// Peers not in the loaded directory are ignored rather than reported.
    /// </summary>
    public Task SelectPeerAsync(string? peer, CancellationToken ct = default) =>
        peer is not null && PeerIds.Contains(peer) ? SelectAsync(peer, CurrentProfile, ct) : Task.CompletedTask;

    public Task SelectProfileAsync(string? profile, CancellationToken ct = default) =>
        profile is not null && Profiles.Contains(profile) && CurrentPeer is not null
            ? SelectAsync(CurrentPeer, profile, ct)
            : Task.CompletedTask;

    /// <summary>
    /// Invalidates before reassigning peer and profile, so an old view is never shown under the new
    /// selection. The generation is captured after that bump.
    /// </summary>
    private async Task SelectAsync(string peer, string profile, CancellationToken ct)
    {
        if (!_accepting || (peer == CurrentPeer && profile == CurrentProfile))
        {
            return;
        }

        InvalidateView();
        CurrentPeer = peer;
        CurrentProfile = profile;
        long generation = _generation;
        Changed();
        if (_active is { } active)
        {
            await active.Task.WaitAsync(ct);
        }

        if (!_accepting || generation != _generation)
        {
            return;
        }

        await RunAsync(op => LoadAsync(op, peer, profile), "正在核验所选 peer…", ct);
    }

    public Task RefreshAsync(CancellationToken ct = default)
    {
        // While busy this returns at once rather than queuing a refresh.
        if (!IsNotBusy || CurrentPeer is not { } peer)
        {
            return Task.CompletedTask;
        }

        string profile = CurrentProfile;
        InvalidateView();
        return RunAsync(op => LoadAsync(op, peer, profile), "正在重新读取原生状态；不会重发…", ct);
    }

    private async Task LoadAsync(Operation op, string peer, string profile)
    {
        // Bind may throw identity_mismatch or authorization_missing; RunAsync turns either into a
        // cleared view and a notice.
        LcptPeerView view = await _client.ReadAsync(peer, profile, op.Token);
        if (!Current(op))
        {
            return;
        }

        Bind(view, peer, profile);
        Publish(view, op.Epoch);
        Notice = _uncertain.Contains(view.Selection)
            ? "上次写入结果未确认：请只读核对或使用原生恢复，不要重发或重新授权。"
            : "仅显示原生元数据；没有自动授权、入队或发送。";
    }

    /// <summary>
    /// Re-reads before previewing, then checks that both the fresh read and the preview match the
    /// earlier snapshot and still allow the action. A mismatch on the read only updates the notice;
    /// a mismatch on the preview is treated as a stale snapshot error.
    /// </summary>
    public Task PreviewAsync(CancellationToken ct = default)
    {
        if (!CanPreview || View is not { } before || _action is not { } action)
        {
            return Task.CompletedTask;
        }

        ClearPreview();
        return RunAsync(async op =>
        {
            LcptPeerView fresh = await _client.ReadAsync(before.PeerId, before.ProfileId, ct);
            if (!Current(op))
            {
                return;
            }

            Bind(fresh, before.PeerId, before.ProfileId);
            Publish(fresh, op.Epoch);
            if (!LcptPeersClient.SameIntent(before, fresh) || !Allowed(fresh, action.Action))
            {
                Notice = "原生权限、状态或版本已变化；已更新状态，请重新核对后预览。";
                return;
            }

            // Taken before the preview call, so the 120-second window also covers the preview's
            // latency.
            long started = _clock.GetTimestamp();
            LcptPeerPreview preview = await _client.PreviewAsync(action.Action, fresh, ct);
            if (!Current(op))
            {
                return;
            }

            Bind(preview.View, before.PeerId, before.ProfileId);
            if (!LcptPeersClient.SameIntent(fresh, preview.View) || !Allowed(preview.View, action.Action))
            {
                throw new LcptPanelException("stale_snapshot", false);
            }

            Publish(preview.View, op.Epoch);
            // The confirmation records this operation's generation and epoch, which ValidContext
            // later compares with the current ones.
            _pending = new Pending(action.Action, preview, preview.View.Selection, op.Generation, op.Epoch, started);
            Notice = "预览已返回，尚未执行；请核对下方唯一确认摘要。";
        }, "正在重新核验并预览；尚未执行…", ct);
    }

    public Task ApplyAsync(CancellationToken ct = default)
    {
        if (!CanApply)
        {
            // Drops an invalid confirmation and raises notifications so the UI reflects why apply
            // did nothing.
            ExpireConfirmation();
            return Task.CompletedTask;
        }

        // Taking the pending atomically means one confirmation can be applied only once, and
        // consent must be given again for the next one.
        Pending? pending = Interlocked.Exchange(ref _pending, null);
        if (pending is null)
        {
            return Task.CompletedTask;
        }

        _consent = _sendConsent = false;
        return RunAsync(async op =>
        {
            LcptPeerView before = pending.Preview.View;
            LcptPeerView current = await _client.ReadAsync(before.PeerId, before.ProfileId, ct);
            if (!Current(op))
            {
                return;
            }

            Bind(current, before.PeerId, before.ProfileId);
            Publish(current, op.Epoch);
            // ValidContext re-checks the timer, so a confirmation that expires during this read is
            // not applied.
            if (!ValidContext(pending) || !LcptPeersClient.SameIntent(before, current) || !Allowed(current, pending.Action))
            {
                Notice = "上下文、权限、版本或确认有效期已变化；未执行，请重新预览。";
                return;
            }

            // The selection is marked before the call. A later success clears the mark only if
            // this call set it, or if the action is Recover; an existing mark otherwise survives.
            bool alreadyUncertain = _uncertain.Contains(pending.Context);
            _uncertain.Add(pending.Context);
            // Hiding the view during the write makes HasView false, which blocks any new preview
            // until a result is bound.
            View = null;
            Changed();
            try
            {
                LcptPeerView result = await _client.ApplyAsync(pending.Action, pending.Preview, ct);
                // An abandoned result returns here and leaves the uncertain mark set.
                if (!Current(op))
                {
                    return;
                }

                Bind(result, before.PeerId, before.ProfileId);
                // A result for a different selection is treated as an uncertain outcome, so the
                // mark stays.
                if (result.Selection != pending.Context)
                {
                    throw new LcptPanelException("host_invalid_response", true);
                }

                if (!alreadyUncertain || pending.Action == LcptPeerAction.Recover)
                {
                    _uncertain.Remove(pending.Context);
                }

                Publish(result, op.Epoch);
                Notice = pending.Action == LcptPeerAction.Recover
                    ? "原生恢复调用已返回；未重发。请查看原生队列与证据，结果仍可能 uncertain。"
                    : "原生操作已返回；未自动执行下一步，传输或回执 accepted 不代表远端完成。";
            }
            catch (Exception ex) when (ex is LcptPanelException or OperationCanceledException)
            {
                // Handled here so that RunAsync's generic notice does not replace the
                // uncertain-write notice; stale operations change nothing.
                if (op.Generation == _generation)
                {
                    View = null;
                    Notice = "写入结果未确认。请先读取原生状态或恢复，不要重发或重新授权。";
                }
            }
        }, "正在重新核验并提交这一次确认；不会自动重试…", ct);
    }

    /// <summary>
    /// On an uncertain selection only status, read and recover remain allowed, even if the action
    /// rules would otherwise permit more.
    /// </summary>
    private bool Allowed(LcptPeerView view, LcptPeerAction action) =>
        LcptPeersActions.CanPreview(view, action) &&
        (!_uncertain.Contains(view.Selection) ||
            action is LcptPeerAction.Status or LcptPeerAction.Read or LcptPeerAction.Recover);

    /// <summary>
    /// Adds to ValidContext a check that the current View still matches the preview's snapshot and
    /// still allows the action.
    /// </summary>
    private bool Valid(Pending pending) =>
        ValidContext(pending) &&
        View is { } view &&
        LcptPeersClient.SameIntent(view, pending.Preview.View) &&
        Allowed(view, pending.Action);

    /// <summary>
    /// Example: a preview started at time t is still valid at t+119s and invalid at t+121s,
    /// whatever else matches.
    /// </summary>
    private bool ValidContext(Pending pending) =>
        _accepting &&
        pending.Generation == _generation &&
        pending.Epoch == _client.SessionEpoch &&
        _viewEpoch == pending.Epoch &&
        pending.Context.OwnerId == _owner &&
        pending.Context.AccountId == _account &&
        pending.Context.PeerId == CurrentPeer &&
        pending.Context.ProfileId == CurrentProfile &&
        _action?.Action == pending.Action &&
        _clock.GetElapsedTime(pending.StartedAt) < TimeSpan.FromSeconds(120);

    /// <summary>
    /// Null owner or account skips that check and is then adopted. The throw happens before
    /// adoption, so a mismatching view never sets the identity.
    /// </summary>
    private void Bind(LcptPeerView view, string peer, string profile)
    {
        if (view.PeerId != peer || view.ProfileId != profile ||
            (_owner is not null && view.OwnerId != _owner) ||
            (_account is not null && view.AccountId != _account))
        {
            throw new LcptPanelException("identity_mismatch", false);
        }

        if (!view.Permissions.View)
        {
            throw new LcptPanelException("authorization_missing", false);
        }

        _owner ??= view.OwnerId;
        _account ??= view.AccountId;
    }

    /// <summary>
    /// Records the epoch with the view so HasView can detect a later session change.
    /// </summary>
    private void Publish(LcptPeerView view, long epoch)
    {
        View = view;
        _viewEpoch = epoch;
        NeedsConnections = false;
    }

    /// <summary>
    /// Drops a confirmation that no longer validates and a view from an earlier session epoch, then
    /// notifies once.
    /// </summary>
    public void ExpireConfirmation()
    {
        if (_pending is { } pending && !Valid(pending))
        {
            ClearPreview();
            Notice = "确认已失效；需要重新读取和预览。";
        }

        if (View is not null && _viewEpoch != _client.SessionEpoch)
        {
            InvalidateView();
            Notice = "原生会话已变化，请重新读取。";
        }

        Changed();
    }

    public void RequestConnections()
    {
        // Deactivate resets NeedsConnections, so the value is saved and restored around it.
        bool needsConnections = NeedsConnections;
        Deactivate();
        NeedsConnections = needsConnections;
        if (needsConnections)
        {
            Notice = "原生 peer 尚未配置；请前往连接设置，未伪造连接或交换权限。";
        }

        Changed();
        ConnectionsRequested?.Invoke(this, EventArgs.Empty);
    }

    private void ClearPreview()
    {
        Interlocked.Exchange(ref _pending, null);
        _consent = _sendConsent = false;
    }

    private void InvalidateView()
    {
        // Bumping the generation makes the results of any in-flight operation discarded by
        // Current.
        _generation++;
        ClearPreview();
        View = null;
        Changed();
    }

    /// <summary>
    /// Clears the whole context, including the owner and account identity, so the next open starts
    /// unconstrained unless ids are passed.
    /// </summary>
    public void Deactivate()
    {
        InvalidateView();
        PeerIds = Array.Empty<string>();
        CurrentPeer = null;
        CurrentProfile = "generic";
        _owner = _account = null;
        NeedsConnections = false;
        Notice = "已清除当前上下文与确认；重新打开后读取原生状态。";
        Changed();
    }

    /// <summary>
    /// An operation's result is used only if nothing invalidated it, the session did not change,
    /// the panel still accepts work and its token was not cancelled.
    /// </summary>
    private bool Current(Operation op) =>
        _accepting && op.Generation == _generation && op.Epoch == _client.SessionEpoch &&
        !op.Token.IsCancellationRequested;

    /// <summary>
    /// Runs one operation at a time; a call made while busy is ignored. Only panel and cancellation
    /// exceptions are caught, and any other exception propagates after the finally block.
    /// </summary>
    private async Task RunAsync(Func<Operation, Task> action, string progress, CancellationToken ct)
    {
        if (!IsNotBusy)
        {
            return;
        }

        Operation op = new(_generation, _client.SessionEpoch, ct);
        // Asynchronous continuations keep waiters on _active from running inline inside the
        // finally block below.
        TaskCompletionSource finished = new(TaskCreationOptions.RunContinuationsAsynchronously);
        _active = finished;
        _busy = true;
        ProgressText = progress;
        Notice = "";
        Changed();
        try
        {
            await action(op);
        }
        catch (Exception ex) when (ex is LcptPanelException or OperationCanceledException)
        {
            // Errors from superseded operations are dropped silently, so they cannot clear a newer
            // view.
            if (op.Generation == _generation)
            {
                View = null;
                ClearPreview();
                LcptPanelException? failure = ex as LcptPanelException;
                // Both reason codes are treated as missing configuration and route the user to the
                // connection settings.
                bool unconfigured = failure?.Reason is "unconfigured" or "configuration_required";
                if (unconfigured)
                {
                    NeedsConnections = true;
                }

                if (failure is { OutcomeUncertain: true })
                {
                    Notice = "结果未确认；请先只读核对，不要重发或重新授权。";
                }
                else if (unconfigured)
                {
                    Notice = "原生 peer 未配置；请前往连接设置，不能在此伪造连接或权限。";
                }
                else
                {
                    Notice = failure?.Reason is "identity_mismatch" or "session_changed" or "stale_snapshot"
                        ? "账号、peer、版本或会话不匹配或已变化；旧结果与确认已丢弃，请在连接设置重选账号后读取。"
                        : "原生状态未能核验，写入已关闭；没有自动重试或显示私有错误详情。";
                }
            }
        }
        finally
        {
            // The busy flag and _active are released even on failure, then waiters are woken.
            _busy = false;
            ProgressText = "";
            _active = null;
            finished.TrySetResult();
            Changed();
        }
    }

    /// <summary>
    /// Stops new work, clears the context, and waits for the in-flight operation; that operation's
    /// results then fail Current and are dropped.
    /// </summary>
    public async Task QuiesceAsync(CancellationToken ct = default)
    {
        _accepting = false;
        Deactivate();
        if (_active is { } active)
        {
            await active.Task.WaitAsync(ct);
        }
    }

    /// <summary>
    /// Only re-enables entry points; nothing is reloaded until an open call.
    /// </summary>
    public void ResumeAccepting()
    {
        _accepting = true;
        Changed();
    }

    /// <summary>
    /// An empty property name tells bindings that every property may have changed.
    /// </summary>
    private void Changed() =>
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(""));

    /// <summary>
    /// Snapshot of the generation, session epoch and token that an operation started under.
    /// </summary>
    private sealed record Operation(long Generation, long Epoch, CancellationToken Token);

    /// <summary>
    /// A stored confirmation: the previewed action and result, the selection it applies to, and the
    /// generation, epoch and timestamp it was made under.
    /// </summary>
    private sealed record Pending(
        LcptPeerAction Action,
        LcptPeerPreview Preview,
        LcptPeerSelection Context,
        long Generation,
        long Epoch,
        long StartedAt);
}
