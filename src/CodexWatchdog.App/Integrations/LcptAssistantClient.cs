/*
 * Sends assistant-panel requests through an ILcptPanelRpc and checks each reply before handing it
 * back. Every public method first checks its own arguments through Ids or Input, which throw
 * "invalid_host_panel_request". It then calls CallAsync with an operation name and an anonymous
 * payload, parses the result with LcptAssistantProtocol, and uses Bind to check that the reply
 * echoes the requested ids. Bind throws "host_invalid_response" when it does not. Step and edit
 * calls also require the returned snapshot id to differ from the one sent.
 */
using System.IO;

namespace CodexWatchdog.App.Integrations;

public sealed class LcptAssistantClient : ILcptAssistantClient
{
    private readonly ILcptPanelRpc _rpc;
    public LcptAssistantClient(ILcptPanelRpc rpc) { _rpc = rpc; }
    /// <summary>
    /// Reads straight through to the rpc, so it moves whenever the rpc's session epoch does.
    /// </summary>
    public long SessionEpoch => _rpc.SessionEpoch;

    public async Task<LcptOwnerOptions> ReadOwnerOptionsAsync(CancellationToken ct) =>
        LcptAssistantProtocol.OwnerOptions((await CallAsync("owner.options", new { }, ct)).Result);

    public async Task<LcptWorkOptions> ReadWorkOptionsAsync(CancellationToken ct) =>
        LcptAssistantProtocol.WorkOptions((await CallAsync("work.options", new { }, ct)).Result);

    public async Task<LcptOwnerInboxPage> ListInboxAsync(string account, string instance, int offset, int limit, CancellationToken ct)
    {
        Ids(account, instance);
        // Offset is limited to 0 through 50,000 and limit to 1 through 100; values outside these
        // throw before any request is sent.
        Input(offset is >= 0 and <= 50000 && limit is >= 1 and <= 100);
        var page = LcptAssistantProtocol.Inbox((await CallAsync("owner.inbox.list", new { account_id = account, instance_id = instance, offset, limit }, ct)).Result);
        // The page must echo account, instance, offset and limit exactly, so a reply meant for
        // another request is rejected.
        Bind(page.AccountId == account && page.InstanceId == instance && page.Offset == offset && page.Limit == limit);
        return page;
    }

    public async Task<LcptOwnerInboxOriginal> ReadInboxAsync(string account, string instance, string inboxEvent, CancellationToken ct)
    {
        Ids(account, instance, inboxEvent);
        var item = LcptAssistantProtocol.InboxOriginal((await CallAsync("owner.inbox.read", new { account_id = account, instance_id = instance, inbox_event_id = inboxEvent }, ct)).Result);
        Bind(item.AccountId == account && item.InstanceId == instance && item.Item.InboxEventId == inboxEvent);
        return item;
    }

    public async Task<LcptOwnerTaskView> ReadOwnerTasksAsync(string account, string instance, CancellationToken ct)
    {
        Ids(account, instance);
        var view = LcptAssistantProtocol.OwnerTasks((await CallAsync("owner.tasks.read", new { account_id = account, instance_id = instance }, ct)).Result);
        Bind(view.AccountId == account && view.InstanceId == instance);
        return view;
    }

    public async Task<LcptOwnerTaskView> StepOwnerTaskAsync(string account, string instance, LcptOwnerTaskStage stage, string snapshot, CancellationToken ct)
    {
        Ids(account, instance, snapshot);
        var wire = LcptAssistantProtocol.OwnerStage(stage);
        var view = LcptAssistantProtocol.OwnerTasks((await CallAsync("owner.task.step", new { account_id = account, instance_id = instance, outcome = wire, snapshot_id = snapshot }, ct)).Result);
        // The snapshot id must change, so a reply that still carries the sent snapshot is treated
        // as an invalid response.
        Bind(view.AccountId == account && view.InstanceId == instance && view.SnapshotId != snapshot);
        return view;
    }

    public async Task<LcptWorkMetadata> ReadWorkAsync(string work, string target, CancellationToken ct)
    {
        Ids(work, target);
        return Work(LcptAssistantProtocol.Work((await CallAsync("work.read", new { work_id = work, target_id = target }, ct)).Result), work, target);
    }

    public async Task<LcptWorkMetadata> StepWorkAsync(string work, string target, LcptWorkStage stage, string snapshot, CancellationToken ct)
    {
        // Private and Edit stages are turned away here, before WorkStage converts the stage; they
        // are reached only through ReadPrivateAsync and EditAsync.
        Input(stage is not LcptWorkStage.Private and not LcptWorkStage.Edit);
        var wire = LcptAssistantProtocol.WorkStage(stage);
        Ids(work, target, snapshot);
        // The operation name is built as "work." followed by the wire form of the stage.
        var metadata = Work(LcptAssistantProtocol.Work((await CallAsync("work." + wire, new { work_id = work, target_id = target, snapshot_id = snapshot }, ct)).Result), work, target);
        Bind(metadata.SnapshotId != snapshot);
        return metadata;
    }

    public async Task<LcptAssistantPrivate> ReadPrivateAsync(string work, string target, string snapshot, CancellationToken ct)
    {
        Ids(work, target, snapshot);
        var value = LcptAssistantProtocol.Private((await CallAsync("work.private", new { work_id = work, target_id = target, snapshot_id = snapshot }, ct)).Result);
        // The return value is dropped; the call is made only so Work's id check can throw.
        Work(value.Metadata, work, target);
        Bind(value.Metadata.SnapshotId != snapshot);
        return value;
    }

    public async Task<LcptWorkMetadata> EditAsync(string work, string target, string snapshot, string text, CancellationToken ct)
    {
        Ids(work, target, snapshot);
        // The edit text is checked locally before sending, and a rejected text throws
        // invalid_host_panel_request.
        Input(LcptAssistantProtocol.ValidEdit(text));
        var metadata = Work(LcptAssistantProtocol.Work((await CallAsync("work.edit", new { work_id = work, target_id = target, snapshot_id = snapshot, text }, ct)).Result), work, target);
        Bind(metadata.SnapshotId != snapshot);
        return metadata;
    }

    private async Task<LcptPanelFrame> CallAsync(string operation, object payload, CancellationToken ct)
    {
        // The epoch is read before the request. The reply fails as "session_changed" if either the
        // epoch in the result frame or the rpc's epoch after the await differs from it. For
        // example, a request started at epoch 3 that returns after a reconnect to epoch 4 is
        // thrown away.
        var epoch = _rpc.SessionEpoch;
        var result = await _rpc.RequestAsync(operation, payload, ct);
        if (result.SessionEpoch != epoch || _rpc.SessionEpoch != epoch) throw new LcptPanelException("session_changed", false);
        return result;
    }

    /// <summary>
    /// Checks that work metadata names the requested work and target, then returns the value
    /// unchanged so calls can be nested.
    /// </summary>
    private static LcptWorkMetadata Work(LcptWorkMetadata value, string work, string target)
    {
        Bind(value.WorkId == work && value.TargetId == target);
        return value;
    }

    /// <summary>
    /// Each id is checked in order, and the InvalidDataException from Identifier is turned into an
    /// invalid_host_panel_request error.
    /// </summary>
    private static void Ids(params string[] values)
    {
        try { foreach (var value in values) LcptAssistantProtocol.Identifier(value); }
        catch (InvalidDataException) { throw new LcptPanelException("invalid_host_panel_request", false); }
    }
    /// <summary>
    /// Input marks a bad caller argument, and Bind marks a reply that does not match its request.
    /// </summary>
    private static void Input(bool value) { if (!value) throw new LcptPanelException("invalid_host_panel_request", false); }
    private static void Bind(bool value) { if (!value) throw new LcptPanelException("host_invalid_response", false); }
}
