/*
 * Runs peer operations through ILcptPanelRpc. Every call goes through RequestAsync, which rejects
 * a reply if the session epoch moved during the call. Inputs are checked before sending and raise
 * "invalid_host_panel_request", while replies are checked afterwards and raise
 * "host_invalid_response". A change follows a read, then PreviewAsync on that view, then
 * ApplyAsync with the preview's confirmation id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace CodexWatchdog.App.Integrations;

public sealed record LcptPeersOptions(
    string State, IReadOnlyList<string> PeerIds);

public sealed class LcptPeersClient(ILcptPanelRpc rpc) : ILcptPeersClient
{
    public long SessionEpoch => rpc.SessionEpoch;

    public async Task<LcptPeersOptions> OptionsAsync(CancellationToken ct) =>
        LcptPeersProtocol.Options((await RequestAsync("peers.options", new { }, ct)).Result);

    public async Task<LcptPeerView> ReadAsync(string peer, string profile, CancellationToken ct)
    {
        // Checks run before the request, so a malformed id or unknown profile never reaches the
        // host.
        Select(peer, profile);
        var view = LcptPeersProtocol.Read((await RequestAsync(
            "peers.read", new { peer_id = peer, profile_id = profile }, ct)).Result);
        // The reply must echo the peer and profile that were asked for.
        Response(view.PeerId == peer && view.ProfileId == profile);
        return view;
    }

    public async Task<LcptPeerPreview> PreviewAsync(
        LcptPeerAction action,
        LcptPeerView current,
        CancellationToken ct)
    {
        // The code is spliced into the method name as peers.{code}.preview, and ApplyAsync uses
        // the matching apply name.
        var operation = LcptPeersActions.Code(action);
        // The view being previewed must also carry a snapshot id, which is sent with its revision.
        Validate(current); Identifier(current.SnapshotId);
        var preview = LcptPeersProtocol.Preview((await RequestAsync(
            $"peers.{operation}.preview",
            new
            {
                peer_id = current.PeerId,
                profile_id = current.ProfileId,
                peer_revision = current.PeerRevision,
                peer_snapshot_id = current.SnapshotId,
            }, ct)).Result);
        // A preview whose view differs from the current one in any field SameIntent compares is
        // rejected.
        Response(SameIntent(current, preview.View));
        return preview;
    }

    public async Task<LcptPeerView> ApplyAsync(
        LcptPeerAction action,
        LcptPeerPreview preview,
        CancellationToken ct)
    {
        var operation = LcptPeersActions.Code(action);
        Validate(preview.View); Identifier(preview.ConfirmationId);
        var before = preview.View;
        try
        {
            var view = LcptPeersProtocol.Read((await RequestAsync(
                $"peers.{operation}.apply",
                new
                {
                    peer_id = before.PeerId,
                    profile_id = before.ProfileId,
                    expected_revision = before.PeerRevision,
                    confirmation_id = preview.ConfirmationId,
                }, ct)).Result);
            // The apply reply must keep the same selection and must not report an older revision
            // than the previewed one.
            Response(view.Selection == before.Selection && view.PeerRevision >= before.PeerRevision);
            return view;
        }
        catch (LcptPanelException error) when (
            error.Reason is "host_invalid_response" or "session_changed")
        {
            // These two reasons are rethrown with the flag set to true; other panel reasons
            // propagate unchanged.
            throw new LcptPanelException(error.Reason, true);
        }
    }

    /// <summary>
    /// Sequences are compared element by element in order. The result is false whenever either view
    /// has RemoteCompleted set, even if every other field matches.
    /// </summary>
    public static bool SameIntent(LcptPeerView a, LcptPeerView b) =>
        a.Selection == b.Selection && a.PeerRevision == b.PeerRevision &&
        a.StateSha256 == b.StateSha256 && a.Authorized == b.Authorized &&
        a.Permissions == b.Permissions && a.PeerState == b.PeerState &&
        a.ExpiresAt == b.ExpiresAt && a.ProfileState == b.ProfileState &&
        a.TransportState == b.TransportState && a.Card.AgentId == b.Card.AgentId &&
        a.Card.Revision == b.Card.Revision && a.Card.CardSha256 == b.Card.CardSha256 &&
        a.Card.ProtocolVersion == b.Card.ProtocolVersion &&
        a.Card.RequirementsMet == b.Card.RequirementsMet &&
        a.Card.Skills.SequenceEqual(b.Card.Skills) &&
        a.Card.RequiredSkills.SequenceEqual(b.Card.RequiredSkills) &&
        a.Package == b.Package && a.Dispatch == b.Dispatch &&
        a.QueueCount == b.QueueCount && a.Queue.SequenceEqual(b.Queue) &&
        a.History.SequenceEqual(b.History) && !a.RemoteCompleted && !b.RemoteCompleted;

    private async Task<LcptPanelFrame> RequestAsync(
        string operation,
        object payload,
        CancellationToken ct)
    {
        // The epoch is read before the call. The reply is accepted only if the client's epoch is
        // unchanged and the frame is stamped with that same epoch.
        var epoch = SessionEpoch;
        var frame = await rpc.RequestAsync(operation, payload, ct);
        if (epoch != SessionEpoch || frame.SessionEpoch != epoch)
            throw new LcptPanelException("session_changed", false);
        return frame;
    }
    private static void Validate(LcptPeerView view)
    {
        Select(view.PeerId, view.ProfileId); Identifier(view.OwnerId); Identifier(view.AccountId);
        // A usable view needs a revision of at least 1 and must not be remote-completed.
        Input(view.PeerRevision >= 1 && !view.RemoteCompleted);
    }
    private static void Select(string peer, string profile)
    {
        Identifier(peer);
        // Only these two profile ids are accepted.
        Input(profile is "generic" or "wla-minimal-ingress");
    }
    private static void Identifier(string value)
    {
        try
        {
            LcptPanelProtocol.Id(value);
            // "default" is refused in any casing, such as "DEFAULT". The catch turns Id's
            // InvalidDataException into a request error.
            Input(!string.Equals(value, "default", StringComparison.OrdinalIgnoreCase));
        }
        catch (InvalidDataException)
        {
            throw new LcptPanelException("invalid_host_panel_request", false);
        }
    }
    private static void Input(bool valid)
    { if (!valid) throw new LcptPanelException("invalid_host_panel_request", false); }
    private static void Response(bool valid)
    { if (!valid) throw new LcptPanelException("host_invalid_response", false); }
}
