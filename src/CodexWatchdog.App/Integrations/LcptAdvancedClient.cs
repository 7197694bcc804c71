/*
 * Sends three status requests over the panel RPC and turns each JSON result into a small immutable
 * record, rejecting any shape outside narrow limits. Each Read method awaits the request first and
 * only then runs its parsing inside LcptPanelProtocol.Guard, so Guard covers the checks on the
 * result, not the request itself. Governance parsing is split into a public static method so a
 * JSON element can be validated without a connection.
 */
using System.Text.Json;

namespace CodexWatchdog.App.Integrations;

public sealed record LcptCapabilityAvailability(string State, string Reason);

public sealed record LcptNetworkAvailability(
    LcptCapabilityAvailability A2a,
    LcptCapabilityAvailability Voice,
    LcptCapabilityAvailability Wla);

public sealed record LcptGovernanceAvailability(string State, string RetentionScheduler);

public sealed record LcptVoiceCatalogState(string State, int Devices);

/// <summary>Reads network, governance and voice status from the panel service.</summary>
public sealed class LcptAdvancedClient(ILcptPanelRpc rpc)
{
    public async Task<LcptNetworkAvailability> ReadNetworkAsync(CancellationToken ct)
    {
        var frame = await rpc.RequestAsync("network.status", new { }, ct);
        return LcptPanelProtocol.Guard(() =>
        {
            var result = frame.Result;
            // The result is checked against the three capability property names given here; each
            // one is then parsed the same way by ReadCapability.
            LcptPanelProtocol.Exact(result, "a2a", "voice", "wla");
            return new LcptNetworkAvailability(
                ReadCapability(result, "a2a"),
                ReadCapability(result, "voice"),
                ReadCapability(result, "wla"));
        });
    }

    public async Task<LcptGovernanceAvailability> ReadGovernanceAsync(CancellationToken ct)
    {
        var frame = await rpc.RequestAsync("governance.status", new { }, ct);
        return ParseGovernance(frame.Result);
    }

    public static LcptGovernanceAvailability ParseGovernance(JsonElement value)
        => LcptPanelProtocol.Guard(() =>
        {
            var governance = LcptPanelProtocol.Deserialize<LcptGovernanceAvailability>(value);
            // Only two governance states are accepted, and the retention scheduler is accepted
            // only as unconfigured; any other value fails the Require check.
            LcptPanelProtocol.Require(
                governance.State is "available" or "unconfigured" &&
                governance.RetentionScheduler == "unconfigured");
            return governance;
        });

    public async Task<LcptVoiceCatalogState> ReadVoiceAsync(CancellationToken ct)
    {
        var frame = await rpc.RequestAsync("voice.options", new { }, ct);
        return LcptPanelProtocol.Guard(() =>
        {
            var value = frame.Result;
            LcptPanelProtocol.Exact(value, "state", "items");
            var state = value.GetProperty("state").GetString();
            LcptPanelProtocol.Require(state is "available" or "unconfigured");
            var items = value.GetProperty("items");
            // Caps the catalog at 8 devices; each device below may list at most 4 credential ids
            // and 4 target peer ids, and every id goes through the Id check.
            LcptPanelProtocol.Require(items.GetArrayLength() <= 8);
            foreach (var item in items.EnumerateArray())
            {
                LcptPanelProtocol.Exact(item, "device_id", "credential_ids", "target_peer_ids");
                LcptPanelProtocol.Id(item.GetProperty("device_id").GetString());
                foreach (var name in (string[])["credential_ids", "target_peer_ids"])
                {
                    var ids = item.GetProperty(name);
                    LcptPanelProtocol.Require(ids.GetArrayLength() <= 4);
                    foreach (var id in ids.EnumerateArray()) LcptPanelProtocol.Id(id.GetString());
                }
            }
            // Only the state and the device count leave this method; the ids are checked but not
            // returned. For example, two valid devices give Devices = 2.
            return new LcptVoiceCatalogState(state!, items.GetArrayLength());
        });
    }

    private static LcptCapabilityAvailability ReadCapability(JsonElement value, string name)
    {
        var capability = LcptPanelProtocol.Deserialize<LcptCapabilityAvailability>(value.GetProperty(name));
        // State is limited to these four values, and the reason string must pass the Code check.
        LcptPanelProtocol.Require(new[] { "available", "unconfigured", "disabled", "profile_only" }
            .Contains(capability.State));
        LcptPanelProtocol.Code(capability.Reason);
        return capability;
    }
}
