// Stand-in for the separately installed LCpt host program (see Program.cs); not the product.
using System.Text.Json.Nodes;
using static LcptHost.Wire;

namespace LcptHost;

/// <summary>
/// Host control: status, start, pause, resume, open-config and exit. Starting a stopped host
/// opens a new session, so a panel bridge from before answers session_changed.
/// </summary>
public static class Control
{
    public static JsonObject Run(string data, string protocol, string input)
    {
        if (protocol != "1") return new JsonObject { ["ok"] = false, ["reason"] = "host_upgrade_required", ["exit_confirmed"] = false, ["snapshot"] = null };
        var request = JsonNode.Parse(input)!.AsObject();
        var operation = (string?)request["operation"];
        return Store.With(data, state =>
        {
            var exit = false;
            switch (operation)
            {
                case "status" or "open-config":
                    break;
                case "start":
                    if (!(bool)state["running"]!) { state["running"] = true; state["session"] = Long(state["session"]) + 1; }
                    state["last_capture_at"] ??= Wire.Now();
                    break;
                case "pause" or "resume":
                    state["paused"] = operation == "pause";
                    state["capture_revision"] = Long(state["capture_revision"]) + 1;
                    break;
                case "exit":
                    state["running"] = false;
                    exit = true;
                    break;
                default:
                    return new JsonObject { ["ok"] = false, ["reason"] = "invalid_host_request", ["exit_confirmed"] = false, ["snapshot"] = null };
            }
            return new JsonObject { ["ok"] = true, ["reason"] = "ok", ["exit_confirmed"] = exit, ["snapshot"] = Snapshot(state) };
        });
    }

    public static JsonObject Snapshot(JsonObject state) => new()
    {
        ["version"] = Installer.Version,
        ["instance_id"] = (string)state["instance_id"]!,
        ["state"] = HostState(state),
        ["paused"] = (bool)state["paused"]!,
        ["configured"] = Data.Selected(state).Any(),
        ["runtime"] = (bool)state["running"]! ? "running" : "stopped",
        ["desktop_running"] = (bool)state["running"]!,
        ["pending_count"] = Data.PendingActions(state),
    };

    public static string HostState(JsonObject state) =>
        !(bool)state["running"]! ? "stopped" : (bool)state["paused"]! ? "paused" : !Data.Selected(state).Any() ? "unconfigured" : "running";
}
