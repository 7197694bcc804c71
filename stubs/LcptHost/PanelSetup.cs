// Stand-in for the separately installed LCpt host program (see Program.cs); not the product.
using System.Text.Json.Nodes;
using static LcptHost.Wire;

namespace LcptHost;

/// <summary>The archive (pages, consent, detail, open) and the connection setup operations.</summary>
public static partial class Panel
{
    private static JsonObject Page(JsonObject state, JsonObject p, bool events)
    {
        var account = AccountId(Data.Account(state, Text(p, "AccountId")));
        int offset = (int)Number(p, "Offset"), limit = (int)Number(p, "Limit");
        if (offset < 0 || limit is < 1 or > 100) throw new Refusal("invalid_archive_request");
        var filter = Text(p, events ? "ConversationId" : "EventId");
        if (events && filter is not null && !Strings(Data.Scope(state, account)["ids"]).Contains(filter)) throw new Refusal("archive_scope_unavailable");
        var all = (events ? Data.Events(state, account) : Data.Assets(state, account))
            .Where(x => filter is null || (string)x[events ? "conversation_id" : "event_id"]! == filter).ToArray();
        return new JsonObject
        {
            ["account_id"] = account,
            ["scope_revision"] = Long(Data.Scope(state, account)["revision"]),
            ["view_authorized"] = Authorized(state, account),
            ["offset"] = offset,
            ["limit"] = limit,
            ["total"] = all.Length,
            ["next_offset"] = offset + limit < all.Length ? offset + limit : null,
            ["items"] = new JsonArray(all.Skip(offset).Take(limit).Select(x => (JsonNode)x).ToArray()),
        };
    }

    private static bool Authorized(JsonObject state, string account) => (bool?)state["view_authorized"]![account] ?? false;

    private static JsonObject Detail(JsonObject state, string account, JsonObject item) => new()
    {
        ["account_id"] = account,
        ["scope_revision"] = Long(Data.Scope(state, account)["revision"]),
        ["view_authorized"] = true,
        ["item"] = item,
    };

    private static string Viewer(JsonObject state, JsonObject p)
    {
        var account = AccountId(Data.Account(state, Text(p, "AccountId")));
        return Authorized(state, account) ? account : throw new Refusal("authorization_missing");
    }

    private static JsonObject EventDetail(JsonObject state, JsonObject p)
    {
        var account = Viewer(state, p);
        var id = Text(p, "EventId");
        var item = Data.Events(state, account).FirstOrDefault(e => (string)e["event_id"]! == id) ?? throw new Refusal("archive_event_not_found");
        var conversation = (string)item["conversation_id"]!;
        var inbound = (string)item["direction"]! == "inbound";
        item["sender_id"] = inbound ? (string?)Data.Find(state, conversation)?["wechat_id"] is { Length: > 0 } w ? w : conversation : "self";
        item["text"] = $"{(string)item["message_kind"]!} message {id![^2..]} in {(string?)Data.Find(state, conversation)?["display_name"] ?? conversation}";
        item["links"] = id.EndsWith('4') ? Strings([$"https://example.org/{conversation}/{id[^2..]}"]) : new JsonArray();
        return Detail(state, account, item);
    }

    private static JsonObject FindAsset(JsonObject state, string account, JsonObject p) =>
        Data.Assets(state, account).FirstOrDefault(a => (string)a["asset_id"]! == Text(p, "AssetId")) ?? throw new Refusal("archive_asset_not_found");

    private static JsonObject AssetDetail(JsonObject state, JsonObject p)
    {
        var account = Viewer(state, p);
        var item = FindAsset(state, account, p);
        item["integrity_verified"] = (bool)item["archived"]!;
        item["open_available"] = (bool)item["archived"]!;
        return Detail(state, account, item);
    }

    private static JsonObject OpenAsset(JsonObject state, JsonObject p)
    {
        var account = Viewer(state, p);
        var item = FindAsset(state, account, p);
        if ((bool)item["pending"]!) throw new Refusal("archive_asset_pending");
        return new JsonObject { ["account_id"] = account, ["asset_id"] = (string)item["asset_id"]!, ["opened"] = true, ["mode"] = "containing_folder" };
    }

    private static JsonObject EnableView(JsonObject state, JsonObject p)
    {
        var account = AccountId(Data.Account(state, Text(p, "AccountId")));
        if (!Flag(p, "Confirmed")) throw new Refusal("archive_consent_required");
        var revision = Long(Data.Scope(state, account)["revision"]);
        if (Number(p, "ScopeRevision") != revision) throw new Refusal("stale_configuration");
        state["view_authorized"]![account] = true;
        return new JsonObject { ["account_id"] = account, ["scope_revision"] = revision, ["view_authorized"] = true };
    }

    private static JsonObject Connections(JsonObject state, string account)
    {
        var c = Data.Connection(state, account);
        var owner = c["owner"]!.AsArray();
        var targets = c["targets"]!.AsArray();
        var peers = c["peers"]!.AsArray();
        var pad = c["device"] is not null && targets.Count > 0;
        return new JsonObject
        {
            ["account_id"] = account,
            ["accounts_revision"] = Long(state["accounts_revision"]),
            ["paused"] = (bool)state["paused"]!,
            ["owner"] = new JsonObject { ["state"] = owner.Count > 0 ? "configured" : "unconfigured", ["instance_ids"] = owner.DeepClone(), ["next_action"] = owner.Count > 0 ? "open_inbox" : "discover_owner" },
            ["pad"] = new JsonObject
            {
                ["state"] = pad ? "configured" : "unconfigured", ["device_id"] = pad ? (string?)c["device"] : null,
                ["target_ids"] = pad ? Strings(targets.Select(t => (string)t!["target_id"]!)) : new JsonArray(), ["next_action"] = pad ? "open_work" : "discover_pad",
            },
            ["peers"] = new JsonObject { ["state"] = peers.Count > 0 ? "configured" : "unconfigured", ["peer_ids"] = peers.DeepClone(), ["next_action"] = peers.Count > 0 ? "open_peers" : "add_peer" },
        };
    }

    private static JsonObject Discover(JsonObject state, JsonObject p, string list, string emptyReason)
    {
        var account = AccountId(Data.Account(state, Text(p, "account")));
        var items = state[list]!.AsArray().Select(x => x!.DeepClone().AsObject()).ToArray();
        foreach (var item in items) item.Remove("device_id");
        return new JsonObject
        {
            ["account_id"] = account,
            ["accounts_revision"] = Long(state["accounts_revision"]),
            ["state"] = items.Length > 0 ? "available" : "setup_required",
            ["reason_code"] = items.Length > 0 ? null : emptyReason,
            ["items"] = new JsonArray(items.Select(x => (JsonNode)x).ToArray()),
        };
    }

    /// <summary>
    /// A setup preview needs the host paused and the current accounts revision; it stores a
    /// one-use confirmation for the exact setup it describes.
    /// </summary>
    private static JsonObject PreviewConnection(JsonObject state, string kind, JsonObject p)
    {
        var account = AccountId(Data.Account(state, Text(p, "account")));
        if (!(bool)state["paused"]!) throw new Refusal("connections_pause_required");
        var revision = Number(p, "revision");
        if (revision != Long(state["accounts_revision"])) throw new Refusal("stale_account_revision");
        var c = Data.Connection(state, account);
        var acknowledged = Flag(p, "acknowledgeAccount");
        var access = Need(p, "access");
        JsonObject setup;
        string identity, association;
        string[] permissions;
        if (kind == "owner")
        {
            if (c["owner"]!.AsArray().Count > 0) throw new Refusal("owner_already_configured");
            var producer = Candidate(state, "owner_producers", Need(p, "candidate"));
            association = Association(producer, acknowledged);
            permissions = access switch
            {
                "inbox" => ["owner.session.manage", "owner.inbox.read"],
                "assistant" => ["owner.session.manage", "owner.inbox.read", "content.analyze", "reply.generate", "owner.delivery.prepare", "settlement.policy.manage", "content.store"],
                _ => throw new Refusal("invalid_connections_request"),
            };
            identity = $"FileHelper {(string)producer["instance_id"]!} · {(string)producer["browser"]!}";
            setup = new JsonObject { ["instance_id"] = (string)producer["instance_id"]! };
        }
        else if (kind == "pad")
        {
            if (c["device"] is not null) throw new Refusal("pad_already_configured");
            var pad = Candidate(state, "pads", Need(p, "candidate"));
            var conversation = Need(p, "conversation");
            if (!Strings(Data.Scope(state, account)["ids"]).Contains(conversation)) throw new Refusal("conversation_not_in_scope");
            var owner = Text(p, "ownerInstanceId");
            if (owner is not null && !Strings(c["owner"]).Contains(owner)) throw new Refusal("account_binding_changed");
            if (access is not ("review" or "send")) throw new Refusal("invalid_connections_request");
            association = Association(pad, acknowledged);
            permissions = [.. new[] { "content.analyze", "target.manage", "action.review", "source.read" },
                .. access == "send" ? new[] { "channel.send" } : [], .. owner is null ? [] : new[] { "owner.delivery.prepare" }];
            identity = $"{(string)pad["device_label"]!} · {conversation} · {Need(p, "navigationLabel")}";
            setup = new JsonObject { ["device_id"] = (string)pad["device_id"]!, ["conversation_id"] = conversation };
        }
        else
        {
            var peer = Need(p, "peer");
            if (Strings(c["peers"]).Contains(peer)) throw new Refusal("peer_already_configured");
            var endpoint = Uri.TryCreate(Need(p, "endpoint"), UriKind.Absolute, out var uri) && uri.Scheme == "https" && uri.AbsolutePath == "/a2a/inbound" ? uri : null;
            if (endpoint is null || Need(p, "credential").Length < 16 || Need(p, "networkScope") is not ("lan" or "vpn")) throw new Refusal("invalid_connections_request");
            permissions = access switch
            {
                "observe" => ["peer.discover"],
                "exchange" => ["peer.discover", "package.prepare", "package.export", "a2a.send"],
                _ => throw new Refusal("invalid_connections_request"),
            };
            association = "not_applicable";
            identity = $"{peer} · {endpoint} · skill {Need(p, "skill")}";
            setup = new JsonObject { ["peer_id"] = peer, ["access"] = access };
        }
        var confirmation = Id(state, "confirm");
        setup["kind"] = kind; setup["account"] = account; setup["used"] = false;
        state["confirmations"]![confirmation] = setup;
        return new JsonObject
        {
            ["account_id"] = account,
            ["accounts_revision"] = revision,
            ["state"] = "preview",
            ["confirmation_id"] = confirmation,
            ["summary"] = new JsonObject
            {
                ["kind"] = kind, ["identity"] = identity, ["permissions"] = Strings(permissions),
                ["requires_resume"] = true, ["account_association"] = association,
            },
        };
    }

    private static JsonObject Candidate(JsonObject state, string list, string id) =>
        state[list]!.AsArray().Select(x => x!.AsObject()).FirstOrDefault(x => (string)x["candidate_id"]! == id) ?? throw new Refusal("invalid_connections_request");

    /// <summary>A candidate without native proof of the account needs the owner's confirmation.</summary>
    private static string Association(JsonObject candidate, bool acknowledged) =>
        acknowledged ? "owner_confirmed"
        : (string)candidate["account_association"]! == "native_verified" ? "native_verified"
        : throw new Refusal("account_confirmation_required");

    private static JsonObject ApplyConnection(JsonObject state, string kind, JsonObject p)
    {
        var account = AccountId(Data.Account(state, Text(p, "account")));
        if (!(bool)state["paused"]!) throw new Refusal("connections_pause_required");
        var setup = state["confirmations"]![Need(p, "confirmation")]?.AsObject();
        if (setup is null || (bool)setup["used"]! || (string)setup["kind"]! != kind || (string)setup["account"]! != account) throw new Refusal("stale_confirmation");
        if (Number(p, "revision") != Long(state["accounts_revision"])) throw new Refusal("stale_account_revision");
        setup["used"] = true;
        var c = Data.Connection(state, account);
        switch (kind)
        {
            case "owner":
                c["owner"]!.AsArray().Add((string)setup["instance_id"]!);
                break;
            case "pad":
                var conversation = (string)setup["conversation_id"]!;
                c["device"] = (string)setup["device_id"]!;
                c["targets"] = new JsonArray(new JsonObject { ["target_id"] = "tgt-" + conversation, ["conversation_id"] = conversation });
                break;
            default:
                c["peers"]!.AsArray().Add((string)setup["peer_id"]!);
                state["peer_access"] ??= new JsonObject();
                state["peer_access"]![(string)setup["peer_id"]!] = (string)setup["access"]!;
                break;
        }
        var view = Connections(state, account);
        view["saved"] = true;
        view["requires_resume"] = true;
        return view;
    }
}
