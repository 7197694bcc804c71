/*
 * Checks a JSON reply for one of five settings operations against a strict shape and throws if
 * anything is off. Most failures raise InvalidDataException, but a value of the wrong JSON kind
 * fails inside the JsonElement accessor with that accessor's own exception. Validate first picks
 * the exact field set for the operation. It then checks the fields every reply shares and
 * branches: account replies check their rows, while scope and catalog replies share the account,
 * scope and selected-item checks. Nothing is returned, so a reply that gets through without an
 * exception is accepted.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace CodexWatchdog.App.Integrations;

internal static class LcptSettingsProtocol
{
    /// <summary>
    /// A null or non-listed state fails the Contains test in Validate.
    /// </summary>
    static readonly string[] AccountStates = ["located", "unresolved", "choosing_scope", "ready", "read_error", "login_required", "verifying_scope"];
    /// <summary>
    /// Allows 1 to 192 characters and forbids a leading dot, colon or at sign. For example "wx_a.b"
    /// passes and ".ab" fails.
    /// </summary>
    public static string Identifier(JsonElement value) { var x = value.GetString(); if (x is null || !Regex.IsMatch(x, @"\A[A-Za-z0-9_-][A-Za-z0-9._:@-]{0,191}\z")) throw new InvalidDataException(); return x; }
    /// <summary>
    /// Counts runes rather than UTF-16 units, so the cap is 256 code points. Each control rune
    /// becomes one space, so the length stays the same, and an empty string is allowed.
    /// </summary>
    public static string Display(JsonElement value) { var runes = (value.GetString() ?? throw new InvalidDataException()).EnumerateRunes().ToArray(); if (runes.Length > 256) throw new InvalidDataException(); var s=new StringBuilder(); foreach (var r in runes) s.Append(Rune.IsControl(r) ? " " : r.ToString()); return s.ToString(); }
    /// <summary>
    /// JSON allows repeated names, so the Distinct check is needed. With {"a":1,"a":2} and fields
    /// a,b the lengths match, but the distinct count of 1 fails.
    /// </summary>
    public static void Exact(JsonElement value, params string[] fields) { if (value.ValueKind != JsonValueKind.Object) throw new InvalidDataException(); var actual=value.EnumerateObject().Select(x=>x.Name).ToArray(); if (actual.Length != fields.Length || actual.Distinct(StringComparer.Ordinal).Count() != actual.Length || !actual.ToHashSet(StringComparer.Ordinal).SetEquals(fields)) throw new InvalidDataException(); }
    public static void Validate(string operation, JsonElement value)
    {
        // An unknown operation throws before any field is read.
        string[] fields = operation switch
        {
            "accounts.read" => ["paused", "capture_revision", "accounts_revision", "accounts"],
            "accounts.select" => ["paused", "capture_revision", "accounts_revision", "accounts", "failures"],
            "scope.read" => ["paused", "capture_revision", "account_id", "scope_revision", "conversation_ids", "selected_items", "catalog_available", "catalog_reason"],
            "scope.save" => ["paused", "capture_revision", "account_id", "scope_revision", "conversation_ids", "selected_items", "catalog_available", "catalog_reason", "saved", "read_verification"],
            "catalog.search" => ["paused", "capture_revision", "account_id", "scope_revision", "items", "selected_items", "catalog_available", "catalog_reason", "offset", "page_size", "has_more", "next_offset"],
            _ => throw new InvalidDataException()
        };
        Exact(value,fields);
        // The result is discarded because the call only proves the value is a boolean.
        _=value.GetProperty("paused").GetBoolean();
        Number(value.GetProperty("capture_revision"));
        // Account replies have no account_id or scope fields, so this branch returns early.
        if (operation.StartsWith("accounts.", StringComparison.Ordinal))
        {
            Number(value.GetProperty("accounts_revision"));
            var ids=new HashSet<string>(StringComparer.Ordinal);
            // Each row's candidate_id must be unique by ordinal comparison. account_id may be null
            // unless the row is selected.
            foreach (var row in Array(value.GetProperty("accounts"),32))
            {
                Exact(row,"candidate_id","account_id","display_name","wechat_id","selected","state","reason_code");
                if (!ids.Add(Identifier(row.GetProperty("candidate_id")))) throw new InvalidDataException();
                OptionalId(row.GetProperty("account_id"));
                if (row.GetProperty("selected").GetBoolean() && row.GetProperty("account_id").ValueKind==JsonValueKind.Null) throw new InvalidDataException();
                _=Display(row.GetProperty("display_name"));_=Display(row.GetProperty("wechat_id"));
                if (!AccountStates.Contains(row.GetProperty("state").GetString())) throw new InvalidDataException();
                Reason(row.GetProperty("reason_code"));
            }
            // Failure rows appear only for select. Their account_id may be null, and they carry no
            // uniqueness rule.
            if (operation=="accounts.select")
                foreach (var row in Array(value.GetProperty("failures"),32))
                {
                    Exact(row,"account_id","state","reason_code");OptionalId(row.GetProperty("account_id"));
                    if (!AccountStates.Contains(row.GetProperty("state").GetString())) throw new InvalidDataException();
                    Reason(row.GetProperty("reason_code"));
                }
            return;
        }
        // In scope and catalog replies the top-level account_id is required and may not be null.
        _=Identifier(value.GetProperty("account_id"));_=Number(value.GetProperty("scope_revision"));
        _=value.GetProperty("catalog_available").GetBoolean();Reason(value.GetProperty("catalog_reason"));
        var selected=ContactRows(value.GetProperty("selected_items"),256);
        if (operation.StartsWith("scope.", StringComparison.Ordinal))
        {
            var ids=Array(value.GetProperty("conversation_ids"),256).Select(Identifier).ToArray();
            // Only set equality is required, so order may differ. With selected items {a,b}, the
            // list [b,a] passes and [a] fails.
            if (ids.Distinct().Count() != ids.Length || !selected.SetEquals(ids)) throw new InvalidDataException();
            // A save reply must report saved as true and must defer read verification with exactly
            // that string.
            if (operation=="scope.save" && (!value.GetProperty("saved").GetBoolean() || value.GetProperty("read_verification").GetString()!="deferred_until_resume")) throw new InvalidDataException();
            return;
        }
        // Item ids only need to be unique within this page.
        _=ContactRows(value.GetProperty("items"),100);
        var offset=Number(value.GetProperty("offset"));
        // The page size is fixed at 100. The offset is capped but need not be a multiple of 100.
        if (offset>50000 || Number(value.GetProperty("page_size"))!=100) throw new InvalidDataException();
        // For example, offset 200 with has_more true requires a next_offset of 300. Otherwise
        // next_offset must be null.
        if (value.GetProperty("has_more").GetBoolean()) { if (Number(value.GetProperty("next_offset"))!=offset+100) throw new InvalidDataException(); }
        else if (value.GetProperty("next_offset").ValueKind!=JsonValueKind.Null) throw new InvalidDataException();
    }
    /// <summary>
    /// Returns the conversation ids so the caller can compare them with a separate list.
    /// </summary>
    static HashSet<string> ContactRows(JsonElement rows,int max)
    {
        var ids=new HashSet<string>(StringComparer.Ordinal);
        foreach (var row in Array(rows,max))
        {
            Exact(row,"conversation_id","kind","display_name","remark","wechat_id","available");
            if (!ids.Add(Identifier(row.GetProperty("conversation_id"))) || row.GetProperty("kind").GetString() is not "direct" and not "group") throw new InvalidDataException();
            _=Display(row.GetProperty("display_name"));_=Display(row.GetProperty("remark"));_=Display(row.GetProperty("wechat_id"));_=row.GetProperty("available").GetBoolean();
        }
        return ids;
    }
    /// <summary>
    /// Enumeration is lazy, so row checks run as the caller iterates.
    /// </summary>
    static IEnumerable<JsonElement> Array(JsonElement value,int max) { if (value.ValueKind != JsonValueKind.Array || value.GetArrayLength() > max) throw new InvalidDataException(); return value.EnumerateArray(); }
    static void OptionalId(JsonElement value) { if (value.ValueKind != JsonValueKind.Null) Identifier(value); }
    /// <summary>
    /// Null is allowed. Otherwise the value needs 1 to 80 lowercase letters or underscores.
    /// </summary>
    static void Reason(JsonElement value) { if (value.ValueKind != JsonValueKind.Null && !Regex.IsMatch(value.GetString() ?? "", @"\A[a-z_]{1,80}\z")) throw new InvalidDataException(); }
    /// <summary>
    /// A fraction or a value outside the Int64 range throws inside GetInt64 before the sign check.
    /// </summary>
    static long Number(JsonElement value) { var result=value.GetInt64(); if (result<0) throw new InvalidDataException(); return result; }
}
