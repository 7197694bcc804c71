// Stand-in for the separately installed LCpt host program (see Program.cs); not the product.
using System.Text.Json.Nodes;
using static LcptHost.Wire;

namespace LcptHost;

/// <summary>
/// The assistant (FileHelper inbox and owner tasks, Pad works and their stages) and the peers.
/// Every read or step issues a new snapshot id; a step or preview that names another one gets
/// stale_snapshot.
/// </summary>
public static partial class Panel
{
    private static readonly string[] InboxKinds = ["text", "file", "image", "system", "text"];
    private static readonly DateTimeOffset InboxEpoch = new(2026, 6, 2, 9, 0, 0, TimeSpan.Zero);

    private static IEnumerable<(string Account, string Instance)> Owners(JsonObject state) =>
        Data.Selected(state).SelectMany(a => Strings(Data.Connection(state, AccountId(a))["owner"]).Select(i => (AccountId(a), i)));

    private static bool PadConfigured(JsonObject state, string account) =>
        Data.Connection(state, account) is var c && c["device"] is not null && c["targets"]!.AsArray().Count > 0;

    private static JsonObject OwnerOptions(JsonObject state) => new()
    {
        ["state"] = "available",
        ["items"] = new JsonArray(Owners(state).Select(o => (JsonNode)new JsonObject
        {
            ["account_id"] = o.Account, ["instance_id"] = o.Instance, ["work_id"] = "work-owner-" + o.Instance,
            ["pad_configured"] = PadConfigured(state, o.Account),
        }).ToArray()),
    };

    private static (string Account, string Instance) Owner(JsonObject state, JsonObject p)
    {
        var owner = (Need(p, "account_id"), Need(p, "instance_id"));
        return Owners(state).Contains(owner) ? owner : throw new Refusal("identity_mismatch");
    }

    private static JsonObject InboxEntry(string instance, int n) => new()
    {
        ["inbox_event_id"] = $"ib-{instance}-{n:000}",
        ["source_event_id"] = $"fhsrc-{n:000}",
        ["kind"] = InboxKinds[n % InboxKinds.Length],
        ["direction"] = "owner_to_lcopilot",
        ["source_created_at"] = Time(InboxEpoch.AddMinutes(n * 11)),
        ["observed_at"] = Time(InboxEpoch.AddMinutes(n * 11 + 1)),
    };

    private static JsonObject Inbox(JsonObject state, JsonObject p)
    {
        var (account, instance) = Owner(state, p);
        int offset = (int)Number(p, "offset"), limit = (int)Number(p, "limit"), total = (int)Long(state["owner_inbox"]);
        return new JsonObject
        {
            ["account_id"] = account, ["instance_id"] = instance, ["offset"] = offset, ["limit"] = limit, ["total"] = total,
            ["next_offset"] = offset + limit < total ? offset + limit : null,
            ["items"] = new JsonArray(Enumerable.Range(offset, Math.Max(0, Math.Min(limit, total - offset))).Select(n => (JsonNode)InboxEntry(instance, n)).ToArray()),
        };
    }

    private static JsonObject InboxItem(JsonObject state, JsonObject p)
    {
        var (account, instance) = Owner(state, p);
        var id = Need(p, "inbox_event_id");
        var prefix = $"ib-{instance}-";
        if (!id.StartsWith(prefix) || !int.TryParse(id[prefix.Length..], out var n) || n >= (int)Long(state["owner_inbox"])) throw new Refusal("identity_mismatch");
        var item = InboxEntry(instance, n);
        var kind = (string)item["kind"]!;
        item["text"] = $"FileHelper {kind} {n:000}: please summarise today's messages for {account}.";
        item["artifact_ids"] = kind is "file" or "image" ? Strings([$"art-{n:000}"]) : new JsonArray();
        return new JsonObject { ["account_id"] = account, ["instance_id"] = instance, ["event"] = item };
    }

    private static JsonObject OwnerTask(JsonObject state, JsonObject p, string? outcome)
    {
        var (account, instance) = Owner(state, p);
        var tasks = state["owner_tasks"]!.AsObject();
        if (tasks[$"{account}/{instance}"] is not JsonObject task)
            tasks[$"{account}/{instance}"] = task = new JsonObject { ["snapshot"] = "none", ["turn"] = null, ["context"] = null, ["generation"] = null };
        if (outcome is not null)
        {
            if (Need(p, "snapshot_id") != (string)task["snapshot"]!) throw new Refusal("stale_snapshot");
            Stage(state, task, outcome);
        }
        task["snapshot"] = Id(state, "snap");
        return new JsonObject
        {
            ["account_id"] = account, ["instance_id"] = instance, ["work_id"] = "work-owner-" + instance,
            ["snapshot_id"] = (string)task["snapshot"]!,
            ["records"] = new JsonObject { ["turn"] = task["turn"]?.DeepClone(), ["context"] = task["context"]?.DeepClone(), ["generation"] = task["generation"]?.DeepClone() },
            ["available_stages"] = Strings(new[] { "ingest", "settle", "context", "request", "generate" }.Where(s => Allowed(task, s))),
            ["pad_configured"] = PadConfigured(state, account),
        };
    }

    private static bool Allowed(JsonObject r, string stage) => stage switch
    {
        "ingest" => true,
        "settle" => (string?)r["turn"]?["state"] == "collecting",
        "context" => (string?)r["turn"]?["state"] == "settled",
        "request" => r["context"] is not null && r["generation"] is null,
        "generate" => (string?)r["generation"]?["state"] == "requested",
        _ => false,
    };

    /// <summary>The input and generation stages shared by owner tasks and works.</summary>
    private static void Stage(JsonObject state, JsonObject r, string stage)
    {
        if (!Allowed(r, stage)) throw new Refusal("work_operation_blocked");
        var v = state["vallelia"]!;
        switch (stage)
        {
            case "ingest":
                r["turn"] = new JsonObject { ["turn_id"] = Id(state, "turn"), ["state"] = "collecting", ["revision"] = 1 };
                r["context"] = null; r["generation"] = null;
                break;
            case "settle":
                r["turn"]!["state"] = "settled"; r["turn"]!["revision"] = Long(r["turn"]!["revision"]) + 1;
                break;
            case "context":
                var context = Id(state, "ctx");
                r["context"] = new JsonObject { ["context_id"] = context, ["context_sha256"] = Sha(context), ["expires_at"] = Later(30) };
                break;
            case "request":
                r["generation"] = new JsonObject
                {
                    ["request_id"] = Id(state, "genreq"), ["result_id"] = null, ["state"] = "requested", ["output_sha256"] = null,
                    ["model_binding_id"] = "binding-" + (string)v["model_id"]!, ["model_binding_revision"] = Long(v["revision"]),
                    ["model_binding_sha256"] = Sha((string)v["model_id"]!), ["expires_at"] = Later(30),
                };
                break;
            case "generate":
                if ((string)v["state"]! != "connected") throw new Refusal("model_unavailable");
                var result = Id(state, "result");
                r["generation"]!["result_id"] = result; r["generation"]!["state"] = "generated"; r["generation"]!["output_sha256"] = Sha(result);
                break;
        }
    }

    private static JsonObject WorkOptions(JsonObject state)
    {
        var items = Data.Selected(state).Select(AccountId).Where(a => PadConfigured(state, a)).Take(9).Select(a => (JsonNode)new JsonObject
        {
            ["work_id"] = "work-" + a, ["owner_id"] = "owner-" + a, ["account_id"] = a,
            ["target_ids"] = Strings(Data.Connection(state, a)["targets"]!.AsArray().Select(t => (string)t!["target_id"]!)),
        }).ToArray();
        return new JsonObject { ["state"] = items.Length > 0 ? "available" : "unconfigured", ["items"] = new JsonArray(items) };
    }

    private static JsonObject Record(JsonObject fields)
    {
        fields["record_sha256"] = Sha(fields.ToJsonString());
        return fields;
    }

    /// <summary>The work for a Pad target, made on first use with its target and device records.</summary>
    private static JsonObject FindWork(JsonObject state, JsonObject p)
    {
        string workId = Need(p, "work_id"), targetId = Need(p, "target_id");
        var account = Data.Selected(state).Select(AccountId).FirstOrDefault(a => "work-" + a == workId) ?? throw new Refusal("identity_mismatch");
        var c = Data.Connection(state, account);
        var target = c["targets"]!.AsArray().FirstOrDefault(t => (string)t!["target_id"]! == targetId) ?? throw new Refusal("identity_mismatch");
        var works = state["works"]!.AsObject();
        if (works[$"{workId}/{targetId}"] is JsonObject work) return work;
        var device = (string)c["device"]!;
        var conversation = (string)target["conversation_id"]!;
        works[$"{workId}/{targetId}"] = work = new JsonObject
        {
            ["snapshot"] = "none", ["target_verified"] = false, ["text"] = "",
            ["turn"] = null, ["context"] = null, ["generation"] = null, ["draft"] = null, ["review"] = null, ["action"] = null, ["receipt"] = null,
            ["target"] = Record(new JsonObject
            {
                ["target_id"] = targetId, ["account_id"] = account, ["device_id"] = device, ["conversation_id"] = conversation,
                ["revision"] = 1, ["target_fingerprint"] = Sha(device + "/" + conversation), ["expires_at"] = Later(24 * 60),
            }),
            ["device"] = Record(new JsonObject { ["device_id"] = device, ["revision"] = 1, ["expires_at"] = Later(24 * 60) }),
        };
        return work;
    }

    private static JsonObject Work(JsonObject state, JsonObject p, string stage)
    {
        var work = FindWork(state, p);
        if (stage != "read" && Need(p, "snapshot_id") != (string)work["snapshot"]!) throw new Refusal("stale_snapshot");
        switch (stage)
        {
            case "read" or "status" or "private":
                if (stage == "private" && work["draft"] is null) throw new Refusal("work_operation_blocked");
                break;
            case "ingest" or "settle" or "context" or "request" or "generate":
                if (stage == "ingest" && work["turn"] is not null) throw new Refusal("work_operation_blocked");
                Stage(state, work, stage);
                break;
            case "draft":
                if (work["draft"] is not null || (string?)work["generation"]?["state"] != "generated") throw new Refusal("work_operation_blocked");
                Draft(state, work, $"Thanks, noted. I will follow up on {(string)work["target"]!["conversation_id"]!} today.", 1);
                break;
            case "edit":
                if (work["draft"] is null || work["review"] is not null || work["action"] is not null) throw new Refusal("work_operation_blocked");
                Draft(state, work, Need(p, "text"), Long(work["draft"]!["revision"]) + 1);
                break;
            case "approve" or "reject":
                if (work["draft"] is null || work["review"] is not null) throw new Refusal("work_operation_blocked");
                work["review"] = Record(new JsonObject
                {
                    ["review_id"] = Id(state, "review"), ["decision"] = stage, ["reviewed_draft_sha256"] = (string)work["draft"]!["record_sha256"]!,
                    ["expires_at"] = Later(30),
                });
                break;
            case "verify":
                work["target_verified"] = true;
                break;
            case "authorize":
                if ((string?)work["review"]?["decision"] != "approve" || !(bool)work["target_verified"]! || work["action"] is not null) throw new Refusal("authorization_missing");
                work["action"] = Record(new JsonObject
                {
                    ["action_id"] = Id(state, "action"), ["draft_id"] = (string)work["draft"]!["draft_id"]!, ["review_id"] = (string)work["review"]!["review_id"]!,
                    ["target_id"] = (string)work["target"]!["target_id"]!, ["content_sha256"] = (string)work["draft"]!["content_sha256"]!, ["expires_at"] = Later(30),
                });
                work["receipt"] = new JsonObject { ["receipt_id"] = Id(state, "receipt"), ["state"] = "authorized", ["attempt"] = 0, ["readback_evidence_id"] = null, ["resolution_kind"] = null };
                break;
            case "send":
                if ((string?)work["receipt"]?["state"] != "authorized") throw new Refusal("work_operation_blocked");
                work["receipt"]!["state"] = "transport_accepted"; work["receipt"]!["attempt"] = 1;
                break;
            case "reconcile":
                if ((string?)work["receipt"]?["state"] is not ("transport_accepted" or "uncertain")) throw new Refusal("work_operation_blocked");
                work["receipt"]!["state"] = "readback_confirmed"; work["receipt"]!["readback_evidence_id"] = Id(state, "readback");
                break;
            default:
                throw new Refusal("operation_unavailable");
        }
        work["snapshot"] = Id(state, "snap");
        var records = new JsonObject();
        foreach (var name in new[] { "turn", "context", "generation", "draft", "review", "action", "receipt", "target", "device" })
            records[name] = work[name]?.DeepClone();
        var view = new JsonObject
        {
            ["work_id"] = Need(p, "work_id"), ["target_id"] = Need(p, "target_id"), ["snapshot_id"] = (string)work["snapshot"]!,
            ["target_verified"] = (bool)work["target_verified"]!, ["records"] = records,
            ["permissions"] = new JsonObject { ["view"] = true, ["analyze"] = true, ["generate"] = true, ["review"] = true, ["prepare"] = true, ["send"] = true, ["readback"] = true, ["edit"] = true },
            ["provider_available"] = (string)state["vallelia"]!["state"]! == "connected",
        };
        if (stage == "private") { view["text"] = (string)work["text"]!; view["lease_ms"] = 30000; }
        return view;
    }

    /// <summary>A new draft replaces the old one and drops any review or action made on it.</summary>
    private static void Draft(JsonObject state, JsonObject work, string text, long revision)
    {
        work["text"] = text;
        work["draft"] = Record(new JsonObject { ["draft_id"] = Id(state, "draft"), ["revision"] = revision, ["content_sha256"] = Sha(text), ["expires_at"] = Later(30) });
        work["review"] = null; work["action"] = null; work["receipt"] = null;
    }

    private static IEnumerable<(string Account, string Peer)> PeerOwners(JsonObject state) =>
        Data.Selected(state).SelectMany(a => Strings(Data.Connection(state, AccountId(a))["peers"]).Select(p => (AccountId(a), p)));

    private static JsonObject PeerOptions(JsonObject state)
    {
        var ids = PeerOwners(state).Select(x => x.Peer).Distinct().Take(8).ToArray();
        return new JsonObject { ["state"] = ids.Length > 0 ? "available" : "unconfigured", ["peer_ids"] = Strings(ids) };
    }

    private static (string Account, JsonObject Peer) FindPeer(JsonObject state, JsonObject p)
    {
        string peer = Need(p, "peer_id"), profile = Need(p, "profile_id");
        if (profile is not ("generic" or "wla-minimal-ingress")) throw new Refusal("invalid_host_panel_request");
        var account = PeerOwners(state).FirstOrDefault(x => x.Peer == peer).Account ?? throw new Refusal("grant_not_found");
        var peers = state["peers"]!.AsObject();
        if (peers[$"{peer}/{profile}"] is not JsonObject view)
            peers[$"{peer}/{profile}"] = view = new JsonObject
            {
                ["peer_id"] = peer, ["profile_id"] = profile, ["revision"] = 1, ["state"] = "available", ["transport_state"] = "idle",
                ["expires_at"] = Later(24 * 60), ["authorized"] = false, ["package"] = null, ["dispatch"] = null,
                ["queue"] = new JsonArray(), ["history"] = new JsonArray(), ["snapshot"] = "none",
            };
        return (account, view);
    }

    private static JsonObject PeerView(JsonObject state, string account, JsonObject v)
    {
        var peer = (string)v["peer_id"]!;
        var exchange = ((string?)state["peer_access"]?[peer] ?? "exchange") == "exchange";
        var mutable = new JsonObject
        {
            ["revision"] = v["revision"]!.DeepClone(), ["state"] = v["state"]!.DeepClone(), ["authorized"] = v["authorized"]!.DeepClone(),
            ["package"] = v["package"]?.DeepClone(), ["dispatch"] = v["dispatch"]?.DeepClone(), ["queue"] = v["queue"]!.DeepClone(),
        };
        return new JsonObject
        {
            ["owner_id"] = "owner-" + account, ["account_id"] = account, ["peer_id"] = peer, ["profile_id"] = (string)v["profile_id"]!,
            ["peer_revision"] = Long(v["revision"]), ["peer_state"] = (string)v["state"]!, ["expires_at"] = (string)v["expires_at"]!,
            ["card"] = new JsonObject
            {
                ["agent_id"] = "agent-" + peer, ["revision"] = "card-1", ["card_sha256"] = Sha("card/" + peer), ["protocol_version"] = "a2a/1",
                ["skills"] = Strings(["package.exchange", "summary"]), ["required_skills"] = Strings(["package.exchange"]), ["requirements_met"] = true,
            },
            ["profile_state"] = (string)v["profile_id"]! == "generic" ? "generic" : "profile_only",
            ["permissions"] = new JsonObject { ["view"] = true, ["manage"] = true, ["export"] = exchange, ["send"] = exchange, ["recover"] = true },
            ["transport_state"] = (string)v["transport_state"]!,
            ["package"] = v["package"]?.DeepClone(),
            ["dispatch"] = v["dispatch"]?.DeepClone(),
            ["queue"] = v["queue"]!.DeepClone(),
            ["queue_count"] = v["queue"]!.AsArray().Count,
            ["history"] = v["history"]!.DeepClone(),
            ["remote_completed"] = false,
            ["state_sha256"] = Sha(mutable.ToJsonString()),
            ["snapshot_id"] = (string)v["snapshot"]!,
            ["authorized"] = (bool)v["authorized"]!,
        };
    }

    private static JsonObject ReadPeer(JsonObject state, JsonObject p)
    {
        var (account, v) = FindPeer(state, p);
        v["snapshot"] = Id(state, "snap");
        return PeerView(state, account, v);
    }

    /// <summary>The stand-in's own order: authorize, prepare, enqueue, send; enable, disable and recover aside.</summary>
    private static bool PeerAllows(JsonObject v, string action) => action switch
    {
        "enable" => (string)v["state"]! == "disabled",
        "disable" => (string)v["state"]! == "available",
        "recover" => true,
        "authorize" => (string)v["state"]! == "available" && (v["dispatch"] is null || (string)v["dispatch"]!["state"]! == "queued"),
        "prepare" => (bool)v["authorized"]! && v["package"] is null && v["dispatch"] is null,
        "enqueue" => (bool)v["authorized"]! && v["package"] is not null && v["dispatch"] is null,
        "send" => (bool)v["authorized"]! && (string?)v["dispatch"]?["state"] == "queued",
        _ => false,
    };

    private static JsonObject PreviewPeer(JsonObject state, JsonObject p, string action)
    {
        var (account, v) = FindPeer(state, p);
        if (Need(p, "peer_snapshot_id") != (string)v["snapshot"]! || Number(p, "peer_revision") != Long(v["revision"])) throw new Refusal("stale_snapshot");
        if (!PeerAllows(v, action)) throw new Refusal("network_operation_blocked");
        var confirmation = Id(state, "confirm");
        state["confirmations"]![confirmation] = new JsonObject
        {
            ["kind"] = "peer." + action, ["peer"] = (string)v["peer_id"]!, ["profile"] = (string)v["profile_id"]!,
            ["revision"] = Long(v["revision"]), ["used"] = false,
        };
        var view = PeerView(state, account, v);
        view["confirmation_id"] = confirmation;
        return view;
    }

    private static JsonObject ApplyPeer(JsonObject state, JsonObject p, string action)
    {
        var (account, v) = FindPeer(state, p);
        var c = state["confirmations"]![Need(p, "confirmation_id")]?.AsObject();
        if (c is null || (bool)c["used"]! || (string)c["kind"]! != "peer." + action || (string)c["peer"]! != (string)v["peer_id"]! || (string)c["profile"]! != (string)v["profile_id"]!)
            throw new Refusal("stale_confirmation");
        if (Number(p, "expected_revision") != Long(v["revision"]) || Long(c["revision"]) != Long(v["revision"])) throw new Refusal("stale_snapshot");
        if (!PeerAllows(v, action)) throw new Refusal("network_operation_blocked");
        c["used"] = true;
        var revision = Long(v["revision"]) + 1;
        switch (action)
        {
            case "enable" or "disable":
                v["state"] = action == "enable" ? "available" : "disabled";
                v["authorized"] = false;
                break;
            case "authorize":
                v["authorized"] = true;
                break;
            case "prepare":
                var package = Id(state, "package");
                v["package"] = new JsonObject
                {
                    ["decision_id"] = Id(state, "decision"), ["package_id"] = package, ["package_sha256"] = Sha(package),
                    ["content_sha256"] = Sha("content/" + package), ["artifact_count"] = 2,
                };
                break;
            case "enqueue":
                string dispatch = Id(state, "dispatch"), message = Id(state, "message");
                v["dispatch"] = new JsonObject
                {
                    ["dispatch_id"] = dispatch, ["message_id"] = message, ["revision"] = revision, ["state"] = "queued", ["queue_position"] = 1,
                    ["message_sha256"] = Sha(message), ["receipt_id"] = null, ["correlation_id"] = null, ["receipt_state"] = null,
                    ["task_id"] = null, ["task_state"] = null, ["wla_assignment_id"] = null, ["remote_completed"] = false,
                };
                v["queue"] = new JsonArray(new JsonObject
                {
                    ["dispatch_id"] = dispatch, ["message_id"] = message, ["package_id"] = (string)v["package"]!["package_id"]!, ["revision"] = revision, ["state"] = "queued",
                });
                break;
            case "send":
                var d = v["dispatch"]!;
                d["state"] = "accepted"; d["revision"] = revision; d["queue_position"] = 0;
                d["receipt_id"] = Id(state, "receipt"); d["correlation_id"] = Id(state, "correlation"); d["receipt_state"] = "accepted";
                v["queue"] = new JsonArray();
                v["transport_state"] = "delivered";
                break;
            case "recover":
                v["transport_state"] = "idle";
                break;
        }
        v["revision"] = revision;
        v["history"]!.AsArray().Add(new JsonObject { ["revision"] = revision, ["kind"] = action, ["state"] = "completed" });
        v["snapshot"] = Id(state, "snap");
        return PeerView(state, account, v);
    }
}
