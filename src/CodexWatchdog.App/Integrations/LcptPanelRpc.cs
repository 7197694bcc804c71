/*
 * Sends panel operations to a host as one JSON line per request, one request at a time, over a
 * connection opened lazily. Each operation name is checked against an allow-list and wrapped in an
 * envelope with the schema and a fresh request id. The reply must have exactly the expected keys
 * and echo the same schema and id; it then becomes a frame or a panel exception whose reason comes
 * from a known set. Session-ending failures drop the connection and raise the epoch. QuiesceAsync
 * blocks new requests until ResumeAccepting, and DisposeAsync blocks them for good.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace CodexWatchdog.App.Integrations;

/// <summary>
/// Pairs a channel with an optional close callback. Disposal closes the channel first and runs the
/// callback in a finally, so the callback runs even when closing the channel throws.
/// </summary>
public sealed class LcptPanelConnection(
    LcptJsonlChannel channel,
    Func<ValueTask>? close = null) : IAsyncDisposable
{
    public LcptJsonlChannel Channel { get; } = channel;
    public async ValueTask DisposeAsync()
    {
        try { await Channel.DisposeAsync(); }
        finally { if (close is not null) await close(); }
    }
}

public sealed class LcptPanelRpc : ILcptPanelRpc, IAsyncDisposable
{
    /// <summary>
    /// Checked ordinally before the lock is taken, so an unknown or differently cased name fails
    /// without connecting.
    /// </summary>
    private static readonly HashSet<string> Operations = new(StringComparer.Ordinal)
    {
        "overview.read", "capture.read", "capture.save", "recovery.read", "read.retry",
        "vallelia.read", "vallelia.models", "vallelia.connect", "vallelia.check", "vallelia.diagnostics.enable",
        "events.list", "events.read", "assets.list", "assets.read", "assets.open",
        "archive.view.enable",
        "connections.read", "connections.owner.discover", "connections.owner.preview",
        "connections.owner.apply", "connections.pad.discover", "connections.pad.preview", "connections.pad.apply",
        "connections.peer.preview", "connections.peer.apply", "owner.options", "owner.inbox.list",
        "owner.inbox.read", "owner.tasks.read", "owner.task.step", "work.options", "work.read",
        "work.ingest", "work.settle", "work.context", "work.request", "work.generate", "work.verify",
        "work.draft", "work.approve", "work.reject", "work.edit", "work.authorize", "work.send",
        "work.reconcile", "work.status", "work.private", "peers.options", "peers.read",
        "peers.enable.preview", "peers.enable.apply", "peers.disable.preview", "peers.disable.apply",
        "peers.authorize.preview", "peers.authorize.apply", "peers.prepare.preview",
        "peers.prepare.apply", "peers.enqueue.preview", "peers.enqueue.apply", "peers.send.preview",
        "peers.send.apply", "peers.recover.preview", "peers.recover.apply", "network.status",
        "governance.status", "voice.options",
    };
    /// <summary>
    /// Host reasons outside this set collapse: failure replies become operation_unavailable, and
    /// connect errors become host_connection_failed.
    /// </summary>
    private static readonly HashSet<string> Reasons = new(StringComparer.Ordinal)
    {
        "invalid_host_panel_request", "host_install_required", "host_upgrade_required",
        "configuration_required", "host_panel_busy", "lcpt_paused", "runtime_unavailable",
        "session_changed", "session_expired", "stale_snapshot", "stale_settings_revision", "stale_configuration",
        "operation_unavailable", "stale_account_revision", "stale_vallelia_revision", "vallelia_unavailable",
        "vallelia_key_required", "vallelia_model_required", "vallelia_consent_required", "account_not_selected",
        "account_binding_changed", "source_configuration_busy", "diagnostics_consent_required",
        "directory_not_ready", "archive_scope_unavailable", "archive_authority_changed",
        "archive_event_not_found", "archive_content_too_large", "archive_asset_not_found",
        "archive_asset_pending", "archive_asset_changed", "archive_open_unavailable",
        "grant_not_found", "authorization_missing", "deletion_barrier",
        "invalid_connections_request", "connections_pause_required", "connections_busy",
        "stale_confirmation", "owner_protocol_unavailable", "owner_identity_mismatch",
        "owner_already_configured", "pad_already_configured", "conversation_not_in_scope",
        "device_unavailable", "target_lock_changed", "peer_already_configured",
        "collaboration_account_mismatch", "connections_operation_failed", "device_calibration_required",
        "manual_device_setup_required", "target_input_unavailable", "account_marker_unavailable",
        "owner_external_start_required", "adb_install_required", "device_approval_required",
        "unconfigured", "model_unavailable", "authorization_mismatch", "identity_mismatch", "work_operation_blocked",
        "public_result_blocked", "network_operation_blocked", "network_authority_rejected",
        "conflict", "account_confirmation_required", "connections_access_downgrade_unavailable",
        "authorization_expired", "authorization_revoked", "model_binding_changed", "adapter_unconfigured",
        "grant_revoked", "grant_expired", "archive_consent_required", "configuration_unavailable",
        "asset_bytes_unverified", "invalid_archive_request", "archive_integrity_failed",
        "archive_unavailable", "archive_busy", "archive_open_failed",
    };
    private readonly Func<CancellationToken, Task<LcptPanelConnection>> _connect;
    /// <summary>
    /// The default id is a Guid in N format, 32 hex characters, which passes the 1 to 64 character
    /// id check.
    /// </summary>
    private readonly Func<string> _requestId;
    /// <summary>
    /// Serializes requests. It also makes QuiesceAsync wait behind a request already in flight.
    /// </summary>
    private readonly SemaphoreSlim _serial = new(1, 1);
    private LcptPanelConnection? _connection;
    private bool _accepting = true;
    private bool _disposed;
    /// <summary>
    /// Starts at 1 and rises by one each time a live connection is dropped. It is read through
    /// Interlocked.
    /// </summary>
    private long _epoch = 1;

    public LcptPanelRpc() : this(LcptPanelProcess.ConnectAsync) { }
    public LcptPanelRpc(Func<LcptRegistration?>? discover) : this(
        ct => LcptPanelProcess.ConnectAsync(discover, ct)) { }
    public LcptPanelRpc(
        Func<CancellationToken, Task<LcptPanelConnection>> connect,
        Func<string>? requestId = null)
    {
        _connect = connect;
        _requestId = requestId ?? (() => Guid.NewGuid().ToString("N"));
    }

    public long SessionEpoch => Interlocked.Read(ref _epoch);

    public async Task<LcptPanelFrame> RequestAsync(
        string operation,
        object payload,
        CancellationToken ct)
    {
        if (!Operations.Contains(operation))
            throw new LcptPanelException("invalid_host_panel_request", false);
        await _serial.WaitAsync(ct);
        try
        {
            // Rechecked after the lock is acquired, so a request queued behind a quiesce fails as
            // busy instead of reconnecting.
            if (!_accepting || _disposed) throw new LcptPanelException("host_panel_busy", false);
            // Connects lazily and reuses the connection until a failure disconnects it. A bridge
            // that can't be opened is reported as a panel failure the sections already show.
            try { _connection ??= await _connect(ct); }
            catch (Exception error) when (error is LcptException or System.ComponentModel.Win32Exception or IOException)
            {
                // An LcptException keeps its code only when the code is a known reason. A
                // Win32Exception, an IOException or an unknown code becomes
                // host_connection_failed. Other exception types pass through unchanged.
                throw new LcptPanelException(error is LcptException { Code: var code } && Reasons.Contains(code)
                    ? code : "host_connection_failed", false);
            }
            var id = _requestId();
            // The id must be ASCII letters, digits, underscore or hyphen. For example, "a b" fails
            // because of its space.
            if (id.Length is < 1 or > 64 || id.Any(x => !char.IsAsciiLetterOrDigit(x) && x is not '_' and not '-'))
                throw new LcptPanelException("invalid_host_panel_request", false);
            var envelope = JsonSerializer.Serialize(new { schema = LcptPanelProtocol.Schema, request_id = id, operation, payload });
            try
            {
                // Each exchange gets a 150-second deadline on top of the caller's token.
                var line = await _connection.Channel.ExchangeAsync(envelope, TimeSpan.FromSeconds(150), ct);
                var (frame, failure) = LcptPanelProtocol.Guard(() =>
                {
                    // MaxDepth limits nesting to 32 levels.
                    using var document = JsonDocument.Parse(line, new JsonDocumentOptions { MaxDepth = 32 });
                    var root = document.RootElement;
                    var success = root.GetProperty("ok").GetBoolean();
                    // The required key set depends on ok: success replies carry result, and
                    // failure replies carry reason. Any extra or missing key fails the check.
                    LcptPanelProtocol.Exact(root, success
                        ? new[] { "schema", "request_id", "ok", "context", "result" }
                        : new[] { "schema", "request_id", "ok", "context", "reason" });
                    // Requiring the echoed request_id means a reply meant for another request is
                    // never accepted as this one's.
                    LcptPanelProtocol.Require(root.GetProperty("schema").GetString() == LcptPanelProtocol.Schema &&
                        root.GetProperty("request_id").GetString() == id);
                    // A null context is tolerated only on failure replies. A success reply must
                    // carry a context and an object result.
                    var context = root.GetProperty("context").ValueKind == JsonValueKind.Null
                        ? null : LcptPanelProtocol.Context(root.GetProperty("context"));
                    if (!success)
                    {
                        var reason = root.GetProperty("reason").GetString();
                        return ((LcptPanelFrame?)null, reason is not null && Reasons.Contains(reason) ? reason : "operation_unavailable");
                    }
                    LcptPanelProtocol.Require(context is not null && root.GetProperty("result").ValueKind == JsonValueKind.Object);
                    // The result is cloned so it stays valid after the parsed document is
                    // disposed. The epoch is stamped as it stands when the reply is read.
                    return (new LcptPanelFrame(context, root.GetProperty("result").Clone(), SessionEpoch),
                        (string?)null);
                });
                if (failure is not null)
                {
                    // These four reasons mean the session is gone, so the connection is dropped
                    // and the next request reconnects. Other failures keep the connection.
                    if (failure is "session_changed" or "session_expired" or "runtime_unavailable" or "lcpt_paused")
                        await DisconnectAsync();
                    throw new LcptPanelException(failure, false);
                }
                return frame!;
            }
            catch (LcptChannelException error)
            {
                // A channel error drops the connection, since the channel refuses further
                // exchanges once it has failed. Whether the request may have run is passed on as
                // OutcomeUncertain.
                await DisconnectAsync();
                throw new LcptPanelException(
                    error.Reason == "request_timeout" ? "host_timeout" : "host_connection_failed",
                    error.RequestMayHaveExecuted);
            }
            catch (LcptPanelException error) when (error.Reason == "host_invalid_response")
            {
                // The request was already sent, so the outcome is reported as uncertain, and the
                // connection is dropped before the next request.
                await DisconnectAsync();
                throw new LcptPanelException("host_invalid_response", true);
            }
        }
        finally { _serial.Release(); }
    }

    public async Task QuiesceAsync(CancellationToken ct)
    {
        // Cleared before waiting, so requests queued behind the current one fail as busy. If
        // waiting is cancelled, acceptance stays off.
        _accepting = false;
        await _serial.WaitAsync(ct);
        try { await DisconnectAsync(); }
        finally { _serial.Release(); }
    }
    /// <summary>
    /// Has no effect after disposal, so a disposed RPC cannot be reopened.
    /// </summary>
    public void ResumeAccepting() { if (!_disposed) _accepting = true; }
    private async Task DisconnectAsync()
    {
        // The field is cleared before disposing, so it is null even if disposal throws. The epoch
        // rises only when a connection existed; for example, dropping a connection at epoch 1
        // makes it 2, while frames read earlier keep 1.
        var connection = _connection;
        _connection = null;
        if (connection is null) return;
        Interlocked.Increment(ref _epoch);
        await connection.DisposeAsync();
    }
    public async ValueTask DisposeAsync()
    {
        // Set before quiescing so that ResumeAccepting cannot re-enable requests. The wait uses no
        // token, so disposal waits for any request in flight.
        _disposed = true;
        await QuiesceAsync(CancellationToken.None);
    }
}
