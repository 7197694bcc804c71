/*
 * Backs an inline panel that edits which chat accounts are enabled and which conversations each
 * enabled account collects, through ILcptSettingsClient. Each public operation runs through
 * RunAsync, which allows one call at a time and turns LcptSettingsException reasons into bilingual
 * notices. Loading a scope fills the draft set _chosen and the saved set _saved, then runs a
 * search. Rows cached in _known feed both Contacts and SelectedContacts, and their checkboxes
 * write back into _chosen. Writes carry the last read revision.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CodexWatchdog.App.Integrations;
namespace CodexWatchdog.App.ViewModels;
/// <summary>
/// IsIncluded starts from the backend's Selected flag and is the editable choice that
/// ApplyAccountsAsync sends; Value.Selected keeps the backend state.
/// </summary>
public sealed class LcptAccountChoice
{
    public LcptAccountChoice(LcptAccount value) { Value = value; IsIncluded = value.Selected; }
    public LcptAccount Value { get; }
    public string AccountId => Value.AccountId;
    public string Label => !string.IsNullOrWhiteSpace(Value.Label) ? Value.Label : $"Weixin · {Value.State}";
    public bool IsIncluded { get; set; }
}
/// <summary>
/// Both setters raise PropertyChanged only on a real change, so assigning the same value fires
/// nothing.
/// </summary>
public sealed class LcptContactChoice : INotifyPropertyChanged
{
    bool _chosen;
    public LcptContactChoice(string id,string label,bool chosen){_chosen=chosen;Id=id;Label=label;}
    public string Id{get;}public string Label{get;private set;}
    public void UpdateLabel(string value){ if(Label==value)return; Label=value; PropertyChanged?.Invoke(this,new PropertyChangedEventArgs(nameof(Label)));}
    public bool IsChosen{get=>_chosen;set{if(_chosen==value)return;_chosen=value;PropertyChanged?.Invoke(this,new(nameof(IsChosen)));}}
    public event PropertyChangedEventHandler? PropertyChanged;
}
public sealed class LcptInlineSettingsViewModel : INotifyPropertyChanged
{
    ILcptSettingsClient? client; string language;
    /// <summary>
    /// Caches rows by id, so one instance appears in both Contacts and SelectedContacts.
    /// </summary>
    readonly Dictionary<string,LcptContactChoice> _known=new(StringComparer.Ordinal);
    /// <summary>
    /// This is the draft; IsDirty compares it with _saved as sets, so order and duplicates do not
    /// count.
    /// </summary>
    readonly HashSet<string> _chosen=new(StringComparer.Ordinal);
    string[] _saved=Array.Empty<string>();
    /// <summary>
    /// _active completes when the running operation ends, so QuiesceAsync can await it.
    /// </summary>
    long _accountsRevision; long _scopeRevision; bool _busy,_scopeLoaded,_accepting=true; TaskCompletionSource? _active;
    /// <summary>
    /// These hold the paging state of the last successful search: the offset used, the trimmed
    /// query and the backend's next offset.
    /// </summary>
    int _offset; string _successfulQuery=""; int? _nextOffset;
    public LcptInlineSettingsViewModel(ILcptSettingsClient client,string language="zh"){this.client=client;this.language=language;Accounts=new();Contacts=new();SelectedContacts=new();Query="";Notice="";}
    bool Zh=>language.StartsWith("zh",StringComparison.OrdinalIgnoreCase);
    string T(string zh,string en)=>Zh?zh:en;
    public bool NeedsRevisionRefresh{get;private set;}
    public event PropertyChangedEventHandler? PropertyChanged;
    public event EventHandler? ConfigurationWriteStarting;
    public long AccountsRevision=>_accountsRevision; public long ScopeRevision=>_scopeRevision;
    public string Title=>"LCopilot"; public string Intro=>T("微信账号与关注名单 · 配置由 LCpt 保存","Weixin accounts and conversation scope · saved by LCpt");
    public string StateText=>Paused?T("已暂停 · 修改配置不会恢复采集","Paused · editing will not resume collection"):T("尚未确认暂停 · 仅查看，不能保存","Pause not confirmed · read-only");
    public string AccountsTitle=>T("微信账号","Weixin accounts");public string ApplyAccountsText=>T("保存账号选择","Save account selection");public string AccountPrompt=>T("编辑此账号的名单","Edit scope for this account");
    public string SearchText=>T("搜索好友或群","Search contacts or groups");public string SearchButtonText=>T("搜索","Search");public string CatalogTitle=>T("好友与群","Contacts and groups");public string SelectedTitle=>T($"关注名单 · {_chosen.Count} 项",$"Selected · {_chosen.Count}");
    public string NextText=>T("下一页","Next page");public string SaveText=>_busy?T("正在处理…","Working…"):T("保存名单","Save scope");public string ReloadText=>T("重新读取／放弃未保存修改","Reload / discard unsaved edits");public string RefreshRevisionText=>T("读取最新版本，保留我的草稿","Read latest revision, keep my draft");
    public string ConsentText=>T("保存仅修改采集名单，不授予新的 ValleLia 内容处理或发送权限。","Saving changes collection scope only; it does not grant new ValleLia content-processing or sending permissions.");
    public string DraftText=>IsDirty?T("有未保存修改","Unsaved edits"):!_scopeLoaded?T("请选择已启用账号","Choose an enabled account"):T("名单已加载","Scope loaded");
    public ObservableCollection<LcptAccountChoice> Accounts{get;}public ObservableCollection<LcptContactChoice> Contacts{get;}public ObservableCollection<LcptContactChoice> SelectedContacts{get;}
    public LcptAccountChoice? CurrentAccount{get;private set;}public string Query{get;set;}public bool Paused{get;private set;}public bool IsDirty=>!_chosen.SetEquals(_saved);
    /// <summary>
    /// Saving needs a paused host, a loaded scope for an enabled account, real edits and no pending
    /// revision refresh; accounts apply only when the draft is clean.
    /// </summary>
    public bool IsBusy=>_busy;public bool IsNotBusy=>!_busy&&_accepting;public bool CanEdit=>IsNotBusy&&Paused&&_scopeLoaded&&(CurrentAccount?.Value.Selected??false);public bool CanSave=>CanEdit&&IsDirty&&!NeedsRevisionRefresh;public bool CanApplyAccounts=>IsNotBusy&&Paused&&Accounts.Count>0&&!IsDirty;public bool CanSearch=>IsNotBusy&&_scopeLoaded;public bool HasMore{get;private set;}public bool CanNext=>CanSearch&&HasMore;
    public bool LastSaveConfirmed{get;private set;}
    public string Notice{get;private set;}
    /// <summary>
    /// Opens the first enabled account, or the first account if none is enabled.
    /// </summary>
    public Task OpenAsync(CancellationToken ct=default)=>RunAsync(async()=>{if(IsDirty){Notice=T("有未保存修改，请先保存或重新读取。","Save or reload your unsaved edits first.");return;}var a=await client!.ReadAccountsAsync(ct);ApplyAccounts(a);CurrentAccount=Accounts.FirstOrDefault(x=>x.Value.Selected)??Accounts.FirstOrDefault();await LoadScopeCoreAsync(ct);});
    public Task SelectAccountAsync(LcptAccountChoice account,CancellationToken ct=default)=>RunAsync(async()=>{if(IsDirty){Notice=T("有未保存修改，请先保存或重新读取后切换账号。","Save or reload edits before switching accounts.");return;}if(account==null||!Accounts.Contains(account))return;CurrentAccount=account;Query="";await LoadScopeCoreAsync(ct);});
    /// <summary>
    /// Keeps the previous account if it is still enabled. The partial-failure notice is set after
    /// the scope load, so it replaces any catalog notice from that load.
    /// </summary>
    public Task ApplyAccountsAsync(CancellationToken ct=default)=>CanApplyAccounts?RunAsync(async()=>{var previous=CurrentAccount?.AccountId;ConfigurationWriteStarting?.Invoke(this,EventArgs.Empty);var result=await client!.SelectAccountsAsync(Accounts.Where(x=>x.IsIncluded).Select(x=>x.Value.CandidateId).ToArray(),_accountsRevision,ct);ApplyAccounts(result);CurrentAccount=Accounts.FirstOrDefault(x=>x.AccountId==previous&&x.Value.Selected)??Accounts.FirstOrDefault(x=>x.Value.Selected)??Accounts.FirstOrDefault();await LoadScopeCoreAsync(ct);if(result.HasSelectionFailures)Notice=T("部分账号未能启用，界面显示实际保存的账号状态。","Some accounts could not be enabled; the actual saved selection is shown.");}):Task.CompletedTask;
    /// <summary>
    /// ClearScope runs first, so unsaved edits are discarded without a dirty check.
    /// </summary>
    public Task ReloadAsync(CancellationToken ct=default)=>RunAsync(async()=>{ClearScope();var id=CurrentAccount?.AccountId;var a=await client!.ReadAccountsAsync(ct);ApplyAccounts(a);var next=Accounts.FirstOrDefault(x=>x.AccountId==id)??Accounts.FirstOrDefault(x=>x.Value.Selected)??Accounts.FirstOrDefault();CurrentAccount=next;await LoadScopeCoreAsync(ct);});
    /// <summary>
    /// Paging continues only for the same trimmed query: after "ab" returned NextOffset 20, Next
    /// with "ab" asks for 20, but Next with "abc" starts at 0.
    /// </summary>
    public Task SearchAsync(bool next=false,CancellationToken ct=default){if(!CanSearch||(next&&!HasMore))return Task.CompletedTask;var offset=next&&Query.Trim()==_successfulQuery?_nextOffset??0:0;return RunAsync(()=>SearchCoreAsync(ct,offset));}
    /// <summary>
    /// Takes the new revision and saved list but keeps the draft, refreshing labels only for
    /// drafted ids; clearing NeedsRevisionRefresh lets the draft be saved against the new revision.
    /// </summary>
    public Task RefreshRevisionAsync(CancellationToken ct=default)=>RunAsync(async()=>{var account=CurrentAccount?.AccountId;if(account==null||!_scopeLoaded)return;var scope=await client!.ReadScopeAsync(account,ct);RequireAccount(scope.AccountId);Paused=scope.Paused;_scopeRevision=scope.Revision;_saved=scope.ConversationIds.ToArray();foreach(var item in scope.SelectedItems??Array.Empty<LcptContact>())if(_chosen.Contains(item.Id))Choice(item);NeedsRevisionRefresh=false;RebuildSelection();Notice=T($"已读取最新版本（后端 {_saved.Length} 项），草稿仍保留 {_chosen.Count} 项。请核对后再点击保存。",$"Latest revision has {_saved.Length} entries; your {_chosen.Count}-entry draft is preserved. Review it, then save explicitly.");});
    /// <summary>
    /// A save counts only if the host still reports paused and returns exactly the drafted ids;
    /// otherwise save_unconfirmed is thrown before _saved and the revision change, so the draft
    /// stays dirty.
    /// </summary>
    public Task SaveAsync(CancellationToken ct=default)=>CanSave?RunAsync(async()=>{ConfigurationWriteStarting?.Invoke(this,EventArgs.Empty);var scope=await client!.SaveScopeAsync(CurrentAccount!.AccountId,_chosen.Order(StringComparer.Ordinal).ToArray(),_scopeRevision,ct);RequireAccount(scope.AccountId);Paused=scope.Paused;if(!scope.Paused||!_chosen.SetEquals(scope.ConversationIds))throw new LcptSettingsException("save_unconfirmed");_scopeRevision=scope.Revision;_saved=scope.ConversationIds.ToArray();LastSaveConfirmed=true;Notice=T("名单已保存，LCpt 仍保持暂停。","Scope saved; LCpt remains paused.");}):Task.CompletedTask;
    /// <summary>
    /// Rebuilding the rows drops any unapplied IsIncluded edits.
    /// </summary>
    void ApplyAccounts(LcptAccounts result){Paused=result.Paused;_accountsRevision=result.Revision;Accounts.Clear();foreach(var a in result.Accounts)Accounts.Add(new LcptAccountChoice(a));}
    async Task LoadScopeCoreAsync(CancellationToken ct)
    {
        // A missing or disabled account leaves an empty, unloaded scope, so CanEdit is false.
        ClearScope();if(CurrentAccount?.Value.Selected!=true||CurrentAccount.AccountId==null)return;
        var scope=await client!.ReadScopeAsync(CurrentAccount.AccountId,ct);RequireAccount(scope.AccountId);Paused=scope.Paused;_scopeRevision=scope.Revision;_saved=scope.ConversationIds.ToArray();_chosen.UnionWith(_saved);_scopeLoaded=true;_offset=0;
        foreach(var item in scope.SelectedItems??Array.Empty<LcptContact>())Choice(item);
        RebuildSelection();await SearchCoreAsync(ct);
    }
    async Task SearchCoreAsync(CancellationToken ct,int? requestOffset=null)
    {
        int offset=requestOffset??_offset; string query=Query.Trim();
        var result=await client!.SearchAsync(CurrentAccount!.AccountId,query,"all",offset,_chosen.Order().ToArray(),ct);
        RequireAccount(result.AccountId);Paused=result.Paused;HasMore=result.HasMore;_offset=offset;_successfulQuery=query;_nextOffset=result.NextOffset;Contacts.Clear();
        // Drops every cached row not in the draft; result rows are recreated just below, and
        // chosen rows keep their instances.
        foreach(var id in _known.Keys.Where(x=>!_chosen.Contains(x)).ToArray())_known.Remove(id);
        // Only Items go into Contacts; the lookup cannot miss because Choice has just cached each
        // id.
        foreach(var value in result.SelectedItems.Concat(result.Items))Choice(value);
        foreach(var item in result.Items)Contacts.Add(_known[item.Id]);
        // An unavailable catalog only sets a notice; the draft and saved list stay as they are.
        RebuildSelection();if(!result.CatalogAvailable)Notice=T("目录暂不可用，已保存名单仍保留。空目录不表示名单为空。","Directory unavailable; the saved scope is preserved. An empty directory does not mean an empty scope.");
    }
    LcptContactChoice Choice(LcptContact value)
    {
        string label=value.Available?value.Label:value.Label+T("（暂不可用）"," (unavailable)");
        if(_known.TryGetValue(value.Id,out var row)){row.UpdateLabel(label);return row;}
        row=new LcptContactChoice(value.Id,label,_chosen.Contains(value.Id));
        // Checkbox changes edit the draft directly, clear LastSaveConfirmed and rebuild the
        // selection list.
        row.PropertyChanged+=(_,c)=>{if(c.PropertyName!=nameof(LcptContactChoice.IsChosen))return;if(row.IsChosen)_chosen.Add(row.Id);else _chosen.Remove(row.Id);LastSaveConfirmed=false;RebuildSelection();Notify();};
        _known.Add(value.Id,row);return row;
    }
    /// <summary>
    /// Lists the draft in ordinal order; an id with no cached row gets a placeholder labelled as
    /// name unavailable.
    /// </summary>
    void RebuildSelection(){SelectedContacts.Clear();foreach(var id in _chosen.Order()){if(!_known.TryGetValue(id,out var row))row=Choice(new LcptContact(id,T("已选会话（名称暂不可用）","Selected conversation (name unavailable)"),"direct",true));SelectedContacts.Add(row);}}
    void ClearScope(){_scopeLoaded=false;_known.Clear();_chosen.Clear();_saved=Array.Empty<string>();Contacts.Clear();SelectedContacts.Clear();HasMore=false;_nextOffset=null;NeedsRevisionRefresh=false;}
    /// <summary>
    /// A response bound to any account but the current one aborts with account_binding_changed,
    /// which shows the generic notice.
    /// </summary>
    void RequireAccount(string account){if(account!=CurrentAccount?.AccountId)throw new LcptSettingsException("account_binding_changed");}
    async Task RunAsync(Func<Task> work)
    {
        // A call made while another runs, or after QuiesceAsync, returns at once and does nothing.
        // RunContinuationsAsynchronously keeps QuiesceAsync waiters from running inside the
        // finally block.
        if(_busy||!_accepting)return;var finished=_active=new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);_busy=true;Notice="";LastSaveConfirmed=false;Notify();
        // Only stale_configuration sets NeedsRevisionRefresh; stale_account_revision shows the
        // same notice without it. Exceptions of other types reach the caller after finally resets
        // the busy state.
        try{await work();}catch(LcptSettingsException x){if(x.Reason=="stale_configuration")NeedsRevisionRefresh=true;Notice=x.Reason switch{"stale_configuration" or "stale_account_revision"=>T("配置版本已变化，未覆盖其他修改。请重新读取后再编辑。","Configuration revision changed. Reload before editing; no overwrite was attempted."),"host_install_required"=>T("尚未安装 LCpt，请先在设置中启用并安装。","Install LCpt from Settings first."),"host_config_upgrade_required" or "host_upgrade_required"=>T("当前 LCpt 不支持内置配置，需要兼容的配置接口升级。不会打开旧窗口。","LCpt needs the inline-configuration upgrade. Its old window will not open."),"host_config_pause_required"=>T("请先暂停 LCpt，再修改账号或名单。","Pause LCpt before changing accounts or scope."),_=>T("本机配置请求未完成。未自动重试保存，请检查状态后重新读取。","Local configuration request did not complete. Saving was not retried automatically; check status and reload.")};}catch(System.OperationCanceledException){Notice=T("操作已取消，保存结果未确认，请重新读取。","Cancelled; reload to confirm persisted state.");}finally{_busy=false;_active=null;finished.TrySetResult();Notify();}
    }
    /// <summary>
    /// Cancelling ct ends only the wait, not the running operation, and _accepting stays false.
    /// </summary>
    public async Task QuiesceAsync(CancellationToken ct=default){_accepting=false;Notify();var active=_active;if(active!=null)await active.Task.WaitAsync(ct);}
    /// <summary>
    /// Nothing else sets _accepting back to true after QuiesceAsync.
    /// </summary>
    public void ResumeAccepting(){_accepting=true;Notify();}
    /// <summary>
    /// A null property name signals that every property may have changed.
    /// </summary>
    void Notify(){PropertyChanged?.Invoke(this,new(null));}
}
