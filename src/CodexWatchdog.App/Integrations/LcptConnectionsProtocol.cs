/*
 * Parses host JSON for connection reads, discoveries, previews and applies into records, rejecting
 * any reply that breaks the expected shape or its cross-field rules. Each public entry point runs
 * inside LcptPanelProtocol.Guard and builds on shared private readers for text, identifiers,
 * arrays, revisions and booleans. Snapshot and apply replies share ReadCore, which ties each
 * section's state to its identifiers and next action. Owner and pad discovery share Discovery,
 * which ties an empty item list to setup_required and a reason code. Preview checks the granted
 * permissions against a per-kind allow-list.
 */
using System.IO;
using System.Text.Json;

namespace CodexWatchdog.App.Integrations;

public sealed record LcptConnectionPreview(
    string AccountId,
    long AccountsRevision,
    string State,
    string ConfirmationId,
    LcptConnectionSummary Summary);

public sealed record LcptConnectionsApply(
    LcptConnectionsView View,
    bool Saved,
    bool RequiresResume);

public static class LcptConnectionsProtocol
{
    public static LcptConnectionsView Read(JsonElement value)
        => LcptPanelProtocol.Guard(() => ReadCore(value, false));

    /// <summary>
    /// Only a reply with saved, requires_resume and paused all true is accepted, which is why the
    /// record is built with constant true flags.
    /// </summary>
    public static LcptConnectionsApply Apply(JsonElement value)
        => LcptPanelProtocol.Guard<LcptConnectionsApply>(() =>
        {
            var view = ReadCore(value, true);
            LcptPanelProtocol.Require(Bool(value, "saved") && Bool(value, "requires_resume") && view.Paused);
            return new(view, true, true);
        });

    /// <summary>
    /// The applied flag widens the field list given to Exact with saved and requires_resume, so one
    /// reader serves both plain snapshots and apply replies.
    /// </summary>
    private static LcptConnectionsView ReadCore(JsonElement value, bool applied)
    {
        if (applied) LcptPanelProtocol.Exact(value, "account_id", "accounts_revision", "paused", "owner", "pad", "peers", "saved", "requires_resume");
        else LcptPanelProtocol.Exact(value, "account_id", "accounts_revision", "paused", "owner", "pad", "peers");
        var owner = value.GetProperty("owner");
        var pad = value.GetProperty("pad");
        var peers = value.GetProperty("peers");
        LcptPanelProtocol.Exact(owner, "state", "instance_ids", "next_action");
        LcptPanelProtocol.Exact(pad, "state", "device_id", "target_ids", "next_action");
        LcptPanelProtocol.Exact(peers, "state", "peer_ids", "next_action");
        var ownerState = State(owner);
        var padState = State(pad);
        var peerState = State(peers);
        var ownerIds = Ids(owner, "instance_ids");
        var targets = Ids(pad, "target_ids");
        var peerIds = Ids(peers, "peer_ids");
        var device = pad.GetProperty("device_id").ValueKind == JsonValueKind.Null ? null : Id(pad, "device_id");
        // An owner is configured exactly when it has at least one instance ID; unconfigured with
        // IDs, or configured without any, is rejected.
        LcptPanelProtocol.Require((ownerState == "configured") == (ownerIds.Count > 0));
        // Equality binds tighter than the single ampersand, so both sides are evaluated. A
        // configured pad needs a device ID and at least one target, and an unconfigured pad needs
        // neither.
        LcptPanelProtocol.Require((padState == "configured") == (device is not null) & (padState == "configured") == targets.Count > 0);
        LcptPanelProtocol.Require((peerState == "configured") == peerIds.Count > 0);
        // Next accepts only the action implied by the state. For example, an owner in the
        // configured state must report open_inbox, and any other state must report discover_owner.
        return new(Id(value, "account_id"), Revision(value), Bool(value, "paused"),
            new(ownerState, ownerIds, Next(owner, ownerState == "configured" ? "open_inbox" : "discover_owner")),
            new(padState, device, targets, Next(pad, padState == "configured" ? "open_work" : "discover_pad")),
            new(peerState, peerIds, Next(peers, peerState == "configured" ? "open_peers" : "add_peer")));
    }

    public static LcptOwnerDiscovery OwnerDiscovery(JsonElement value)
        => LcptPanelProtocol.Guard(() =>
        {
            var (account, revision, state, reason, items) = Discovery(value);
            var candidates = items.EnumerateArray().Select(item =>
            {
                LcptPanelProtocol.Exact(item, "candidate_id", "instance_id", "browser", "logged_in", "account_association");
                var browser = Text(item, "browser", 64); LcptPanelProtocol.Code(browser);
                return new LcptOwnerCandidate(Id(item, "candidate_id"), Id(item, "instance_id"), browser,
                    Bool(item, "logged_in"), Association(item, false));
            }).ToArray();
            // Discovery already allows an empty list with any of four setup reasons; owner
            // discovery narrows that to owner_external_start_required.
            LcptPanelProtocol.Require(candidates.Length != 0 || reason == "owner_external_start_required");
            // Duplicate candidate IDs are rejected with an ordinal comparison, so IDs that differ
            // only in case still count as distinct.
            Unique(candidates.Select(x => x.CandidateId));
            return new LcptOwnerDiscovery(account, revision, state, reason, candidates);
        });

    public static LcptPadDiscovery PadDiscovery(JsonElement value)
        => LcptPanelProtocol.Guard(() =>
        {
            var (account, revision, state, reason, items) = Discovery(value);
            var candidates = items.EnumerateArray().Select(item =>
            {
                LcptPanelProtocol.Exact(item, "candidate_id", "device_label", "state", "account_association");
                var result = Text(item, "state", 80); LcptPanelProtocol.Code(result);
                return new LcptPadCandidate(Id(item, "candidate_id"), Text(item, "device_label", 256), result,
                    Association(item, false));
            }).ToArray();
            // Narrows the empty-list case to the three device-related reasons;
            // owner_external_start_required is not accepted for a pad.
            LcptPanelProtocol.Require(candidates.Length != 0 || reason is "adb_install_required" or "device_unavailable" or "device_approval_required");
            Unique(candidates.Select(x => x.CandidateId));
            return new LcptPadDiscovery(account, revision, state, reason, candidates);
        });

    /// <summary>
    /// Couples state, reason and items. With no items the state must be setup_required and the
    /// reason one of four codes. With at least one item the state must be available and reason_code
    /// null. Items may hold at most 256 entries.
    /// </summary>
    private static (string Account, long Revision, string State, string? Reason, JsonElement Items) Discovery(JsonElement value)
    {
        LcptPanelProtocol.Exact(value, "account_id", "accounts_revision", "state", "reason_code", "items");
        var state = Text(value, "state", 80); LcptPanelProtocol.Code(state);
        var reason = value.GetProperty("reason_code").ValueKind == JsonValueKind.Null ? null : Text(value, "reason_code", 80);
        LcptPanelProtocol.Code(reason);
        var items = Array(value, "items");
        if (items.GetArrayLength() == 0)
            LcptPanelProtocol.Require(state == "setup_required" && reason is "owner_external_start_required" or "adb_install_required" or "device_unavailable" or "device_approval_required");
        else LcptPanelProtocol.Require(state == "available" && reason is null);
        return (Id(value, "account_id"), Revision(value), state, reason, items);
    }

    /// <summary>
    /// The reply state must be exactly preview, and requires_resume must be true, so the summary is
    /// always built with true. Permissions are limited to 64 unique identifiers.
    /// </summary>
    public static LcptConnectionPreview Preview(JsonElement value)
        => LcptPanelProtocol.Guard(() =>
        {
            LcptPanelProtocol.Exact(value, "account_id", "accounts_revision", "state", "confirmation_id", "summary");
            var state = Text(value, "state", 80); LcptPanelProtocol.Code(state);
            LcptPanelProtocol.Require(state == "preview");
            var summary = value.GetProperty("summary");
            LcptPanelProtocol.Exact(summary, "kind", "identity", "permissions", "requires_resume", "account_association");
            var kind = Text(summary, "kind", 80); LcptPanelProtocol.Code(kind);
            LcptPanelProtocol.Require(kind is "owner" or "pad" or "peer");
            var permissions = Ids(summary, "permissions", 64);
            var allowed = kind switch
            {
                "owner" => new[] { "owner.session.manage", "owner.inbox.read", "content.analyze", "reply.generate", "owner.delivery.prepare", "settlement.policy.manage", "content.store" },
                "pad" => new[] { "content.analyze", "target.manage", "action.review", "source.read", "channel.send", "owner.delivery.prepare" },
                "peer" => new[] { "peer.discover", "package.prepare", "package.export", "a2a.send" },
                _ => System.Array.Empty<string>()
            };
            // Each granted permission must appear in the allow-list for its kind, compared
            // ordinally. An empty permission list passes this check.
            LcptPanelProtocol.Require(permissions.All(p => allowed.Contains(p, StringComparer.Ordinal)));
            var association = Association(summary, true);
            // Peer previews must carry not_applicable, while owner and pad previews must be
            // native_verified or owner_confirmed.
            LcptPanelProtocol.Require(kind == "peer"
                ? association == "not_applicable"
                : association is "native_verified" or "owner_confirmed");
            LcptPanelProtocol.Require(Bool(summary, "requires_resume"));
            return new LcptConnectionPreview(Id(value, "account_id"), Revision(value), state, Id(value, "confirmation_id"),
                new LcptConnectionSummary(kind, Text(summary, "identity", 1024), permissions, true, association));
        });

    private static string State(JsonElement value)
    { var result = Text(value, "state", 80); LcptPanelProtocol.Code(result); LcptPanelProtocol.Require(result is "configured" or "unconfigured"); return result; }
    /// <summary>
    /// Summaries accept native_verified, owner_confirmed or not_applicable, while discovery
    /// candidates accept only native_verified or confirmation_required.
    /// </summary>
    private static string Association(JsonElement value, bool summary)
    {
        var result = Text(value, "account_association", 80); LcptPanelProtocol.Code(result);
        LcptPanelProtocol.Require(summary
            ? result is "native_verified" or "owner_confirmed" or "not_applicable"
            : result is "native_verified" or "confirmation_required");
        return result;
    }
    private static string Next(JsonElement value, string expected)
    {
        var result = Text(value, "next_action", 80); LcptPanelProtocol.Code(result);
        LcptPanelProtocol.Require(result == expected); return result;
    }
    /// <summary>
    /// GetInt64 throws when the value is not a JSON number that fits in a long; negative revisions
    /// are rejected afterwards.
    /// </summary>
    private static long Revision(JsonElement value)
    { var result = value.GetProperty("accounts_revision").GetInt64(); LcptPanelProtocol.Require(result >= 0); return result; }
    private static bool Bool(JsonElement value, string name) => value.GetProperty(name).GetBoolean();
    /// <summary>
    /// A JSON null turns into InvalidDataException. The text must also be non-blank and free of
    /// control characters.
    /// </summary>
    private static string Text(JsonElement value, string name, int max)
    {
        var text = value.GetProperty(name).GetString() ?? throw new InvalidDataException();
        LcptPanelProtocol.Display(text, max);
        LcptPanelProtocol.Require(!string.IsNullOrWhiteSpace(text) && !text.Any(char.IsControl));
        return text;
    }
    /// <summary>
    /// Identifiers are read as text with a 192-character cap and then checked by
    /// LcptPanelProtocol.Id.
    /// </summary>
    private static string Id(JsonElement value, string name)
    { var result = Text(value, name, 192); LcptPanelProtocol.Id(result); return result; }
    /// <summary>
    /// The property must be a JSON array with at most max elements, 256 by default; the element
    /// types are checked by the caller.
    /// </summary>
    private static JsonElement Array(JsonElement value, string name, int max = 256)
    { var result = value.GetProperty(name); LcptPanelProtocol.Require(result.ValueKind == JsonValueKind.Array && result.GetArrayLength() <= max); return result; }
    /// <summary>
    /// Each element must be a non-null string passing the identifier check, and the whole list must
    /// be free of duplicates.
    /// </summary>
    private static IReadOnlyList<string> Ids(JsonElement value, string name, int max = 256)
    {
        var result = Array(value, name, max).EnumerateArray().Select(x =>
        {
            var text = x.GetString() ?? throw new InvalidDataException(); LcptPanelProtocol.Id(text); return text;
        }).ToArray(); Unique(result); return result;
    }
    /// <summary>
    /// Compares the ordinal distinct count to the full count. For example, ["a", "a"] gives 1
    /// against 2, so the check fails.
    /// </summary>
    private static void Unique(IEnumerable<string> values)
    { var result = values.ToArray(); LcptPanelProtocol.Require(result.Distinct(StringComparer.Ordinal).Count() == result.Length); }
}
