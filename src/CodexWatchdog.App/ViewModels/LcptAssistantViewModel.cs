/*
 * Holds the state behind a panel that reads an owner's inbox and tasks and steps a work item for a
 * chosen target through staged calls, ending in a one-time send, all through ILcptAssistantClient.
 * Each public operation checks a Can… gate, captures the current selection and snapshot ticket,
 * then runs through RunAsync. RunAsync allows one call at a time and drops any result once the
 * generation counter, session epoch, page activity or accepting flag has moved. Every response is
 * checked with Bind and applied by ApplyOwner or ApplyWork, which refresh tickets, fact lists,
 * verification and hold state. Private text lives under a timed lease and is wiped by
 * InvalidateContext, which selection changes, deactivation and session changes all call.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text;
using System.Text.Json.Serialization;
using CodexWatchdog.App.Integrations;

namespace CodexWatchdog.App.ViewModels;

/// <summary>Native LCpt panel state. Private text is cleared on purpose-specific leases and always on session changes.</summary>
public sealed class LcptAssistantViewModel : INotifyPropertyChanged
{
    private readonly ILcptAssistantClient _client;
    private readonly TimeProvider _time;
    private bool _busy, _pageActive;
    private bool _accepting = true;
    /// <summary>
    /// _generation is incremented by InvalidateContext, so Current ignores in-flight operations
    /// that captured an older value. _epoch mirrors the client's SessionEpoch as of the last open
    /// or session reset. The *At fields are TimeProvider timestamps whose age AgeMs measures for
    /// ticket, lease and verification windows.
    /// </summary>
    private long _generation, _epoch, _ownerAt, _workAt, _privateAt, _verifiedAt;
    /// <summary>
    /// Length of the current private lease: 30000 for inbox originals, the host-supplied 1–30000
    /// for drafts, and 0 once cleared.
    /// </summary>
    private int _leaseMs;
    /// <summary>
    /// Offset of the next inbox page as reported by the last page; null disables
    /// ReadInboxPageAsync(next: true).
    /// </summary>
    private int? _next;
    /// <summary>
    /// Tickets are the SnapshotId of the last applied owner or work view, and each stage call
    /// consumes one, so one snapshot backs at most one mutation. _privateKind is empty when nothing
    /// private is shown, otherwise "inbox" or "draft".
    /// </summary>
    private string? _ownerTicket, _workTicket, _privateText = "", _editText = "", _privateKind = "";
    private bool _authorizationConsent, _finalSendConsent;
    private LcptOwnerOption? _owner;
    private LcptWorkOption? _work;
    private string? _target;
    private LcptOwnerInboxItem? _inboxItem;
    private LcptWorkMetadata? _privateWork;
    private LcptOwnerTaskView? _privateOwner;
    /// <summary>
    /// Target and device records from the last successful Verify step; FreshVerification compares
    /// them with the current view.
    /// </summary>
    private (LcptWorkTarget Target, LcptWorkDevice Device)? _verified;
    /// <summary>
    /// Frozen view and summary from PreviewSendAsync; the send gate needs it to still match the
    /// current state.
    /// </summary>
    private FinalTicket? _final;
    private string _ownerAvailability = "尚未读取 FileHelper 账号。";
    private string _workAvailability = "尚未读取 Pad Work；收件箱不依赖 Pad。";
    /// <summary>
    /// Work/target pairs whose delivery is in progress or unconfirmed; while a pair is held only
    /// Status and Reconcile may run. Only a readback_confirmed receipt in ApplyWork removes an
    /// entry, and neither InvalidateContext nor OpenAsync clears the set.
    /// </summary>
    private readonly HashSet<(string WorkId, string TargetId)> _holds = [];
    /// <summary>
    /// RecordSha256 of each action a send was started for, added before the call; the Send gate
    /// rejects any action listed here, even if its earlier send failed.
    /// </summary>
    private readonly HashSet<string> _sendAttempts = new(StringComparer.Ordinal);
    /// <summary>
    /// Completion source of the operation currently inside RunAsync, awaited by QuiesceAsync; null
    /// when idle.
    /// </summary>
    private TaskCompletionSource? _active;

    public ObservableCollection<LcptOwnerOption> Owners { get; } = [];
    public ObservableCollection<LcptWorkOption> Works { get; } = [];
    public ObservableCollection<string> Targets { get; } = [];
    public ObservableCollection<LcptOwnerInboxItem> Inbox { get; } = [];
    public ObservableCollection<LcptAssistantFact> OwnerFacts { get; } = [];
    public ObservableCollection<LcptAssistantFact> WorkFacts { get; } = [];
    public string Notice { get; private set; } = "";
    public string InboxPageText { get; private set; } = "尚未读取；未知不表示没有记录。";

    public LcptAssistantViewModel(ILcptAssistantClient client, TimeProvider? timeProvider = null)
    { _client = client; _time = timeProvider ?? TimeProvider.System; _epoch = client.SessionEpoch; }

    public event PropertyChangedEventHandler? PropertyChanged;
    public event EventHandler? ConnectionsRequested;
    public LcptOwnerTaskView? OwnerTasks { get; private set; }
    public LcptWorkMetadata? Work { get; private set; }
    public LcptOwnerOption? SelectedOwner => _owner;

    public LcptWorkOption? SelectedWork
    {
        get => _work;
        set
        {
            // Reselecting the same item, or picking one not in Works, is ignored; null is accepted
            // and clears the selection.
            if (ReferenceEquals(value, _work) || value is not null && !Works.Contains(value)) return;
            // Switching work invalidates tickets, private text and confirmations and bumps the
            // generation, so a reply for the old work is discarded. The target is cleared because
            // target lists belong to a work.
            InvalidateContext(); _work = value; _target = null; Work = null; WorkFacts.Clear(); Targets.Clear();
            if (value is not null) foreach (var target in value.TargetIds) Targets.Add(target);
            Changed();
        }
    }

    public string? SelectedTarget
    {
        get => _target;
        set
        {
            // Only targets listed for the selected work are accepted; the work view is dropped
            // because it was read for the old target.
            if (value == _target || value is not null && !Targets.Contains(value)) return;
            InvalidateContext(); _target = value; Work = null; WorkFacts.Clear(); Changed();
        }
    }

    public LcptOwnerInboxItem? SelectedInbox
    {
        get => _inboxItem;
        set
        {
            // A different inbox item drops any shown original, since that original belongs to the
            // previous item; membership in Inbox is not checked here.
            if (ReferenceEquals(value, _inboxItem)) return;
            InvalidateContext(); _inboxItem = value; Changed();
        }
    }

    public bool IsPageActive => _pageActive;
    public bool IsBusy => _busy;
    /// <summary>
    /// OpenAsync needs only idle and accepting. IsNotBusy, the base of most other gates, also needs
    /// an active page and an unchanged session epoch.
    /// </summary>
    public bool CanOpen => !_busy && _accepting;
    public bool IsNotBusy => !_busy && _accepting && _pageActive && _epoch == _client.SessionEpoch;
    public bool CanReadInbox => IsNotBusy && _owner is not null;
    public bool CanReadInboxOriginal => CanReadInbox && _inboxItem is not null;
    public bool CanReadWork => IsNotBusy && _work is not null && _target is not null;
    public bool CanOpenConnections => ConnectionsRequested is not null;
    /// <summary>
    /// Before any task view exists, shows the availability text set by OpenAsync or by a
    /// configuration error.
    /// </summary>
    public string OwnerStateText => OwnerTasks is null
        ? _ownerAvailability
        : !OwnerTasks.PadConfigured
            ? "FileHelper 收件箱和任务可独立使用；尚未配置 Pad，不阻止接收和处理任务。"
            : "FileHelper 任务已读取；Pad 配置不代替审阅和发送授权。";

    public string WorkStateText => Work is null
        ? _workAvailability
        : Work.ProviderAvailable
            ? "已读取原生 Work 元数据；读取不生成内容、不授予权限，也不发送。"
            : "原生模型当前不可用；可查看已有记录。请在连接与维护中完成真实模型配置和原有授权。";

    public string TargetStateText => FreshVerification
        ? "当前目标已由本页单独核对（30 秒内）；绑定变化后须重新核对。"
        : "授权和最终发送前须单独核对当前 Pad 目标。";

    /// <summary>
    /// Labels each of the eight permission flags of the current work view as available or missing;
    /// nothing is inferred while no view is loaded.
    /// </summary>
    public string PermissionText => Work is null
        ? "尚未读取原生授权；不会从账号配置推断权限。"
        : "独立原生授权：" + string.Join("；", new[]{("查看", Work.Permissions.View),("分析", Work.Permissions.Analyze),("生成", Work.Permissions.Generate),("审阅", Work.Permissions.Review),("准备送达", Work.Permissions.Prepare),("发送", Work.Permissions.Send),("独立回读", Work.Permissions.Readback),("私密编辑", Work.Permissions.Edit)}.Select(x=>x.Item1+(x.Item2?"可用":"缺少"))) + "。缺少的授权须在原生配置端处理；后端仍执行最终校验。";

    /// <summary>
    /// The guarded authorized arm must stay above the plain one so that a held pair gets the
    /// unconfirmed message; unlisted states fall to the last arm.
    /// </summary>
    public string ReceiptText => Work?.Records.Receipt is not { } receipt ? "尚无送达记录，不能视为已发送。" : receipt.State switch
    {
        "readback_confirmed" => "发送成功 · 原生独立回读已匹配。",
        "authorized" when Held => "该操作结果曾未确认；即使记录仍为已授权，也不会再次发送或授权。请读取状态并核对证据。",
        "authorized" => "指令已授权，尚未发送；仍需单独的最终确认。",
        "transport_accepted" => "传输已接受，尚未证实送达；需要独立回读核对，不会重发。",
        "dispatching" or "routed" or "target_locked" or "uncertain" => "执行或送达结果待核对；仅可读取状态／核对证据，不能重发或重新授权。",
        "owner_resolved" => "Owner 已处理不确定结果，不等同于独立回读确认送达；不会重新发送。",
        "rejected" => "已拒绝，不会发送。", "expired" => "指令已过期，不会发送。", "target_mismatch" => "目标不匹配，未确认送达。", "failed_safe" => "执行已安全阻止；不自动重试。",
        _ => "送达状态未知，请读取原生记录。"
    };

    /// <summary>
    /// Private properties return empty as soon as PrivateAlive lapses, even before
    /// EnforcePrivateLease clears the fields; JsonIgnore keeps them out of JSON serialization.
    /// </summary>
    [JsonIgnore] public string PrivateText => PrivateAlive ? _privateText : "";
    [JsonIgnore] public string EditText
    {
        get => PrivateAlive && _privateKind == "draft" ? _editText : "";
        // Writes are dropped unless a draft lease is live; the lease is enforced first so an edit
        // cannot land on expired text.
        set { EnforcePrivateLease(); if (!PrivateAlive || _privateKind != "draft") return; _editText = value ?? ""; Changed(); }
    }
    public bool HasPrivateContent => PrivateAlive;
    public bool IsDraftPrivate => PrivateAlive && _privateKind == "draft";
    public string PrivateCaption => _privateKind == "inbox" ? "FileHelper 原文 · 仅当前页面短时显示" : "私密草稿 · 原文与编辑区在租期结束时同时清除";
    /// <summary>
    /// Remaining lease time: a 30000 ms lease started 12000 ms ago leaves 18000, and the result is
    /// clamped at 0.
    /// </summary>
    public double PrivateLeaseRemainingMilliseconds => PrivateAlive ? Math.Max(0, _leaseMs - AgeMs(_privateAt)) : 0;
    public string EditValidationText
    {
        get
        {
            if (!IsDraftPrivate) return "";
            try
            {
                // The encoder is created with throwOnInvalidBytes, so unpaired surrogates raise
                // EncoderFallbackException, which the catch reports, instead of being replaced. A
                // three-byte character such as 中 counts as 3 toward the limit.
                var bytes = new UTF8Encoding(false, true).GetByteCount(_editText);
                return LcptAssistantProtocol.ValidEdit(_editText) ? $"{bytes} / 512 UTF-8 字节；替代稿仍须重新批准。" : "请输入 1–512 UTF-8 字节；仅允许换行、回车和制表控制字符。";
            }
            catch (EncoderFallbackException) { return "文字包含无效 Unicode，请修正后保存。"; }
        }
    }
    /// <summary>
    /// Plain flag; ConsumeWorkTicket and every context invalidation reset it, so consent must be
    /// given again for each authorize attempt.
    /// </summary>
    public bool AuthorizationConsent { get => _authorizationConsent; set { _authorizationConsent = value; Changed(); } }
    /// <summary>
    /// Consent can only become true while a final confirmation is live; setting it at any other
    /// time stores false.
    /// </summary>
    public bool FinalSendConsent { get => _finalSendConsent; set { _finalSendConsent = value && FinalLive; Changed(); } }
    public bool HasFinalConfirmation => FinalLive;
    public string FinalSummary => FinalLive ? _final!.Summary : "";

    /// <summary>
    /// Owner gates share CanOwnerStage and the work gates below share CanWorkStage; edit, authorize
    /// and send add their own extra conditions.
    /// </summary>
    public bool CanOwnerIngest => CanOwnerStage(LcptOwnerTaskStage.Ingest);
    public bool CanOwnerSettle => CanOwnerStage(LcptOwnerTaskStage.Settle);
    public bool CanOwnerContext => CanOwnerStage(LcptOwnerTaskStage.Context);
    public bool CanOwnerRequest => CanOwnerStage(LcptOwnerTaskStage.Request);
    public bool CanOwnerGenerate => CanOwnerStage(LcptOwnerTaskStage.Generate);
    public bool CanIngest => CanWorkStage(LcptWorkStage.Ingest);
    public bool CanSettle => CanWorkStage(LcptWorkStage.Settle);
    public bool CanContext => CanWorkStage(LcptWorkStage.Context);
    public bool CanRequest => CanWorkStage(LcptWorkStage.Request);
    public bool CanGenerate => CanWorkStage(LcptWorkStage.Generate);
    public bool CanDraft => CanWorkStage(LcptWorkStage.Draft);
    public bool CanReadPrivate => CanWorkStage(LcptWorkStage.Private);
    /// <summary>
    /// Saving needs a live draft lease and text that passes ValidEdit, on top of the Edit stage
    /// gate.
    /// </summary>
    public bool CanSaveEdit => CanWorkStage(LcptWorkStage.Edit) && IsDraftPrivate && LcptAssistantProtocol.ValidEdit(_editText);
    public bool CanEditPrivate => CanWorkStage(LcptWorkStage.Edit) && IsDraftPrivate;
    public bool CanApprove => CanWorkStage(LcptWorkStage.Approve);
    public bool CanReject => CanWorkStage(LcptWorkStage.Reject);
    public bool CanVerify => CanWorkStage(LcptWorkStage.Verify);
    public bool CanAuthorize => _authorizationConsent && CanWorkStage(LcptWorkStage.Authorize);
    public bool CanPreviewSend => CanWorkStage(LcptWorkStage.Send);
    /// <summary>
    /// Sending needs explicit consent, a live final ticket from PreviewSendAsync and the same
    /// conditions that allowed the preview.
    /// </summary>
    public bool CanSend => _finalSendConsent && FinalLive && CanPreviewSend;
    public bool CanStatus => CanWorkStage(LcptWorkStage.Status);
    public bool CanReconcile => CanWorkStage(LcptWorkStage.Reconcile);

    public Task OpenAsync(CancellationToken ct = default)
    {
        // Opening resets every selection and list, resyncs the epoch and marks the page active
        // before RunAsync, which would otherwise refuse to start because IsNotBusy requires an
        // active page.
        if (!_accepting || _busy) return Task.CompletedTask;
        InvalidateContext(); _epoch = _client.SessionEpoch; _pageActive = true;
        _owner = null; _inboxItem = null; _work = null; _target = null; OwnerTasks = null; Work = null;
        Owners.Clear(); Works.Clear(); Targets.Clear(); Inbox.Clear(); OwnerFacts.Clear(); WorkFacts.Clear(); _next = null;
        return RunAsync(async (g, epoch, token) =>
        {
            // Owner loading and work loading sit in separate try blocks, so a panel error while
            // reading owners becomes the owner availability text and the work list is still read.
            // Exceptions of other types escape to RunAsync.
            try
            {
                var owners = await _client.ReadOwnerOptionsAsync(token);
                if (!Current(g, epoch)) return;
                foreach (var item in owners.Items) Owners.Add(item);
                // The first owner is selected automatically; its first inbox page is loaded before
                // its task view.
                _owner = Owners.FirstOrDefault(); _ownerAvailability = Owners.Count == 0 ? "没有已授权的 FileHelper 入口；请前往连接与维护完成原生登录、实例及收件箱读取配置。" : "已读取 FileHelper 入口。";
                if (_owner is not null) { await LoadInboxAsync(0, g, epoch, token); if (Current(g, epoch)) await LoadOwnerAsync(g, epoch, token); }
            }
            catch (LcptPanelException error) { if (Current(g, epoch)) _ownerAvailability = ConfigurationText(error); }
            // Stops here if the context moved during the owner phase, before starting the work
            // read.
            if (!Current(g, epoch)) return;
            try
            {
                var works = await _client.ReadWorkOptionsAsync(token);
                if (!Current(g, epoch)) return;
                foreach (var item in works.Items) Works.Add(item);
                _workAvailability = Works.Count == 0 ? "尚无已授权的 Pad Work。收件箱不受影响；需要发送时，请前往连接与维护配置 Pad、目标及原生授权。" : "请选择工作并明确选择目标，然后读取状态。";
            }
            catch (LcptPanelException error) { if (Current(g, epoch)) _workAvailability = ConfigurationText(error); }
        }, ct);
    }

    public Task SelectOwnerAsync(LcptOwnerOption owner, CancellationToken ct = default)
    {
        // Only an owner from Owners that differs from the current one is accepted. Switching
        // clears the inbox and tasks, and also the work selection and its target.
        if (!IsNotBusy || owner is null || !Owners.Contains(owner) || ReferenceEquals(owner, _owner)) return Task.CompletedTask;
        InvalidateContext(); _owner = owner; _inboxItem = null; Inbox.Clear(); OwnerTasks = null; OwnerFacts.Clear(); _next = null;
        _work = null; _target = null; Work = null; Targets.Clear(); WorkFacts.Clear();
        return RunAsync(async (g, e, token) => { await LoadInboxAsync(0, g, e, token); if (Current(g, e)) await LoadOwnerAsync(g, e, token); }, ct);
    }

    public Task ReadInboxPageAsync(bool next = false, CancellationToken ct = default)
    {
        EnforcePrivateLease();
        // A next-page request needs an offset from the previous page. Showing any page drops a
        // shown original and the final confirmation.
        if (!CanReadInbox || next && !_next.HasValue) return Task.CompletedTask;
        ClearPrivate(); CancelFinal();
        // next=false restarts from offset 0.
        var offset = next ? _next!.Value : 0;
        return RunAsync((g, e, token) => LoadInboxAsync(offset, g, e, token), ct);
    }

    private async Task LoadInboxAsync(int offset, long generation, long epoch, CancellationToken ct)
    {
        var owner = _owner!;
        // Pages are fixed at 20 items.
        var page = await _client.ListInboxAsync(owner.AccountId, owner.InstanceId, offset, 20, ct);
        // Besides the generation check, the page is ignored if the owner changed during the call.
        if (!Current(generation, epoch) || _owner != owner) return;
        // The page must echo the requested account, instance and offset; otherwise Bind throws and
        // RunAsync reports the error instead of showing a mismatched page.
        Bind(page.AccountId == owner.AccountId && page.InstanceId == owner.InstanceId && page.Offset == offset);
        _inboxItem = null; Inbox.Clear();
        foreach (var item in page.Items) Inbox.Add(item);
        _next = page.NextOffset;
        InboxPageText = page.Total == 0 ? "本实例当前没有收件记录。" : $"本页 {page.Items.Count} 条 / 共 {page.Total} 条；原始发生时间排序，采集变化可能改变分页。";
    }

    public Task ReadOwnerTasksAsync(CancellationToken ct = default)
    {
        EnforcePrivateLease();
        if (!CanReadInbox) return Task.CompletedTask;
        CancelFinal();
        return RunAsync((g, e, token) => LoadOwnerAsync(g, e, token), ct);
    }

    private async Task LoadOwnerAsync(long generation, long epoch, CancellationToken ct)
    {
        // The timestamp is taken before the call, so ticket age counts from the request, not from
        // the reply.
        var owner = _owner!; var started = _time.GetTimestamp();
        var value = await _client.ReadOwnerTasksAsync(owner.AccountId, owner.InstanceId, ct);
        if (Current(generation, epoch) && _owner == owner) ApplyOwner(value, started);
    }

    public Task ReadInboxOriginalAsync(CancellationToken ct = default)
    {
        EnforcePrivateLease();
        if (!CanReadInboxOriginal) return Task.CompletedTask;
        // Owner and item are captured up front so the checks after each await can detect a
        // selection change during either call.
        var owner = _owner!; var item = _inboxItem!; ClearPrivate(); CancelFinal();
        return RunAsync(async (g, e, token) =>
        {
            var started = _time.GetTimestamp();
            // Task metadata is read and applied first. This yields a fresh owner ticket and a
            // baseline, kept in _privateOwner, which ApplyOwner later compares against to clear
            // the original when records, the pad flag or available stages change.
            var metadata = await _client.ReadOwnerTasksAsync(owner.AccountId, owner.InstanceId, token);
            if (!Current(g, e) || _owner != owner || _inboxItem != item) return;
            ApplyOwner(metadata, started);
            var original = await _client.ReadInboxAsync(owner.AccountId, owner.InstanceId, item.InboxEventId, token);
            if (!Current(g, e) || _owner != owner || _inboxItem != item) return;
            // The original must echo the requested account, instance and item.
            Bind(original.AccountId == owner.AccountId && original.InstanceId == owner.InstanceId && original.Item == item);
            // Inbox originals get a fixed 30000 ms lease counted from the start of the metadata
            // read; EnforcePrivateLease clears the text at once if that time has already run out.
            _privateOwner = metadata; _privateKind = "inbox"; _privateAt = started; _leaseMs = 30000; _privateText = original.Text;
            EnforcePrivateLease();
        }, ct);
    }

    public Task RunOwnerStageAsync(LcptOwnerTaskStage stage, CancellationToken ct = default)
    {
        EnforcePrivateLease();
        if (!CanOwnerStage(stage)) return Task.CompletedTask;
        // The ticket is taken and nulled synchronously, so a repeated call cannot reuse it even
        // before RunAsync starts.
        var owner = _owner!; var snapshot = _ownerTicket!; _ownerTicket = null; ClearPrivate(); CancelFinal();
        return RunAsync(async (g, e, token) =>
        {
            var started = _time.GetTimestamp();
            var value = await _client.StepOwnerTaskAsync(owner.AccountId, owner.InstanceId, stage, snapshot, token);
            // A stage step must return a new snapshot id; a reply carrying the consumed one fails
            // Bind.
            if (Current(g, e) && _owner == owner) { Bind(value.SnapshotId != snapshot); ApplyOwner(value, started); }
        }, ct);
    }

    public Task ReadWorkAsync(CancellationToken ct = default)
    {
        EnforcePrivateLease();
        if (!CanReadWork) return Task.CompletedTask;
        CancelFinal();
        return RunAsync((g, e, token) => LoadWorkAsync(g, e, token), ct);
    }

    private async Task LoadWorkAsync(long generation, long epoch, CancellationToken ct)
    {
        var work = _work!; var target = _target!; var started = _time.GetTimestamp();
        var value = await _client.ReadWorkAsync(work.WorkId, target, ct);
        if (Current(generation, epoch) && _work == work && _target == target) ApplyWork(value, started);
    }

    /// <summary>
    /// Private read, edit, authorize and send have their own gates and response checks; every other
    /// stage goes through ExecuteWorkAsync.
    /// </summary>
    public Task RunWorkStageAsync(LcptWorkStage stage, CancellationToken ct = default)
        => stage switch { LcptWorkStage.Private => ReadPrivateDraftAsync(ct), LcptWorkStage.Edit => SaveEditAsync(ct), LcptWorkStage.Authorize => AuthorizeAsync(ct), LcptWorkStage.Send => SendAsync(ct), _ => ExecuteWorkAsync(stage, ct) };

    private Task ExecuteWorkAsync(LcptWorkStage stage, CancellationToken ct)
    {
        EnforcePrivateLease();
        if (!CanWorkStage(stage)) return Task.CompletedTask;
        // ConsumeWorkTicket also cancels any final confirmation and resets authorization consent.
        var work = _work!; var target = _target!; var snapshot = ConsumeWorkTicket(); ClearPrivate();
        // Every stage except Status is passed as a mutation, so an uncertain-outcome error puts
        // the work/target pair on hold in RunAsync.
        return RunAsync(async (g, e, token) =>
        {
            var started = _time.GetTimestamp();
            var value = await _client.StepWorkAsync(work.WorkId, target, stage, snapshot, token);
            if (!Current(g, e) || _work != work || _target != target) return;
            Bind(value.SnapshotId != snapshot); ApplyWork(value, started);
            // A Verify result counts only if the host reports the target verified and returns both
            // target and device records. They are stamped with the request start time, which opens
            // the 30 s freshness window.
            if (stage == LcptWorkStage.Verify && value.TargetVerified && value.Records.Target is { } t && value.Records.Device is { } d) { _verified = (t, d); _verifiedAt = started; }
        }, ct, workMutation: stage != LcptWorkStage.Status);
    }

    public Task ReadPrivateDraftAsync(CancellationToken ct = default)
    {
        EnforcePrivateLease();
        if (!CanReadPrivate) return Task.CompletedTask;
        // The current view is kept to confirm that reading the draft did not change its evidence.
        var work = _work!; var target = _target!; var before = Work!; var snapshot = ConsumeWorkTicket();
        return RunAsync(async (g, e, token) =>
        {
            var started = _time.GetTimestamp();
            var result = await _client.ReadPrivateAsync(work.WorkId, target, snapshot, token);
            if (!Current(g, e) || _work != work || _target != target) return;
            // The draft is accepted only if its evidence matches the pre-read view, the snapshot
            // advanced, the text passes ValidEdit and the lease is 1–30000 ms; a LeaseMs of 0 or
            // 45000 fails Bind.
            Bind(LcptAssistantProtocol.SameEvidence(before, result.Metadata) && result.Metadata.SnapshotId != snapshot && LcptAssistantProtocol.ValidEdit(result.Text) && result.LeaseMs is >= 1 and <= 30_000);
            // ApplyWork runs first, then ClearPrivate wipes any earlier private content, so only
            // this draft's state is installed.
            ApplyWork(result.Metadata, started); ClearPrivate();
            // The original text and the edit buffer start out equal. _privateWork is the baseline
            // ApplyWork compares against, so the draft is dropped when its evidence changes.
            _privateWork = result.Metadata; _privateKind = "draft"; _privateText = _editText = result.Text; _leaseMs = result.LeaseMs; _privateAt = started; EnforcePrivateLease();
        }, ct);
    }

    public Task SaveEditAsync(CancellationToken ct = default)
    {
        EnforcePrivateLease();
        if (!CanSaveEdit) return Task.CompletedTask;
        // The edit text is captured before ClearPrivate wipes the buffer.
        var work = _work!; var target = _target!; var before = Work!.Records.Draft!; var text = _editText; var snapshot = ConsumeWorkTicket(); ClearPrivate();
        return RunAsync(async (g, e, token) =>
        {
            var started = _time.GetTimestamp();
            var value = await _client.EditAsync(work.WorkId, target, snapshot, text, token);
            if (!Current(g, e) || _work != work || _target != target) return;
            // An edit must yield a new draft id with no review and no action, meaning a
            // replacement that still needs its own approval rather than a change to the reviewed
            // draft.
            Bind(value.SnapshotId != snapshot && value.Records.Draft is { } d && d.DraftId != before.DraftId && value.Records.Review is null && value.Records.Action is null);
            ApplyWork(value, started); Notice = "已创建替代稿；原稿未覆盖，替代稿仍须单独批准。";
        }, ct, workMutation: true);
    }

    public Task AuthorizeAsync(CancellationToken ct = default)
    {
        EnforcePrivateLease();
        // Consent is checked here because the Authorize stage gate does not include it;
        // ExecuteWorkAsync then re-checks the stage gate.
        if (!CanAuthorize) return Task.CompletedTask;
        return ExecuteWorkAsync(LcptWorkStage.Authorize, ct);
    }

    public Task PreviewSendAsync(CancellationToken ct = default)
    {
        EnforcePrivateLease();
        // When a preview is not possible, only a notice is shown and the edit buffer is left
        // untouched.
        if (!CanPreviewSend) { Notice = "最终确认尚不可用；请先审阅、单独核对目标并明确授权。编辑草稿未被放弃。"; Changed(); return Task.CompletedTask; }
        CancelFinal();
        return RunAsync(async (g, e, token) =>
        {
            // The work view is reloaded so the summary reflects current records. The Send gate is
            // then re-checked with ignoreBusy, because this runs inside RunAsync while _busy is
            // true.
            await LoadWorkAsync(g, e, token);
            if (!Current(g, e) || !CanWorkStage(LcptWorkStage.Send, true)) return;
            var r = Work!.Records; var a = r.Action!;
            // The summary lists the exact ids, content fingerprint and expiry that the send will
            // act on.
            var summary = $"指令：{a.ActionId}\n草稿：{r.Draft!.DraftId} / {r.Draft.Revision}\n审阅：{r.Review!.ReviewId}\n目标：{r.Target!.TargetId}\n设备：{r.Device!.DeviceId}\n会话：{r.Target.ConversationId}\n内容指纹：{a.ContentSha256}\n指令有效期：{a.ExpiresAt:yyyy-MM-dd HH:mm:ss zzz}\n本次确认最多 30 秒，仅执行此不可变指令一次。";
            // The ticket freezes this view, and FinalLive requires the current Work to still equal
            // it for at most 30 s. Consent starts false and must be given after the summary is
            // shown.
            _final = new FinalTicket(Work, _epoch, _time.GetTimestamp(), summary); _finalSendConsent = false; ClearPrivate();
        }, ct);
    }

    public Task SendAsync(CancellationToken ct = default)
    {
        EnforcePrivateLease();
        if (!CanSend) return Task.CompletedTask;
        var work = _work!; var target = _target!; var action = Work!.Records.Action!; var snapshot = ConsumeWorkTicket();
        // The action is recorded as attempted before the call, so a failed or uncertain send still
        // blocks any further send of the same action.
        _sendAttempts.Add(action.RecordSha256); ClearPrivate();
        return RunAsync(async (g, e, token) =>
        {
            var started = _time.GetTimestamp();
            var value = await _client.StepWorkAsync(work.WorkId, target, LcptWorkStage.Send, snapshot, token);
            if (!Current(g, e) || _work != work || _target != target) return;
            // The reply must carry a new snapshot, the same action and a receipt whose state is no
            // longer authorized.
            Bind(value.SnapshotId != snapshot && value.Records.Action == action && value.Records.Receipt is { State: not "authorized" });
            ApplyWork(value, started);
        }, ct, workMutation: true);
    }

    public Task RefreshPrivateMetadataAsync(CancellationToken ct = default)
    {
        EnforcePrivateLease();
        // Refresh is allowed only while private content is shown, and it re-reads the metadata
        // matching that kind. The Apply methods never touch _privateAt, so a refresh does not
        // extend the lease.
        if (!IsNotBusy || !PrivateAlive) return Task.CompletedTask;
        return _privateKind == "draft" ? RunAsync((g, e, token) => LoadWorkAsync(g, e, token), ct) : RunAsync((g, e, token) => LoadOwnerAsync(g, e, token), ct);
    }

    public void EnforcePrivateLease()
    {
        // A session change wipes all context and adopts the new epoch. The method returns early so
        // the lease notice does not overwrite the session notice.
        if (_epoch != _client.SessionEpoch) { InvalidateContext(); _epoch = _client.SessionEpoch; Notice = "连接会话已改变；私密内容与确认已清除，请重新读取。"; Changed(); return; }
        // The private kind is still set but the lease has lapsed, so everything tied to it is
        // cleared.
        if (_privateKind.Length > 0 && !PrivateAlive) { InvalidateContext(); Notice = "私密内容租期已结束，原文和编辑区已清除；元数据刷新不会延长租期。"; Changed(); }
    }

    public void HidePrivate() { InvalidateContext(); Changed(); }
    public void CancelFinalConfirmation() { CancelFinal(); Changed(); }
    /// <summary>
    /// Deactivation makes Current false for every in-flight operation, so their results are
    /// discarded.
    /// </summary>
    public void Deactivate() { _pageActive = false; InvalidateContext(); Changed(); }

    public async Task QuiesceAsync(CancellationToken ct = default)
    {
        // Accepting stops first so no new RunAsync can start, then the method waits for the
        // operation in flight; cancelling ct ends only the wait.
        _accepting = false; Deactivate();
        var active = _active;
        if (active is not null) await active.Task.WaitAsync(ct);
    }

    /// <summary>
    /// Resuming does not reactivate the page; OpenAsync must run again before most gates open.
    /// </summary>
    public void ResumeAccepting() { _accepting = true; Changed(); }
    public void RequestConnections()
    {
        if (ConnectionsRequested is null) return;
        // The page is deactivated before the event is raised, so private content is cleared and
        // pending replies are ignored while connections are being configured.
        Deactivate(); ConnectionsRequested(this, EventArgs.Empty);
    }

    private bool CanOwnerStage(LcptOwnerTaskStage stage)
    {
        // An owner stage needs a live owner ticket under 30 s old and the stage listed by the
        // host; the switch then checks record state.
        if (!IsNotBusy || OwnerTasks is not { } tasks || _owner is null || _ownerTicket is null || AgeMs(_ownerAt) >= 30_000 || !tasks.AvailableStages.Contains(stage)) return false;
        var r = tasks.Records;
        return stage switch
        {
            LcptOwnerTaskStage.Ingest => true,
            LcptOwnerTaskStage.Settle => r.Turn?.State == "collecting",
            LcptOwnerTaskStage.Context => r.Turn?.State == "settled",
            LcptOwnerTaskStage.Request => r.Context is { } c && c.ExpiresAt > _time.GetUtcNow() && r.Generation is null,
            LcptOwnerTaskStage.Generate => r.Generation is { ResultId: null, State: "requested" or null } g && (g.ExpiresAt is not { } x || x > _time.GetUtcNow()),
            _ => false
        };
    }

    private bool CanWorkStage(LcptWorkStage stage, bool ignoreBusy = false)
    {
        // Only PreviewSendAsync passes ignoreBusy, from inside its own operation. Every stage
        // needs a live work ticket and View permission.
        if (!((ignoreBusy || IsNotBusy) && _accepting && _pageActive && WorkTicketLive && Work is { } view && view.Permissions.View)) return false;
        // While the pair is held, only Status and Reconcile remain possible.
        if (Held && stage != LcptWorkStage.Status && stage != LcptWorkStage.Reconcile) return false;
        var r = view.Records; var permissions = view.Permissions; var now = _time.GetUtcNow();
        // draftFresh means a draft exists and has not expired. draftEditable also needs no review
        // and no action, so edits, approval and rejection are only possible before a decision.
        var draftFresh = r.Draft is { } draft && draft.ExpiresAt > now;
        var draftEditable = draftFresh && r.Review is null && r.Action is null;
        return stage switch
        {
            LcptWorkStage.Ingest => r.Turn is null,
            LcptWorkStage.Settle => r.Turn?.State == "collecting",
            LcptWorkStage.Context => r.Turn?.State == "settled" && permissions.Analyze && permissions.Generate,
            LcptWorkStage.Request => permissions.Generate && r.Context?.ExpiresAt > now && r.Generation is null,
            LcptWorkStage.Generate => permissions.Analyze && permissions.Generate && view.ProviderAvailable && r.Generation is { ResultId: null, State: "requested" or null } g && (g.ExpiresAt is not { } x || x > now),
            LcptWorkStage.Draft => permissions.Prepare && r.Draft is null && r.Action is null && r.Generation?.State is "generated" or "review_required",
            LcptWorkStage.Private => permissions.Analyze && draftFresh,
            LcptWorkStage.Edit => permissions.Analyze && permissions.Review && permissions.Edit && draftEditable,
            LcptWorkStage.Approve or LcptWorkStage.Reject => permissions.Review && draftEditable,
            LcptWorkStage.Verify => r.Target is { ExpiresAt: var targetExpires } && targetExpires > now && r.Device?.ExpiresAt > now,
            LcptWorkStage.Authorize => permissions.Review && permissions.Prepare && permissions.Send && draftFresh && r.Action is null && FreshVerification && r.Review is { Decision: "approve", ExpiresAt: var reviewExpires } && reviewExpires > now && r.Review.ReviewedDraftSha256 == r.Draft!.RecordSha256,
            LcptWorkStage.Send => permissions.Review && permissions.Prepare && permissions.Send && FreshVerification && draftFresh && r.Review is { Decision: "approve", ExpiresAt: var reviewExpires } && reviewExpires > now && r.Action is { ExpiresAt: var actionExpires } action && actionExpires > now && r.Receipt?.State == "authorized" && !_sendAttempts.Contains(action.RecordSha256) && action.DraftId == r.Draft.DraftId && action.ReviewId == r.Review.ReviewId && action.ContentSha256 == r.Draft.ContentSha256 && r.Review.ReviewedDraftSha256 == r.Draft.RecordSha256,
            LcptWorkStage.Status => r.Action is not null,
            LcptWorkStage.Reconcile => permissions.Readback && r.Action is not null && r.Receipt?.State is "uncertain" or "transport_accepted",
            _ => false
        };
    }

    /// <summary>
    /// A work ticket lives 120 s, and only while it matches the current view's snapshot and the
    /// session epoch.
    /// </summary>
    private bool WorkTicketLive => _workTicket is not null && Work?.SnapshotId == _workTicket && AgeMs(_workAt) < 120_000 && _epoch == _client.SessionEpoch;
    /// <summary>
    /// The lease is measured from the request start; with a 30000 ms lease and a request started 31
    /// s ago, the text is already hidden.
    /// </summary>
    private bool PrivateAlive => _privateKind.Length > 0 && _accepting && _pageActive && _epoch == _client.SessionEpoch && AgeMs(_privateAt) < _leaseMs;
    private bool Held => _work is not null && _target is not null && _holds.Contains((_work.WorkId, _target));
    /// <summary>
    /// Verification stays fresh for 30 s, and only while the view still reports the same target and
    /// device, still reports the target verified, and both records are unexpired.
    /// </summary>
    private bool FreshVerification => _verified is { } v && Work is { } work && work.TargetVerified && work.Records.Target == v.Target && work.Records.Device == v.Device && _epoch == _client.SessionEpoch && AgeMs(_verifiedAt) < 30_000 && v.Target.ExpiresAt > _time.GetUtcNow() && v.Device.ExpiresAt > _time.GetUtcNow();
    /// <summary>
    /// The final confirmation lasts at most 30 s. It also ends if the view, ticket, verification or
    /// session changes, or the action expires.
    /// </summary>
    private bool FinalLive => _final is not null && _pageActive && _accepting && _final.Epoch == _client.SessionEpoch && Work == _final.View && WorkTicketLive && AgeMs(_final.At) < 30_000 && FreshVerification && _final.View.Records.Action!.ExpiresAt > _time.GetUtcNow();
    private double AgeMs(long timestamp) => _time.GetElapsedTime(timestamp).TotalMilliseconds;
    /// <summary>
    /// Taking a ticket resets the final confirmation and authorization consent, so each mutation
    /// needs fresh confirmations.
    /// </summary>
    private string ConsumeWorkTicket() { var value = _workTicket!; _workTicket = null; CancelFinal(); _authorizationConsent = false; Changed(); return value; }

    private void ApplyOwner(LcptOwnerTaskView value, long at)
    {
        // The view must belong to the selected owner's account, instance and work.
        Bind(_owner is not null && value.AccountId == _owner.AccountId && value.InstanceId == _owner.InstanceId && value.WorkId == _owner.WorkId);
        if (_privateKind == "inbox" && _privateOwner is { } before && (before.Records != value.Records || before.PadConfigured != value.PadConfigured || !before.AvailableStages.SequenceEqual(value.AvailableStages))) ClearPrivate();
        // The snapshot becomes the new owner ticket, aged from the request start.
        OwnerTasks = value; _ownerTicket = value.SnapshotId; _ownerAt = at; OwnerFacts.Clear();
        Add(OwnerFacts, "输入批次", value.Records.Turn?.TurnId); Add(OwnerFacts, "输入状态", value.Records.Turn?.State);
        Add(OwnerFacts, "上下文", value.Records.Context?.ContextId); Add(OwnerFacts, "生成请求", value.Records.Generation?.RequestId);
        Add(OwnerFacts, "生成结果", value.Records.Generation?.ResultId); Add(OwnerFacts, "生成状态", value.Records.Generation?.State);
        Add(OwnerFacts, "原生模型绑定", value.Records.Generation?.ModelBindingId);
    }

    private void ApplyWork(LcptWorkMetadata value, long at)
    {
        // The view must echo the selected work and target, and its target record must name the
        // work's account.
        Bind(_work is not null && _target is not null && value.WorkId == _work.WorkId && value.TargetId == _target && value.Records.Target?.AccountId == _work.AccountId);
        // Compares the evidence of the old and new views; any difference drops authorization
        // consent and the final confirmation.
        var semanticChange = Work is not null && !LcptAssistantProtocol.SameEvidence(Work, value);
        if (_privateKind == "draft" && _privateWork is not null && !LcptAssistantProtocol.SameEvidence(_privateWork, value)) ClearPrivate();
        if (semanticChange) { _authorizationConsent = false; CancelFinal(); }
        // Verification is dropped when the target or device records differ, the host stops
        // reporting verification, or the permissions change.
        if (_verified is { } verified && (value.Records.Target != verified.Target || value.Records.Device != verified.Device || !value.TargetVerified || Work?.Permissions != value.Permissions)) _verified = null;
        Work = value; _workTicket = value.SnapshotId; _workAt = at;
        var receiptState = value.Records.Receipt?.State;
        // In-progress or unconfirmed receipt states put the pair on hold, and only
        // readback_confirmed releases it; other states such as rejected leave the hold set
        // unchanged.
        if (receiptState is "routed" or "target_locked" or "dispatching" or "transport_accepted" or "uncertain" or "owner_resolved") _holds.Add((value.WorkId, value.TargetId));
        if (value.Records.Receipt?.State == "readback_confirmed") _holds.Remove((value.WorkId, value.TargetId));
        WorkFacts.Clear(); var r = value.Records;
        Add(WorkFacts, "输入批次 / 状态", r.Turn is null ? null : r.Turn.TurnId + " / " + r.Turn.State); Add(WorkFacts, "上下文", r.Context?.ContextId);
        Add(WorkFacts, "生成请求 / 结果", r.Generation is null ? null : r.Generation.RequestId + " / " + (r.Generation.ResultId ?? "未知"));
        Add(WorkFacts, "生成状态 / 模型绑定", r.Generation is null ? null : (r.Generation.State ?? "未知") + " / " + r.Generation.ModelBindingId);
        Add(WorkFacts, "草稿 / 版本", r.Draft is null ? null : $"{r.Draft.DraftId} / {r.Draft.Revision}"); Add(WorkFacts, "内容指纹", r.Draft?.ContentSha256);
        Add(WorkFacts, "审阅决定", r.Review?.Decision); Add(WorkFacts, "不可变指令", r.Action?.ActionId);
        Add(WorkFacts, "目标 / 设备", r.Target is null ? null : r.Target.TargetId + " / " + r.Target.DeviceId); Add(WorkFacts, "目标会话", r.Target?.ConversationId);
        Add(WorkFacts, "独立回读证据", r.Receipt?.ReadbackEvidenceId); Add(WorkFacts, "Owner 处理", r.Receipt?.ResolutionKind);
    }

    /// <summary>
    /// Missing values get a placeholder, so every fact row is present.
    /// </summary>
    private static void Add(ObservableCollection<LcptAssistantFact> facts, string label, string? value) => facts.Add(new(label, value ?? "未知／尚无记录"));
    private void ClearPrivate() { _privateText = _editText = _privateKind = ""; _leaseMs = 0; _privateWork = null; _privateOwner = null; }
    private void CancelFinal() { _final = null; _finalSendConsent = false; }
    /// <summary>
    /// Incrementing the generation invalidates every in-flight operation. The method also drops
    /// tickets, verification, consents and the final confirmation, but keeps selections, lists and
    /// holds.
    /// </summary>
    private void InvalidateContext() { _generation++; ClearPrivate(); _ownerTicket = _workTicket = null; _verified = null; _authorizationConsent = false; CancelFinal(); }
    /// <summary>
    /// A result applies only if no invalidation happened, the captured epoch matches both the
    /// stored and the client epoch, and the page is active and accepting.
    /// </summary>
    private bool Current(long generation, long epoch) => generation == _generation && _epoch == epoch && _client.SessionEpoch == epoch && _pageActive && _accepting;

    private async Task RunAsync(Func<long, long, CancellationToken, Task> action, CancellationToken ct, bool workMutation = false)
    {
        // Only one operation runs at a time; a call made while busy does nothing.
        if (!IsNotBusy) return;
        var generation = _generation; var epoch = _epoch; var operationWork = _work?.WorkId; var operationTarget = _target;
        // RunContinuationsAsynchronously keeps QuiesceAsync's continuation from running inline
        // inside the finally block below.
        var finished = _active = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _busy = true; Notice = ""; Changed();
        try { await action(generation, epoch, ct); }
        catch (Exception error)
        {
            // An uncertain outcome on a mutation holds the work/target pair captured at start,
            // even if the context has moved since.
            if (workMutation && error is LcptPanelException { OutcomeUncertain: true } && operationWork is not null && operationTarget is not null) _holds.Add((operationWork, operationTarget));
            // Only a still-current operation resets its tickets and shows a notice; errors from
            // stale operations are swallowed. Bind failures carry host_invalid_response and so get
            // the generic message.
            if (Current(generation, epoch)) { ClearPrivate(); _ownerTicket = _workTicket = null; _verified = null; _authorizationConsent = false; CancelFinal(); Notice = workMutation && error is LcptPanelException { OutcomeUncertain: true } ? "操作结果未确认；已消耗本次票据，不会重发或重新授权。请重新读取原生状态并核对证据。" : error is LcptPanelException known ? ConfigurationText(known) : "操作未确认完成，私密内容与本次票据已清除；请重新读取，不自动重试。"; }
        }
        finally
        {
            // This runs for stale and failed operations too, so busy state and the completion
            // source are released in every case.
            _busy = false; _active = null; finished.TrySetResult();
            EnforcePrivateLease(); Changed();
        }
    }

    /// <summary>
    /// Maps host reason codes to guidance text; any unlisted code gets the generic message.
    /// </summary>
    private static string ConfigurationText(LcptPanelException error) => error.Reason switch
    {
        "configuration_required" or "unconfigured" or "adapter_unconfigured" => "需要原生配置。请前往连接与维护完成实际 FileHelper／ValleLia／Pad 配置；本页不会创建授权。",
        "authorization_mismatch" or "authorization_missing" or "authorization_expired" or "authorization_revoked" or "grant_not_found" => "原生授权缺失、失效或不匹配。请前往连接与维护检查原有授权，再重新读取。",
        "model_binding_changed" or "model_unavailable" => "原生模型不可用或绑定已变化。请前往连接与维护核对 ValleLia 和原有模型授权。",
        "lcpt_paused" => "LCpt 已暂停；请使用共享生命周期控件决定是否恢复，本页不会自动恢复。",
        "session_changed" or "session_expired" or "identity_mismatch" or "stale_snapshot" => "账号、工作、目标、会话或授权已变化；私密内容与旧票据已清除，请重新读取并确认。",
        "host_upgrade_required" => "当前原生助理接口需要升级，请在连接与维护检查版本。",
        _ => "本次操作未确认完成；请检查原生配置／授权并重新读取。未自动重试或扩大权限。"
    };

    /// <summary>
    /// Response checks throw a panel exception with reason host_invalid_response, which RunAsync
    /// catches.
    /// </summary>
    private static void Bind(bool condition) { if (!condition) throw new LcptPanelException("host_invalid_response", false); }
    /// <summary>
    /// An empty property name tells bindings that every property may have changed.
    /// </summary>
    private void Changed() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(""));

    /// <summary>
    /// Frozen send preview: the view, the session epoch and timestamp it was taken under, and the
    /// summary shown to the user.
    /// </summary>
    private sealed record FinalTicket(LcptWorkMetadata View, long Epoch, long At, string Summary);
}
