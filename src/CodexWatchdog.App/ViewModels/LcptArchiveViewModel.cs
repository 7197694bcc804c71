/*
 * Lets a user page through one account's archived events and assets, read a single item's private
 * text or asset detail, grant view permission and open an asset's folder, all through the archive
 * and settings clients. Every operation runs inside `RunAsync`, which sets busy, usually clears
 * shown detail, captures `_generation` and turns known failures into a notice. Selection changes,
 * filter changes and `Deactivate` each bump `_generation`, so replies that arrive afterwards are
 * ignored. `Bind` rejects any reply that names a different account or item than the one requested.
 * `_next`, `_committedFilter` and `_requiresReload` decide when paging and detail reads are
 * allowed, and only `OpenAsync` clears `_requiresReload`.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text.Json.Serialization;
using CodexWatchdog.App.Integrations;

namespace CodexWatchdog.App.ViewModels;

public sealed class LcptArchiveViewModel(ILcptArchiveClient client, ILcptSettingsClient settings)
    : INotifyPropertyChanged
{
    private ILcptArchiveClient _client = client;
    private ILcptSettingsClient _settings = settings;
    private bool _busy;
    private bool _accepting = true;
    private long _generation;
    /// <summary>
    /// Last scope revision reported by settings, a page or a detail reply; `EnableViewAsync` sends
    /// it back.
    /// </summary>
    private long _scopeRevision;
    /// <summary>
    /// Offset of the next page taken from the last page reply; null when there is none or the page
    /// was cleared.
    /// </summary>
    private int? _next;
    private TaskCompletionSource? _active;
    private LcptArchiveEvent? _selectedEvent;
    private LcptArchiveAsset? _selectedAsset;
    private LcptContact? _conversationFilter;
    /// <summary>
    /// Conversation id that the shown `Events` page was loaded with; null means the page was loaded
    /// unfiltered.
    /// </summary>
    private string? _committedFilter;
    /// <summary>
    /// Set by `InvalidateAuthority`; blocks every read except `OpenAsync` until the scope is loaded
    /// again.
    /// </summary>
    private bool _requiresReload;

    public event PropertyChangedEventHandler? PropertyChanged;
    public ObservableCollection<LcptAccountChoice> Accounts { get; } = [];
    public ObservableCollection<LcptContact> Conversations { get; } = [];
    public LcptAccountChoice? CurrentAccount { get; private set; }
    public LcptContact? ConversationFilter
    {
        get => _conversationFilter;
        set
        {
            // Compares by `Id`, so assigning another object with the same id does nothing.
            if (_conversationFilter?.Id == value?.Id) return;
            _conversationFilter = value; _selectedEvent = null;
            // Bumps the generation and clears private detail; the old `Events` stay listed, but
            // `HasMore` and `CanReadDetail` turn false because `_committedFilter` no longer
            // matches.
            Deactivate();
            if (IsEventsVisible) PageText = "筛选条件已改变，请先点击读取消息；不会沿用其他会话的分页位置。";
            Changed();
        }
    }
    public ObservableCollection<LcptArchiveEvent> Events { get; } = [];
    public ObservableCollection<LcptArchiveAsset> Assets { get; } = [];
    public bool IsBusy => _busy;
    public bool IsNotBusy => !_busy && _accepting;
    public bool IsEventsVisible { get; private set; } = true;
    public bool IsAssetsVisible => !IsEventsVisible;
    public bool ViewAuthorized { get; private set; }
    /// <summary>
    /// The consent prompt is shown only when an account is chosen, view is not yet authorized and
    /// no reload is pending.
    /// </summary>
    public bool NeedsViewConsent => CurrentAccount != null && !ViewAuthorized && !_requiresReload;
    public bool ViewConsent { get; set; }
    public bool OpenFolderConsent { get; set; }
    /// <summary>
    /// In event view, the stored next offset is used only while the filter still equals the one the
    /// page was loaded with; for example, a page loaded for "a" shows no next page once "b" is
    /// picked, even though `_next` has a value.
    /// </summary>
    public bool HasMore => _next.HasValue
        && (!IsEventsVisible || _committedFilter == ConversationFilter?.Id)
        && !_requiresReload;
    public bool CanNext => IsNotBusy && HasMore;
    public string Notice { get; private set; } = "";
    /// <summary>
    /// Keeps the private message text out of System.Text.Json serialization of this object.
    /// </summary>
    [JsonIgnore]
    public string PrivateText { get; private set; } = "";
    [JsonIgnore]
    public string PrivateLinks { get; private set; } = "";
    public bool HasPrivateText => PrivateText.Length > 0 || PrivateLinks.Length > 0;
    public string PageText { get; private set; } = "按需读取原始资料，不在 LCwd 中创建副本。";
    public LcptArchiveAsset? AssetDetail { get; private set; }
    public bool CanReadDetail => IsNotBusy && ViewAuthorized && !_requiresReload
        && (IsEventsVisible ? SelectedEvent != null && _committedFilter == ConversationFilter?.Id
            : SelectedAsset != null);
    /// <summary>
    /// A folder can be opened only for the asset whose detail is shown and whose detail reports
    /// opening as available.
    /// </summary>
    public bool CanOpenFolder => IsNotBusy && AssetDetail?.OpenAvailable == true
        && AssetDetail.AssetId == SelectedAsset?.AssetId;
    /// <summary>
    /// Three lines: the role, the pending state and the integrity check, then the reason code, then
    /// the time-evidence fields, with fallback text wherever a value is null.
    /// </summary>
    public string AssetDetailText => AssetDetail is { } a
        ? $"{(a.Role == "native_envelope" ? "消息封装，非二进制原件" : "附件原件")} · {(a.Pending ? "待获取" : "已归档引用")} · 完整性" +
          $"{(a.IntegrityVerified == true ? "已验证" : "未验证")}\n原因：{a.ReasonCode ?? "无"}\n时间依据：{a.TimeEvidence.Kind ?? "未知"} / " +
          $"{a.TimeEvidence.SourceField ?? "未知"} / {a.TimeEvidence.SourceTimezone ?? "未知"}"
        : "尚未验证附件";

    public LcptArchiveEvent? SelectedEvent
    {
        get => _selectedEvent;
        // Compares by reference; any new selection clears shown detail and discards pending
        // replies.
        set { if (ReferenceEquals(value, _selectedEvent)) return; _selectedEvent = value; Deactivate(); }
    }

    public LcptArchiveAsset? SelectedAsset
    {
        get => _selectedAsset;
        set { if (ReferenceEquals(value, _selectedAsset)) return; _selectedAsset = value; Deactivate(); }
    }

    /// <summary>
    /// Reloads the enabled accounts and keeps the previous account if it is still offered,
    /// otherwise the first one; then it loads that account's scope and the first event page.
    /// </summary>
    public Task OpenAsync(CancellationToken ct = default) => RunAsync(async generation =>
    {
        var accounts = await _settings.ReadAccountsAsync(ct);
        if (generation != _generation) return;
        var priorAccount = CurrentAccount?.AccountId;
        Accounts.Clear();
        foreach (var account in accounts.Accounts.Where(x => x.Selected && x.AccountId != null)) Accounts.Add(new(account));
        CurrentAccount = Accounts.FirstOrDefault(x => x.AccountId == priorAccount) ?? Accounts.FirstOrDefault();
        // This notice survives, because `RunAsync` clears `Notice` only before the action runs.
        if (CurrentAccount == null) { ClearPage(); Notice = "请先在账号与名单中启用账号。"; return; }
        await LoadScopeAsync(generation, ct);
        if (generation != _generation) return;
        // The reload block is lifted only after a fresh scope has loaded without error.
        _requiresReload = false;
        await LoadEventsAsync(generation, 0, ct);
    });

    public Task SelectAccountAsync(LcptAccountChoice account, CancellationToken ct = default)
    {
        // The account must come from the current `Accounts` list and no reload may be pending.
        if (!IsNotBusy || _requiresReload || account == null || Accounts.Contains(account) == false) return Task.CompletedTask;
        CurrentAccount = account; ClearPage(); ConversationFilter = null;
        return RunAsync(async generation =>
        {
            await LoadScopeAsync(generation, ct);
            await LoadEventsAsync(generation, 0, ct);
        });
    }

    private async Task LoadScopeAsync(long generation, CancellationToken ct)
    {
        // Callers guarantee that `CurrentAccount` and its id are set.
        var account = CurrentAccount!.AccountId!;
        var scope = await _settings.ReadScopeAsync(account, ct);
        if (generation != _generation) return;
        // A scope for a different account counts as an invalid reply, which `RunAsync` reports as
        // a notice.
        if (scope.AccountId != account) throw new LcptPanelException("host_invalid_response", false);
        _scopeRevision = scope.Revision;
        Conversations.Clear();
        foreach (var item in scope.SelectedItems ?? []) Conversations.Add(item);
        // A filter whose conversation is no longer in scope is dropped through the fields
        // directly, without the setter's side effects.
        if (!Conversations.Contains(ConversationFilter!)) { _conversationFilter = null; _selectedEvent = null; }
    }

    public Task ReadEventsAsync(bool next = false, CancellationToken ct = default)
    {
        // Paging forward needs the event view and `HasMore`; a fresh read always starts at offset
        // 0.
        if (!IsNotBusy || _requiresReload || CurrentAccount?.AccountId == null || (next && (!IsEventsVisible || !HasMore)))
            return Task.CompletedTask;
        var offset = next ? _next!.Value : 0;
        return RunAsync(generation => LoadEventsAsync(generation, offset, ct));
    }

    private async Task LoadEventsAsync(long generation, int offset, CancellationToken ct)
    {
        var account = CurrentAccount!.AccountId!; var page = await _client.ReadEventsAsync(account, ConversationFilter?.Id, offset, ct);
        // A reply is dropped if the generation or the account changed during the call.
        if (generation != _generation || CurrentAccount?.AccountId != account) return; Bind(account, page.AccountId);
        Events.Clear(); foreach (var item in page.Items) Events.Add(item);
        // Records the filter this page was built with, which `HasMore` and `CanReadDetail` compare
        // against.
        _committedFilter = ConversationFilter?.Id;
        _selectedEvent = null; IsEventsVisible = true;
        ApplyPage(page.ScopeRevision, page.ViewAuthorized, page.NextOffset, offset, page.Items.Count, page.Total);
    }

    public Task ReadAssetsAsync(bool next = false, CancellationToken ct = default)
    {
        if (!IsNotBusy || _requiresReload || CurrentAccount?.AccountId == null || (next && (IsEventsVisible || !HasMore)))
            return Task.CompletedTask;
        var offset = next ? _next!.Value : 0;
        return RunAsync(async generation =>
        {
            // Assets are always read without a conversation filter.
            var account = CurrentAccount!.AccountId!; var page = await _client.ReadAssetsAsync(account, null, offset, ct);
            if (generation != _generation || CurrentAccount?.AccountId != account) return; Bind(account, page.AccountId);
            Assets.Clear(); foreach (var item in page.Items) Assets.Add(item);
            _selectedAsset = null; IsEventsVisible = false;
            ApplyPage(page.ScopeRevision, page.ViewAuthorized, page.NextOffset, offset, page.Items.Count, page.Total);
        });
    }

    public Task ReadEventAsync(CancellationToken ct = default)
    {
        var item = SelectedEvent; var account = CurrentAccount?.AccountId;
        // In event view, `CanReadDetail` already requires that the current filter matches the
        // filter of the loaded page.
        if (!CanReadDetail || !IsEventsVisible || item == null || account == null) return Task.CompletedTask;
        return RunAsync(async generation =>
        {
            var detail = await _client.ReadEventAsync(account, item.EventId, ct);
            // The reply is discarded if the selection moved to another event during the call.
            if (generation != _generation || CurrentAccount?.AccountId != account || SelectedEvent?.EventId != item.EventId) return;
            // Both the account and the event id in the reply must echo the request.
            Bind(account, detail.AccountId); Bind(item.EventId, detail.Item.EventId);
            ViewAuthorized = detail.ViewAuthorized; _scopeRevision = detail.ScopeRevision;
            // Null text or links become empty; links are shown one per line.
            PrivateText = detail.Item.Text ?? ""; PrivateLinks = string.Join("\n", detail.Item.Links ?? []);
        });
    }

    public Task ReadAssetAsync(CancellationToken ct = default)
    {
        var item = SelectedAsset; var account = CurrentAccount?.AccountId;
        if (!CanReadDetail || IsEventsVisible || item == null || account == null) return Task.CompletedTask;
        return RunAsync(async generation =>
        {
            var detail = await _client.ReadAssetAsync(account, item.AssetId, ct);
            if (generation != _generation || CurrentAccount?.AccountId != account || SelectedAsset?.AssetId != item.AssetId) return;
            // Both the account and the asset id in the reply must echo the request.
            Bind(account, detail.AccountId); Bind(item.AssetId, detail.Item.AssetId);
            AssetDetail = detail.Item; ViewAuthorized = detail.ViewAuthorized; _scopeRevision = detail.ScopeRevision;
        });
    }

    public Task EnableViewAsync(CancellationToken ct = default)
    {
        var account = CurrentAccount?.AccountId;
        // Needs the consent box ticked; the last known scope revision is sent along with the
        // request.
        if (!IsNotBusy || _requiresReload || !ViewConsent || account == null) return Task.CompletedTask;
        return RunAsync(async generation =>
        {
            var permission = await _client.EnableViewAsync(account, _scopeRevision, ct);
            if (generation != _generation) return; Bind(account, permission.AccountId);
            // Consent is used once: it is reset after a successful grant.
            ViewAuthorized = permission.ViewAuthorized; ViewConsent = false;
            Notice = "已允许本账号原文查看／本地内容分析；未授予模型生成或发送权限。";
        });
    }

    public Task OpenFolderAsync(CancellationToken ct = default)
    {
        var account = CurrentAccount?.AccountId; var asset = AssetDetail?.AssetId;
        if (!CanOpenFolder || !OpenFolderConsent || account == null || asset == null) return Task.CompletedTask;
        // Consent is cleared before the call, so a failed or repeated attempt needs fresh consent.
        OpenFolderConsent = false;
        // `clearDetail: false` skips `Deactivate`, keeping the verified detail shown and the
        // generation unchanged before the call.
        return RunAsync(async generation =>
        {
            var opened = await _client.OpenAssetFolderAsync(account, asset, ct);
            if (generation != _generation) return; Bind(account, opened.AccountId); Bind(asset, opened.AssetId);
            Notice = "已打开经验证原件的所在目录，没有执行附件。";
        }, clearDetail: false);
    }

    private void ApplyPage(long revision, bool authorized, int? next, int offset, int count, long total)
    {
        _scopeRevision = revision; ViewAuthorized = authorized; _next = next;
        // For example, offset 20 with 10 items and a total of 57 shows 21–30 / 57; a total of zero
        // shows the empty-range text.
        PageText = total == 0 ? "当前范围内没有记录。" : $"显示 {offset + 1}–{offset + count} / {total}；以原始发生时间排序，新采集可能改变分页。";
    }

    /// <summary>
    /// Invalidates every in-flight reply and wipes private text, asset detail and both consents.
    /// </summary>
    public void Deactivate() { _generation++; PrivateText = PrivateLinks = ""; AssetDetail = null; ViewConsent = OpenFolderConsent = false; Changed(); }

    public void InvalidateAuthority()
    {
        // Leaves view unauthorized and blocks all reads except `OpenAsync`.
        ClearPage(); _requiresReload = true;
        PageText = "账号或采集范围已改变。请点击“查看消息与附件”重新读取当前范围。";
        Changed();
    }

    private void ClearPage()
    {
        Deactivate();
        // `Conversations`, `CurrentAccount` and `_committedFilter` are kept.
        Events.Clear(); Assets.Clear(); _selectedEvent = null; _selectedAsset = null; _next = null; ViewAuthorized = false;
    }

    private async Task RunAsync(Func<long, Task> action, bool clearDetail = true)
    {
        // A rejected call returns a completed task without running the action.
        if (!IsNotBusy) return;
        if (clearDetail) Deactivate();
        // The generation is captured after the optional `Deactivate`, so the action's checks fail
        // once anything bumps it again.
        var generation = _generation;
        var finished = _active = new(TaskCreationOptions.RunContinuationsAsynchronously);
        _busy = true; Notice = ""; Changed();
        try { await action(generation); }
        catch (Exception ex) when (ex is LcptPanelException or LcptSettingsException or OperationCanceledException)
        {
            // On failure, shown detail is cleared but the loaded pages stay; cancellation without
            // a reason code maps to "cancelled" and gets the generic notice.
            Deactivate(); var reason = (ex as LcptPanelException)?.Reason ?? (ex as LcptSettingsException)?.Reason ?? "cancelled";
            // For these reason codes, view authorization is withdrawn until a later reply grants
            // it again.
            if (reason is "grant_not_found" or "grant_revoked" or "grant_expired" or "authorization_missing"
                or "archive_authority_changed" or "archive_scope_unavailable" or "configuration_unavailable" or "deletion_barrier")
                ViewAuthorized = false;
            // An uncertain outcome takes precedence over every reason-specific message.
            Notice = ex is LcptPanelException { OutcomeUncertain: true } ? "操作结果未确认，请先刷新，不要重复提交。" : reason switch
            {
                "archive_content_too_large" => "原文过大，未截断或显示不完整内容。",
                "archive_asset_pending" => "附件尚未获取，不能打开。",
                "authorization_missing" or "grant_not_found" => "尚未获得当前账号的原文查看权限。",
                "grant_revoked" => "原文查看授权已撤销，已清除原文；不会自动重新授权。",
                "grant_expired" => "原文查看授权已过期，已清除原文；请检查原授权，未自动续期。",
                "archive_authority_changed" or "deletion_barrier" => "资料或授权已变化，原文已清除，请重新读取。",
                "host_upgrade_required" => "请先升级 LCopilot 的资料接口。",
                _ => "资料读取未完成，保留已成功加载的分页；未自动重试。"
            };
        }
        finally { _busy = false; _active = null; finished.TrySetResult(); Changed(); }
    }

    public async Task QuiesceAsync(CancellationToken ct = default)
    {
        // Also bumps the generation, so a running reply is ignored; cancelling `ct` ends the wait
        // early.
        _accepting = false; Deactivate(); var active = _active; if (active != null) await active.Task.WaitAsync(ct);
    }
    public void ResumeAccepting() { _accepting = true; Changed(); }
    /// <summary>
    /// Any mismatch throws the invalid-response error, which `RunAsync` catches and turns into a
    /// notice.
    /// </summary>
    private static void Bind(string expected, string actual)
    { if (expected != actual) throw new LcptPanelException("host_invalid_response", false); }
    private void Changed() => PropertyChanged?.Invoke(this, new(""));
}
