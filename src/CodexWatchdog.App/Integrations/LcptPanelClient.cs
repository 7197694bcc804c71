/*
 * Typed facade over a panel RPC. Each public method first checks its arguments locally, then sends
 * one named operation with an anonymous payload, and finally converts the reply's result through
 * LcptPanelProtocol. Bad arguments throw LcptPanelException with reason invalid_host_panel_request
 * before any request is sent. The session epoch, quiesce, resume and dispose calls pass straight
 * through to the RPC.
 */
namespace CodexWatchdog.App.Integrations;

public sealed class LcptPanelClient : ILcptPanelClient, IAsyncDisposable
{
    private readonly ILcptPanelRpc _rpc;

    public LcptPanelClient(ILcptPanelRpc rpc)
    {
        _rpc = rpc;
    }

    /// <summary>
    /// The parameterless form builds a default LcptPanelRpc, so this client owns and disposes a
    /// fresh RPC.
    /// </summary>
    public LcptPanelClient()
        : this(new LcptPanelRpc())
    {
    }

    public long SessionEpoch => _rpc.SessionEpoch;

    public async Task<LcptPanelOverview> ReadOverviewAsync(
        CancellationToken ct)
    {
        // Read operations send an empty object as their payload.
        LcptPanelFrame frame = await _rpc.RequestAsync(
            "overview.read", new { }, ct);
        return LcptPanelProtocol.Overview(frame.Result);
    }

    public async Task<LcptCaptureView> ReadCaptureAsync(
        CancellationToken ct)
    {
        LcptPanelFrame frame = await _rpc.RequestAsync(
            "capture.read", new { }, ct);
        return LcptPanelProtocol.Capture(frame.Result);
    }

    public async Task<LcptCaptureUpdate> SaveIntervalAsync(
        int seconds,
        long expectedRevision,
        CancellationToken ct)
    {
        // The interval must be 1 to 3600 seconds and the revision non-negative. For example, 0 or
        // 3601 seconds fails here without contacting the host.
        Input(
            seconds >= 1
                && seconds <= 3600
                && expectedRevision >= 0);
        LcptPanelFrame frame = await _rpc.RequestAsync(
            "capture.save",
            new
            {
                captureIntervalSeconds = seconds,
                expectedRevision,
            },
            ct);
        return LcptPanelProtocol.CaptureUpdate(frame.Result);
    }

    /// <summary>
    /// Both recovery entry points share RecoveryAsync. A null revision selects recovery.read, and a
    /// revision value selects read.retry with that scopeRevision.
    /// </summary>
    public Task<LcptRecoveryView> ReadRecoveryAsync(
        string account,
        CancellationToken ct) =>
        RecoveryAsync(account, null, ct);

    public Task<LcptRecoveryView> RetryReadAsync(
        string account,
        long scopeRevision,
        CancellationToken ct) =>
        RecoveryAsync(account, scopeRevision, ct);

    private async Task<LcptRecoveryView> RecoveryAsync(
        string account,
        long? revision,
        CancellationToken ct)
    {
        Identifier(account);
        Input(revision is null || revision >= 0);
        LcptPanelFrame frame = revision is { } value
            ? await _rpc.RequestAsync(
                "read.retry",
                new { accountId = account, scopeRevision = value },
                ct)
            : await _rpc.RequestAsync(
                "recovery.read", new { accountId = account }, ct);
        LcptRecoveryView view =
            LcptPanelProtocol.Recovery(frame.Result);
        // A reply for a different account is rejected. It is thrown after RequestAsync returns, so
        // unlike the same reason raised inside the RPC, it does not drop the connection.
        return view.AccountId == account
            ? view
            : throw new LcptPanelException(
                "host_invalid_response");
    }

    public async Task<LcptValleliaView> ReadValleliaAsync(
        CancellationToken ct)
    {
        LcptPanelFrame frame = await _rpc.RequestAsync(
            "vallelia.read", new { }, ct);
        return LcptPanelProtocol.Vallelia(frame.Result);
    }

    public async Task<IReadOnlyList<string>> ReadModelsAsync(
        string key,
        CancellationToken ct)
    {
        Key(key);
        LcptPanelFrame frame = await _rpc.RequestAsync(
            "vallelia.models", new { apiKey = key }, ct);
        return LcptPanelProtocol.Models(frame.Result);
    }

    public async Task<LcptValleliaView> ConnectValleliaAsync(
        string key,
        string model,
        long revision,
        long accountsRevision,
        CancellationToken ct)
    {
        Key(key);
        // The model must be non-blank, at most 256 characters and free of control characters. Both
        // revisions must be non-negative.
        Input(!string.IsNullOrWhiteSpace(model)
            && model.Length <= 256
            && !model.Any(char.IsControl)
            && revision >= 0
            && accountsRevision >= 0);
        // acknowledgeRestart is always sent as true, so every connect request carries the restart
        // acknowledgement.
        LcptPanelFrame frame = await _rpc.RequestAsync(
            "vallelia.connect",
            new
            {
                apiKey = key,
                model,
                revision,
                accountsRevision,
                acknowledgeRestart = true,
            },
            ct);
        return LcptPanelProtocol.Vallelia(frame.Result);
    }

    public async Task<LcptValleliaView> CheckValleliaAsync(
        CancellationToken ct)
    {
        LcptPanelFrame frame = await _rpc.RequestAsync(
            "vallelia.check", new { }, ct);
        return LcptPanelProtocol.Vallelia(frame.Result);
    }

    private static void Key(string key)
    {
        // A null key passes this check. A non-null key must be 1 to 8192 characters with no
        // control characters.
        Input(key is null
            || (key.Length >= 1
                && key.Length <= 8192
                && !key.Any(char.IsControl)));
    }

    /// <summary>
    /// Converts the protocol's InvalidDataException for a bad identifier into the same panel
    /// exception used for every other rejected argument.
    /// </summary>
    private static void Identifier(string id)
    {
        try
        {
            LcptPanelProtocol.Id(id);
        }
        catch (InvalidDataException)
        {
            throw new LcptPanelException(
                "invalid_host_panel_request");
        }
    }

    private static void Input(bool valid)
    {
        if (!valid)
        {
            throw new LcptPanelException(
                "invalid_host_panel_request");
        }
    }

    /// <summary>
    /// Quiesce, resume and dispose forward to the RPC, which owns the connection state.
    /// </summary>
    public Task QuiesceAsync(CancellationToken ct) =>
        _rpc.QuiesceAsync(ct);

    public void ResumeAccepting() => _rpc.ResumeAccepting();

    public ValueTask DisposeAsync() => _rpc.DisposeAsync();
}
