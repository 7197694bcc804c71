// Stand-in for the separately installed LCpt host program (see Program.cs); not the product.
using System.Text;
using System.Text.Json.Nodes;
using static LcptHost.Wire;

namespace LcptHost;

/// <summary>
/// The panel bridge: a rendezvous handshake, then one JSON reply line per request line until
/// stdin closes. Each reply is built from the stored state after the request ran; the bridge
/// belongs to the session it opened under and answers session_changed once the host restarted.
/// </summary>
public static partial class Panel
{
    private const string Schema = "lcpt.host.panel.v1";

    public static async Task RunAsync(string data, string protocol, Stream input, Stream output)
    {
        var reader = new StreamReader(input, new UTF8Encoding(false));
        var writer = new StreamWriter(output, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
        if (await reader.ReadLineAsync() is not { } first) return;
        var hello = JsonNode.Parse(first)!.AsObject();
        var key = Text(hello["params"]?.AsObject() ?? [], "rendezvous_key");
        var (session, installation, expected) = Store.With(data, s => (Long(s["session"]), (string)s["installation_id"]!, (string)s["rendezvous_key"]!));
        var error = protocol != "1" ? "host_upgrade_required" : key != expected ? "rendezvous_mismatch" : null;
        await writer.WriteLineAsync(new JsonObject
        {
            ["id"] = (string?)hello["id"],
            ["ok"] = error is null,
            ["result"] = error is null ? new JsonObject { ["rendezvous_key"] = key, ["installation_id"] = installation, ["protocol_version"] = 1 } : null,
            ["error"] = error is null ? null : new JsonObject { ["code"] = error, ["message"] = "The LCpt stand-in refused the panel bridge: " + error },
        }.ToJsonString());
        if (error is not null) return;
        while (await reader.ReadLineAsync() is { } line)
            await writer.WriteLineAsync(Handle(data, session, line).ToJsonString());
    }

    private static JsonObject Handle(string data, long session, string line)
    {
        var request = JsonNode.Parse(line)!.AsObject();
        var id = (string?)request["request_id"];
        var operation = (string?)request["operation"] ?? "";
        var payload = request["payload"] as JsonObject ?? [];
        try
        {
            return Store.With(data, state =>
            {
                if (Long(state["session"]) != session) throw new Refusal("session_changed");
                var result = Dispatch(state, operation, payload);
                return new JsonObject { ["schema"] = Schema, ["request_id"] = id, ["ok"] = true, ["context"] = Context(state), ["result"] = result };
            });
        }
        catch (Refusal refusal)
        {
            var context = refusal.Reason == "session_changed" ? null : Store.With(data, Context);
            return new JsonObject { ["schema"] = Schema, ["request_id"] = id, ["ok"] = false, ["context"] = context, ["reason"] = refusal.Reason };
        }
    }

    private static JsonObject Context(JsonObject state) => new()
    {
        ["paused"] = (bool)state["paused"]!,
        ["capture_revision"] = Long(state["capture_revision"]),
        ["runtime"] = (bool)state["running"]! ? "running" : "stopped",
        ["observed_at"] = Now(),
    };

    private static JsonObject Dispatch(JsonObject state, string operation, JsonObject p) => operation switch
    {
        "overview.read" => Overview(state),
        "capture.read" => Capture(state),
        "capture.save" => SaveCapture(state, p),
        "recovery.read" => Recovery(state, Data.Account(state, Text(p, "accountId")), null),
        "read.retry" => Recovery(state, Data.Account(state, Text(p, "accountId")), Number(p, "scopeRevision")),
        "vallelia.read" => Vallelia(state),
        "vallelia.check" => CheckVallelia(state),
        "vallelia.models" => Models(state, p),
        "vallelia.connect" => ConnectVallelia(state, p),
        "events.list" => Page(state, p, true),
        "assets.list" => Page(state, p, false),
        "events.read" => EventDetail(state, p),
        "assets.read" => AssetDetail(state, p),
        "assets.open" => OpenAsset(state, p),
        "archive.view.enable" => EnableView(state, p),
        "connections.read" => Connections(state, (string)Data.Account(state, Text(p, "account"))["account_id"]!),
        "connections.owner.discover" => Discover(state, p, "owner_producers", "owner_external_start_required"),
        "connections.pad.discover" => Discover(state, p, "pads", "device_unavailable"),
        "connections.owner.preview" or "connections.pad.preview" or "connections.peer.preview" => PreviewConnection(state, operation.Split('.')[1], p),
        "connections.owner.apply" or "connections.pad.apply" or "connections.peer.apply" => ApplyConnection(state, operation.Split('.')[1], p),
        "owner.options" => OwnerOptions(state),
        "owner.inbox.list" => Inbox(state, p),
        "owner.inbox.read" => InboxItem(state, p),
        "owner.tasks.read" => OwnerTask(state, p, null),
        "owner.task.step" => OwnerTask(state, p, Need(p, "outcome")),
        "work.options" => WorkOptions(state),
        "peers.options" => PeerOptions(state),
        "peers.read" => ReadPeer(state, p),
        "network.status" => Network(state),
        "governance.status" => new JsonObject { ["state"] = "available", ["retention_scheduler"] = "unconfigured" },
        "voice.options" => new JsonObject { ["state"] = "unconfigured", ["items"] = new JsonArray() },
        _ when operation.StartsWith("work.") => Work(state, p, operation[5..]),
        _ when operation.StartsWith("peers.") && operation.EndsWith(".preview") => PreviewPeer(state, p, operation.Split('.')[1]),
        _ when operation.StartsWith("peers.") && operation.EndsWith(".apply") => ApplyPeer(state, p, operation.Split('.')[1]),
        _ => throw new Refusal("operation_unavailable"),
    };

    private static string AccountId(JsonObject account) => (string)account["account_id"]!;

    private static JsonObject Overview(JsonObject state)
    {
        var accounts = Data.Selected(state).ToArray();
        var assets = accounts.SelectMany(a => Data.Assets(state, AccountId(a))).ToArray();
        var running = (bool)state["running"]!;
        var paused = (bool)state["paused"]!;
        var hostState = Control.HostState(state);
        var instances = accounts.Sum(a => Data.Connection(state, AccountId(a))["owner"]!.AsArray().Count);
        return new JsonObject
        {
            ["state"] = hostState,
            ["activity"] = new JsonObject
            {
                ["state"] = paused ? "paused" : !running ? "idle" : hostState == "unconfigured" ? "unconfigured" : "capturing",
                ["label"] = paused ? "Paused by the owner" : !running ? "Not started" : $"Capturing every {(int)Long(state["interval"])} s",
                ["reason_code"] = "none",
                ["updated_at"] = Now(),
            },
            ["last_capture_at"] = (string?)state["last_capture_at"],
            ["counts"] = new JsonObject
            {
                ["accounts"] = accounts.Length,
                ["conversations"] = accounts.Sum(a => Data.Scope(state, AccountId(a))["ids"]!.AsArray().Count),
                ["messages"] = accounts.Sum(a => Data.Events(state, AccountId(a)).Count()),
                ["asset_refs"] = assets.Length,
                ["archived_refs"] = assets.Count(a => (bool)a["archived"]!),
                ["pending_refs"] = assets.Count(a => (bool)a["pending"]!),
                ["pending_actions"] = Data.PendingActions(state),
                ["owner_inbox"] = instances * (int)Long(state["owner_inbox"]),
                ["peer_queue"] = state["peers"]!.AsObject().Sum(x => x.Value!["queue"]!.AsArray().Count),
            },
            ["supervisor"] = new JsonObject { ["state"] = !running ? "stopped" : paused ? "paused" : "running", ["attempts"] = 0, ["reason_code"] = null },
            ["accounts"] = new JsonArray(accounts.Select(a => (JsonNode)new JsonObject
            {
                ["account_id"] = AccountId(a),
                ["display_name"] = (string)a["display_name"]!,
                ["scope_count"] = Data.Scope(state, AccountId(a))["ids"]!.AsArray().Count,
                ["state"] = (string)a["state"]!,
                ["last_capture_at"] = (string?)state["last_capture_at"],
                ["recovery_state"] = (string?)state["recovery"]![AccountId(a)]?["state"] ?? "none",
                ["reason_code"] = null,
            }).ToArray()),
        };
    }

    private static JsonObject Capture(JsonObject state) => new()
    {
        ["interval_seconds"] = (int)Long(state["interval"]),
        ["paused"] = (bool)state["paused"]!,
        ["capture_revision"] = Long(state["capture_revision"]),
        ["accounts"] = new JsonArray(state["accounts"]!.AsArray().Select(a => a!.AsObject()).Where(a => a["account_id"] is not null).Select(a =>
        {
            var scope = Data.Scope(state, AccountId(a));
            var observed = (string?)state["last_capture_at"];
            return (JsonNode)new JsonObject
            {
                ["account_id"] = AccountId(a),
                ["display_name"] = (string)a["display_name"]!,
                ["selected"] = (bool)a["selected"]!,
                ["scope_revision"] = Long(scope["revision"]),
                ["scope_count"] = scope["ids"]!.AsArray().Count,
                ["readiness"] = new JsonObject { ["state"] = (string)a["state"]!, ["reason_code"] = null, ["last_success_at"] = observed },
                ["storage"] = new JsonObject
                {
                    ["state"] = observed is null ? "unavailable" : "observed",
                    ["location"] = observed is null ? null : $"archive/{AccountId(a)}",
                    ["observed_at"] = observed,
                },
                ["downloads"] = new JsonObject
                {
                    ["state"] = observed is null ? "unavailable" : "observed",
                    ["threshold_mb"] = 20,
                    ["observed_at"] = observed,
                    ["hint"] = "Attachments over 20 MB wait for an explicit download.",
                },
            };
        }).ToArray()),
    };

    private static JsonObject SaveCapture(JsonObject state, JsonObject p)
    {
        var seconds = Number(p, "captureIntervalSeconds");
        if (seconds is < 1 or > 3600) throw new Refusal("invalid_host_panel_request");
        if (Number(p, "expectedRevision") != Long(state["capture_revision"])) throw new Refusal("stale_settings_revision");
        state["interval"] = seconds;
        state["capture_revision"] = Long(state["capture_revision"]) + 1;
        return new JsonObject { ["interval_seconds"] = seconds, ["paused"] = (bool)state["paused"]!, ["capture_revision"] = Long(state["capture_revision"]) };
    }

    /// <summary>
    /// A retry runs the read tools against the account's current scope revision and records the
    /// incident; a plain read shows the last one.
    /// </summary>
    private static JsonObject Recovery(JsonObject state, JsonObject account, long? scopeRevision)
    {
        var id = AccountId(account);
        if (scopeRevision is { } revision)
        {
            if (revision != Long(Data.Scope(state, id)["revision"])) throw new Refusal("stale_configuration");
            var tools = new[] { ("read.inspect", "inspect"), ("read.refresh", "refresh"), ("read.verify", "verify") };
            state["recovery"]![id] = new JsonObject
            {
                ["incident_id"] = Id(state, "incident"), ["state"] = "completed", ["phase"] = "verified", ["reason_code"] = "read_verified",
                ["pending_tool"] = "read.verify", ["model_calls"] = 0, ["tool_steps"] = tools.Length, ["updated_at"] = Now(),
                ["steps"] = new JsonArray(tools.Select(t => (JsonNode)new JsonObject { ["tool"] = t.Item1, ["state"] = "completed", ["phase"] = t.Item2, ["reason_code"] = null }).ToArray()),
            };
        }
        var stored = state["recovery"]![id]?.AsObject();
        var view = stored is null
            ? new JsonObject { ["incident_id"] = "none", ["state"] = "none", ["phase"] = "idle", ["reason_code"] = "none", ["pending_tool"] = "read.inspect", ["model_calls"] = 0, ["tool_steps"] = 0, ["updated_at"] = null, ["steps"] = new JsonArray() }
            : stored.DeepClone().AsObject();
        view["account_id"] = id;
        return view;
    }

    private static JsonObject Vallelia(JsonObject state)
    {
        var v = state["vallelia"]!;
        var key = (string?)v["key"];
        var diagnostics = (bool)v["diagnostics_enabled"]!;
        return new JsonObject
        {
            ["state"] = (string)v["state"]!,
            ["revision"] = Long(v["revision"]),
            ["model_id"] = (string)v["model_id"]!,
            ["checked_at"] = (string?)v["checked_at"],
            ["diagnostics_enabled"] = diagnostics,
            ["diagnostics_accounts"] = diagnostics ? Data.Selected(state).Count() : 0,
            ["key_hint"] = key is null ? "" : key[..3] + "****" + key[^4..],
            ["key_state"] = key is null ? "missing" : v["key_checked_at"] is null ? "saved" : "valid",
            ["key_checked_at"] = (string?)v["key_checked_at"],
        };
    }

    private static JsonObject CheckVallelia(JsonObject state)
    {
        var v = state["vallelia"]!;
        v["checked_at"] = Now();
        if (v["key"] is not null) v["key_checked_at"] = Now();
        v["state"] = v["key"] is null ? "unconfigured" : "connected";
        return Vallelia(state);
    }

    /// <summary>The stand-in provider takes keys that start with "vl-" and are 12+ characters.</summary>
    private static string Key(JsonObject state, JsonObject p)
    {
        var key = Text(p, "apiKey") ?? (string?)state["vallelia"]!["key"];
        return key is { Length: >= 12 } && key.StartsWith("vl-") ? key : throw new Refusal("vallelia_key_required");
    }

    private static JsonObject Models(JsonObject state, JsonObject p)
    {
        Key(state, p);
        return new JsonObject { ["models"] = state["vallelia"]!["models"]!.DeepClone() };
    }

    private static JsonObject ConnectVallelia(JsonObject state, JsonObject p)
    {
        var v = state["vallelia"]!;
        if (Number(p, "revision") != Long(v["revision"])) throw new Refusal("stale_vallelia_revision");
        if (Number(p, "accountsRevision") != Long(state["accounts_revision"])) throw new Refusal("stale_account_revision");
        if (!Flag(p, "acknowledgeRestart")) throw new Refusal("vallelia_consent_required");
        var key = Key(state, p);
        var model = Text(p, "model");
        if (!Strings(v["models"]).Contains(model)) throw new Refusal("vallelia_model_required");
        v["key"] = key; v["model_id"] = model; v["state"] = "connected"; v["diagnostics_enabled"] = true;
        v["key_checked_at"] = Now(); v["revision"] = Long(v["revision"]) + 1;
        return Vallelia(state);
    }

    private static JsonObject Network(JsonObject state)
    {
        var peers = Data.Selected(state).Any(a => Data.Connection(state, AccountId(a))["peers"]!.AsArray().Count > 0);
        return new JsonObject
        {
            ["a2a"] = new JsonObject { ["state"] = peers ? "available" : "unconfigured", ["reason"] = peers ? "peer_configured" : "no_peer" },
            ["voice"] = new JsonObject { ["state"] = "unconfigured", ["reason"] = "no_voice_device" },
            ["wla"] = new JsonObject { ["state"] = "profile_only", ["reason"] = "mapping_only" },
        };
    }
}
