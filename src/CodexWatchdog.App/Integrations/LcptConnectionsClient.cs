/*
 * Validates connection requests locally, sends them through the panel RPC and checks each reply
 * against what was asked before returning it. Every public method first rejects bad input with
 * invalid_connections_request, then goes through RequestAsync, which compares the session epoch
 * before and after the call and against the reply frame. Replies are parsed by
 * LcptConnectionsProtocol and then cross-checked: matching account, the expected revision and
 * preview kind, a paused context, and permissions consistent with the requested access. A failed
 * cross-check raises host_invalid_response. Preview and apply are separate calls, and apply takes
 * a confirmation identifier plus the revision.
 */
namespace CodexWatchdog.App.Integrations;

/// <summary>Request-only adapter. The host owns authority and returns the connection state.</summary>
public sealed class LcptConnectionsClient : ILcptConnectionsClient
{
    private readonly ILcptPanelRpc rpc;
    public LcptConnectionsClient(ILcptPanelRpc rpc) { this.rpc = rpc; }
    /// <summary>
    /// Passes through the RPC's current epoch, the same value RequestAsync compares to detect a
    /// session change.
    /// </summary>
    public long SessionEpoch => rpc.SessionEpoch;
    /// <summary>
    /// The host reply must name the same account that was requested; a parsed view for any other
    /// account is rejected as host_invalid_response.
    /// </summary>
    public async Task<LcptConnectionsView> ReadAsync(string account, CancellationToken ct)
    { Identifier(account); var f = await RequestAsync("connections.read", new { account }, ct); var v = LcptConnectionsProtocol.Read(f.Result); Response(v.AccountId == account); return v; }
    public async Task<LcptOwnerDiscovery> DiscoverOwnerAsync(string account, CancellationToken ct)
    { Identifier(account); var f = await RequestAsync("connections.owner.discover", new { account }, ct); var v = LcptConnectionsProtocol.OwnerDiscovery(f.Result); Response(v.AccountId == account); return v; }
    /// <summary>
    /// The preview's account association must reflect acknowledgeAccount: true expects
    /// owner_confirmed, false expects native_verified. For inbox access every granted permission
    /// must be owner.session.manage or owner.inbox.read. Assistant access gets no permission check
    /// here beyond the owner allow-list applied by LcptConnectionsProtocol.Preview.
    /// </summary>
    public async Task<LcptConnectionPreview> PreviewOwnerAsync(string account, string candidate, string access, bool acknowledgeAccount, long revision, CancellationToken ct)
    { Identifier(account); Identifier(candidate); Input(revision >= 0 && access is "inbox" or "assistant"); var f = await RequestAsync("connections.owner.preview", new { account, candidate, access, acknowledgeAccount, revision }, ct); var v = Preview(f, account, revision, "owner"); Response(v.Summary.AccountAssociation == (acknowledgeAccount ? "owner_confirmed" : "native_verified") && (access != "inbox" || v.Summary.Permissions.All(p => p is "owner.session.manage" or "owner.inbox.read"))); return v; }
    public Task<LcptConnectionsApply> ApplyOwnerAsync(string account, string confirmation, long revision, CancellationToken ct) => ApplyAsync("connections.owner.apply", account, confirmation, revision, ct);
    public async Task<LcptPadDiscovery> DiscoverPadAsync(string account, CancellationToken ct)
    { Identifier(account); var f = await RequestAsync("connections.pad.discover", new { account }, ct); var v = LcptConnectionsProtocol.PadDiscovery(f.Result); Response(v.AccountId == account); return v; }
    /// <summary>
    /// Two reply rules come from the request: review access must not be granted channel.send, and a
    /// request without ownerInstanceId must not be granted owner.delivery.prepare. The association
    /// check matches the owner preview, and navigationLabel must be non-blank, at most 128
    /// characters, with no control characters.
    /// </summary>
    public async Task<LcptConnectionPreview> PreviewPadAsync(string account, string candidate, string conversation, string navigationLabel, string access, bool acknowledgeAccount, string? ownerInstanceId, long revision, CancellationToken ct)
    { Identifier(account); Identifier(candidate); Identifier(conversation); Text(navigationLabel, 128); if (ownerInstanceId is not null) Identifier(ownerInstanceId); Input(revision >= 0 && access is "review" or "send"); var f = await RequestAsync("connections.pad.preview", new { account, candidate, conversation, navigationLabel, access, acknowledgeAccount, ownerInstanceId, revision }, ct); var v = Preview(f, account, revision, "pad"); Response(v.Summary.AccountAssociation == (acknowledgeAccount ? "owner_confirmed" : "native_verified") && (access != "review" || !v.Summary.Permissions.Contains("channel.send", StringComparer.Ordinal)) && (ownerInstanceId is not null || !v.Summary.Permissions.Contains("owner.delivery.prepare", StringComparer.Ordinal))); return v; }
    public Task<LcptConnectionsApply> ApplyPadAsync(string account, string confirmation, long revision, CancellationToken ct) => ApplyAsync("connections.pad.apply", account, confirmation, revision, ct);
    public async Task<LcptConnectionPreview> PreviewPeerAsync(string account, string peer, string endpoint, string networkScope, string skill, string credential, string access, long revision, CancellationToken ct)
    {
        Identifier(account); Identifier(peer); Identifier(skill); Text(endpoint, 2048); Text(credential, 3072);
        // The credential must be 16 to 3072 characters, using only ASCII letters, digits and the
        // characters - . _ ~. Any other character fails the request before it is sent.
        Input(revision >= 0 && networkScope is "lan" or "vpn" && access is "observe" or "exchange" && credential.Length >= 16 && credential.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_' or '~'));
        // The endpoint must be an absolute https URI with no user info, query or fragment, and its
        // path must be exactly /a2a/inbound.
        Input(Uri.TryCreate(endpoint, UriKind.Absolute, out var uri) && uri.Scheme == "https" && uri.UserInfo.Length == 0 && uri.AbsolutePath == "/a2a/inbound" && uri.Query.Length == 0 && uri.Fragment.Length == 0);
        var f = await RequestAsync("connections.peer.preview", new { account, peer, endpoint, networkScope, skill, credential, access, revision }, ct);
        var v = Preview(f, account, revision, "peer");
        // With observe access, every granted permission must be peer.discover, and an empty list
        // also passes. With exchange access, all three of package.prepare, package.export and
        // a2a.send must be present, and other allow-listed peer permissions may appear too.
        if (access == "observe") Response(v.Summary.Permissions.All(p => p == "peer.discover"));
        else Response(new[]{"package.prepare","package.export","a2a.send"}.All(p => v.Summary.Permissions.Contains(p, StringComparer.Ordinal)));
        return v;
    }
    public Task<LcptConnectionsApply> ApplyPeerAsync(string account, string confirmation, long revision, CancellationToken ct) => ApplyAsync("connections.peer.apply", account, confirmation, revision, ct);

    /// <summary>
    /// Shared by the three apply methods, which differ only in operation name. The returned view
    /// must be for the same account, its revision may be equal to or higher than the one sent, and
    /// the frame context must report paused.
    /// </summary>
    private async Task<LcptConnectionsApply> ApplyAsync(string operation, string account, string confirmation, long revision, CancellationToken ct)
    { Identifier(account); Identifier(confirmation); Input(revision >= 0); var f = await RequestAsync(operation, new { account, confirmation, revision }, ct); var v = LcptConnectionsProtocol.Apply(f.Result); Response(v.View.AccountId == account && v.View.AccountsRevision >= revision && f.Context.Paused); return v; }
    /// <summary>
    /// The epoch is read before awaiting so that a session swap during the call is caught either
    /// through the RPC's own epoch or through the frame's epoch. The resulting session_changed
    /// exception passes true only for operations ending in .apply.
    /// </summary>
    private async Task<LcptPanelFrame> RequestAsync(string operation, object payload, CancellationToken ct)
    { var epoch = rpc.SessionEpoch; var f = await rpc.RequestAsync(operation, payload, ct); if (rpc.SessionEpoch != epoch || f.SessionEpoch != epoch) throw new LcptPanelException("session_changed", operation.EndsWith(".apply", StringComparison.Ordinal)); return f; }
    /// <summary>
    /// Unlike apply, a preview must echo the exact revision that was sent, and its summary kind
    /// must match the calling surface (owner, pad or peer).
    /// </summary>
    private static LcptConnectionPreview Preview(LcptPanelFrame f, string account, long revision, string kind) { var v = LcptConnectionsProtocol.Preview(f.Result); Response(v.AccountId == account && v.AccountsRevision == revision && v.Summary.Kind == kind && f.Context.Paused); return v; }
    /// <summary>
    /// Only InvalidDataException from the identifier check is turned into
    /// invalid_connections_request; any other exception propagates unchanged.
    /// </summary>
    private static void Identifier(string value) { try { LcptPanelProtocol.Id(value); } catch (InvalidDataException) { throw new LcptPanelException("invalid_connections_request", false); } }
    /// <summary>
    /// Rejects null, empty or whitespace-only text, text longer than max and text containing any
    /// control character.
    /// </summary>
    private static void Text(string value, int max) => Input(!string.IsNullOrWhiteSpace(value) && value.Length <= max && !value.Any(char.IsControl));
    private static void Input(bool valid) { if (!valid) throw new LcptPanelException("invalid_connections_request", false); }
    private static void Response(bool valid) { if (!valid) throw new LcptPanelException("host_invalid_response", false); }
}
