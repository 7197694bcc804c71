// Stand-in for the separately installed LCpt host program (see Program.cs); not the product.
using System.Text.Json.Nodes;
using static LcptHost.Wire;

namespace LcptHost;

/// <summary>
/// What the stand-in derives from its state: the selected accounts, each account's scope and
/// connections, the contact catalog, and the archive of the conversations in scope (twelve
/// messages each, every image or file message with one attachment).
/// </summary>
public static class Data
{
    private static readonly DateTimeOffset Epoch = new(2026, 6, 1, 8, 0, 0, TimeSpan.Zero);

    public static IEnumerable<JsonObject> Selected(JsonObject state) =>
        state["accounts"]!.AsArray().Select(a => a!.AsObject()).Where(a => (bool)a["selected"]! && a["account_id"] is not null);

    public static JsonObject Account(JsonObject state, string? id) =>
        Selected(state).FirstOrDefault(a => (string)a["account_id"]! == id) ?? throw new Refusal("account_not_selected");

    public static JsonObject Scope(JsonObject state, string account)
    {
        var scopes = state["scopes"]!.AsObject();
        if (scopes[account] is not JsonObject scope) scopes[account] = scope = new JsonObject { ["revision"] = 0, ["ids"] = new JsonArray() };
        return scope;
    }

    public static JsonObject Connection(JsonObject state, string account)
    {
        var all = state["connections"]!.AsObject();
        if (all[account] is not JsonObject c)
            all[account] = c = new JsonObject { ["owner"] = new JsonArray(), ["device"] = null, ["targets"] = new JsonArray(), ["peers"] = new JsonArray() };
        return c;
    }

    /// <summary>Catalog row n (1-based): every fifth is a group.</summary>
    public static JsonObject Contact(int n) => new()
    {
        ["conversation_id"] = $"c-{n:000}",
        ["kind"] = n % 5 == 0 ? "group" : "direct",
        ["display_name"] = n % 5 == 0 ? $"Group {n:000}" : $"Contact {n:000}",
        ["remark"] = "",
        ["wechat_id"] = n % 5 == 0 ? "" : $"wx_c{n:000}",
        ["available"] = true,
    };

    public static IEnumerable<JsonObject> Catalog(JsonObject state) =>
        Enumerable.Range(1, (int)Long(state["catalog_size"])).Select(Contact);

    public static JsonObject? Find(JsonObject state, string id) =>
        Catalog(state).FirstOrDefault(c => (string)c["conversation_id"]! == id);

    public static IEnumerable<JsonObject> Events(JsonObject state, string account) =>
        Wire.Strings(Scope(state, account)["ids"]).SelectMany((conversation, index) => Enumerable.Range(0, 12).Select(k =>
        {
            var created = Epoch.AddMinutes((index * 12 + k) * 37);
            var kind = k % 4 == 1 ? "image" : k % 6 == 5 ? "file" : "text";
            return new JsonObject
            {
                ["event_id"] = $"ev-{conversation}-{k:00}",
                ["conversation_id"] = conversation,
                ["conversation_kind"] = (string?)Find(state, conversation)?["kind"] ?? "direct",
                ["direction"] = k % 2 == 0 ? "inbound" : "outbound",
                ["message_kind"] = kind,
                ["source_created_at"] = Wire.Time(created),
                ["observed_at"] = Wire.Time(created.AddMinutes(2)),
                ["committed_at"] = Wire.Time(created.AddMinutes(3)),
                ["attachment_count"] = kind == "text" ? 0 : 1,
            };
        }));

    public static IEnumerable<JsonObject> Assets(JsonObject state, string account) =>
        Events(state, account).Where(e => (int)Long(e["attachment_count"]) > 0).Select(e =>
        {
            var id = (string)e["event_id"]!;
            var k = int.Parse(id[^2..]);
            var pending = k % 3 == 0;
            var created = DateTimeOffset.Parse((string)e["source_created_at"]!);
            return new JsonObject
            {
                ["asset_id"] = "as-" + id[3..],
                ["event_id"] = id,
                ["conversation_id"] = (string)e["conversation_id"]!,
                ["ordinal"] = 0,
                ["role"] = "original",
                ["state"] = pending ? "pending" : "archived",
                ["reason_code"] = pending ? "awaiting_download" : "none",
                ["occurred_at"] = Wire.Time(created),
                ["observed_at"] = (string)e["observed_at"]!,
                ["bytes_acquired_at"] = pending ? null : Wire.Time(created.AddMinutes(5)),
                ["completed_at"] = pending ? null : Wire.Time(created.AddMinutes(6)),
                ["time_evidence"] = new JsonObject
                {
                    ["kind"] = "source_field", ["inherited_from_parent"] = false, ["source_field"] = "create_time",
                    ["raw_source_value"] = created.ToUnixTimeSeconds(), ["unit"] = "seconds", ["precision"] = "second",
                    ["source_timezone"] = "UTC",
                },
                ["media_type"] = (string)e["message_kind"]! == "image" ? "image/jpeg" : "application/pdf",
                ["size_bytes"] = pending ? null : 1000 + k * 137,
                ["archived"] = !pending,
                ["pending"] = pending,
            };
        });

    /// <summary>Works whose latest receipt is an authorized, not yet sent, instruction.</summary>
    public static long PendingActions(JsonObject state) =>
        state["works"]!.AsObject().Count(w => (string?)w.Value!["receipt"]?["state"] == "authorized");
}
