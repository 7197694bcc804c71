// Stand-in for the separately installed LCpt host program (see Program.cs); not the product.
using System.Text.Json.Nodes;
using static LcptHost.Wire;

namespace LcptHost;

/// <summary>
/// The one-shot host_config channel: accounts, account selection, scope and the contact
/// catalog. Changing accounts or scope needs the host paused and the revision last read.
/// </summary>
public static class Config
{
    private const string Schema = "lcpt.host.config.v1";
    private const int PageSize = 100;

    public static JsonObject Run(string data, string input)
    {
        var request = JsonNode.Parse(input)!.AsObject();
        var payload = request["payload"] as JsonObject ?? [];
        try
        {
            return Store.With(data, state =>
            {
                var result = (string?)request["operation"] switch
                {
                    "accounts.read" => Accounts(state, null),
                    "accounts.select" => Select(state, payload),
                    "scope.read" => Scope(state, Account(state, payload)),
                    "scope.save" => SaveScope(state, payload),
                    "catalog.search" => Search(state, payload),
                    _ => throw new Refusal("host_config_unavailable"),
                };
                result["paused"] = (bool)state["paused"]!;
                result["capture_revision"] = Long(state["capture_revision"]);
                return new JsonObject { ["schema"] = Schema, ["ok"] = true, ["result"] = result };
            });
        }
        catch (Refusal refusal)
        {
            return new JsonObject { ["schema"] = Schema, ["ok"] = false, ["reason"] = refusal.Reason };
        }
    }

    private static string Account(JsonObject state, JsonObject p) =>
        (string)Data.Account(state, Text(p, "account_id"))["account_id"]!;

    private static JsonObject Accounts(JsonObject state, JsonArray? failures)
    {
        var result = new JsonObject
        {
            ["accounts_revision"] = Long(state["accounts_revision"]),
            ["accounts"] = new JsonArray(state["accounts"]!.AsArray().Select(a => (JsonNode)new JsonObject
            {
                ["candidate_id"] = (string)a!["candidate_id"]!, ["account_id"] = (string?)a["account_id"],
                ["display_name"] = (string)a["display_name"]!, ["wechat_id"] = (string)a["wechat_id"]!,
                ["selected"] = (bool)a["selected"]!, ["state"] = (string)a["state"]!, ["reason_code"] = null,
            }).ToArray()),
        };
        if (failures is not null) result["failures"] = failures;
        return result;
    }

    /// <summary>A chosen account not yet resolved gets its id now and waits for a scope.</summary>
    private static JsonObject Select(JsonObject state, JsonObject p)
    {
        if (!(bool)state["paused"]!) throw new Refusal("host_config_pause_required");
        if (Number(p, "expected_accounts_revision") != Long(state["accounts_revision"])) throw new Refusal("stale_account_revision");
        var chosen = Strings(Arg(p, "candidate_ids")).ToHashSet();
        foreach (var account in state["accounts"]!.AsArray().Select(a => a!.AsObject()))
        {
            var selected = chosen.Contains((string)account["candidate_id"]!);
            if (selected && account["account_id"] is null)
            {
                account["account_id"] = "acct-" + (string)account["candidate_id"]!;
                account["state"] = "choosing_scope";
            }
            account["selected"] = selected;
        }
        state["accounts_revision"] = Long(state["accounts_revision"]) + 1;
        return Accounts(state, new JsonArray());
    }

    private static JsonObject Scope(JsonObject state, string account)
    {
        var scope = Data.Scope(state, account);
        var ids = Strings(scope["ids"]).ToArray();
        return new JsonObject
        {
            ["account_id"] = account,
            ["scope_revision"] = Long(scope["revision"]),
            ["conversation_ids"] = Strings(ids),
            ["selected_items"] = new JsonArray(ids.Select(id => (JsonNode?)Data.Find(state, id)).Where(x => x is not null).ToArray()),
            ["catalog_available"] = true,
            ["catalog_reason"] = null,
        };
    }

    private static JsonObject SaveScope(JsonObject state, JsonObject p)
    {
        var account = Account(state, p);
        if (!(bool)state["paused"]!) throw new Refusal("host_config_pause_required");
        var scope = Data.Scope(state, account);
        if (Number(p, "expected_scope_revision") != Long(scope["revision"])) throw new Refusal("stale_configuration");
        var ids = Strings(Arg(p, "conversation_ids_in_order")).ToArray();
        if (ids.Length > 256) throw new Refusal("scope_limit");
        if (ids.Any(id => Data.Find(state, id) is null)) throw new Refusal("conversation_not_in_catalog");
        scope["ids"] = Strings(ids.Distinct());
        scope["revision"] = Long(scope["revision"]) + 1;
        // A new scope ends the archive viewing consent given for the old one.
        state["view_authorized"]!.AsObject().Remove(account);
        var result = Scope(state, account);
        result["saved"] = true;
        result["read_verification"] = "deferred_until_resume";
        return result;
    }

    private static JsonObject Search(JsonObject state, JsonObject p)
    {
        var account = Account(state, p);
        var query = Text(p, "query")?.Trim() ?? "";
        var kind = Text(p, "kind") ?? "all";
        var offset = (int)Number(p, "offset");
        var hits = Data.Catalog(state).Where(c =>
            (kind == "all" || (string)c["kind"]! == kind) &&
            (query.Length == 0 || ((string)c["display_name"]!).Contains(query, StringComparison.OrdinalIgnoreCase)
                || ((string)c["wechat_id"]!).Contains(query, StringComparison.OrdinalIgnoreCase))).ToArray();
        var more = offset + PageSize < hits.Length;
        var result = Scope(state, account);
        result.Remove("conversation_ids");
        result["items"] = new JsonArray(hits.Skip(offset).Take(PageSize).Select(x => (JsonNode)x).ToArray());
        result["offset"] = offset;
        result["page_size"] = PageSize;
        result["has_more"] = more;
        result["next_offset"] = more ? offset + PageSize : null;
        return result;
    }
}
