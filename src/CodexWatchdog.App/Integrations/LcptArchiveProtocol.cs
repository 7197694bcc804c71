/*
 * Checks and converts JSON results from the archive side of the host panel into typed pages,
 * details, permission and open results. Every public entry point runs its checks inside
 * LcptPanelProtocol.Guard. Events and Assets build list pages through Page, and EventDetail and
 * AssetDetail build single items through Detail. Both pass a per-item parser, and that parser's
 * content flag decides whether the extra detail-only fields are expected and checked. Page and
 * Detail first check the envelope (account, scope revision, view flag), then parse the items.
 */
using System.Text;
using System.Text.Json;

namespace CodexWatchdog.App.Integrations;

public static class LcptArchiveProtocol
{
    /// <summary>
    /// Field names handed to Exact for an event in a list; a detail event adds sender_id, text and
    /// links to these.
    /// </summary>
    private static readonly string[] EventFields = ["event_id", "conversation_id", "conversation_kind", "direction", "message_kind", "source_created_at", "observed_at", "committed_at", "attachment_count"];
    /// <summary>
    /// Field names for an asset in a list; a detail asset adds integrity_verified and
    /// open_available to these.
    /// </summary>
    private static readonly string[] AssetFields = ["asset_id", "event_id", "conversation_id", "ordinal", "role", "state", "reason_code", "occurred_at", "observed_at", "bytes_acquired_at", "completed_at", "time_evidence", "media_type", "size_bytes", "archived", "pending"];

    /// <summary>
    /// The false and true flags passed here pick the list or detail field set, so the same item
    /// parser serves both shapes.
    /// </summary>
    public static LcptArchivePage<LcptArchiveEvent> Events(JsonElement value) => Page(value, static item => Event(item, false));
    public static LcptArchivePage<LcptArchiveAsset> Assets(JsonElement value) => Page(value, static item => Asset(item, false));
    public static LcptArchiveDetail<LcptArchiveEvent> EventDetail(JsonElement value) => Detail(value, static item => Event(item, true));
    public static LcptArchiveDetail<LcptArchiveAsset> AssetDetail(JsonElement value) => Detail(value, static item => Asset(item, true));

    /// <summary>
    /// A result with view_authorized false does not come back as a denial: it fails Require, like a
    /// negative scope_revision.
    /// </summary>
    public static LcptArchivePermission Permission(JsonElement value) => LcptPanelProtocol.Guard(() =>
    {
        LcptPanelProtocol.Exact(value, "account_id", "scope_revision", "view_authorized");
        var parsed = LcptPanelProtocol.Deserialize<LcptArchivePermission>(value);
        LcptPanelProtocol.Id(parsed.AccountId);
        LcptPanelProtocol.Require(parsed.ScopeRevision >= 0 && parsed.ViewAuthorized);
        return parsed;
    });

    /// <summary>
    /// Unlike the other entry points, no Exact field list is given here; only the ids, Opened being
    /// true and the mode "containing_folder" are required.
    /// </summary>
    public static LcptArchiveOpened Opened(JsonElement value) => LcptPanelProtocol.Guard(() =>
    {
        var parsed = LcptPanelProtocol.Deserialize<LcptArchiveOpened>(value);
        LcptPanelProtocol.Id(parsed.AccountId);
        LcptPanelProtocol.Id(parsed.AssetId);
        LcptPanelProtocol.Require(parsed.Opened && parsed.Mode == "containing_folder");
        return parsed;
    });

    /// <summary>
    /// The parse delegate runs on each element of "items" in array order, so a bad item fails the
    /// whole page.
    /// </summary>
    private static LcptArchivePage<T> Page<T>(JsonElement value, Func<JsonElement, T> parse) => LcptPanelProtocol.Guard(() =>
    {
        LcptPanelProtocol.Exact(value, "account_id", "scope_revision", "view_authorized", "offset", "limit", "total", "next_offset", "items");
        var account = value.GetProperty("account_id").GetString();
        LcptPanelProtocol.Id(account);
        var revision = value.GetProperty("scope_revision").GetInt64();
        var offset = value.GetProperty("offset").GetInt32();
        var limit = value.GetProperty("limit").GetInt32();
        var total = value.GetProperty("total").GetInt64();
        // A JSON null next_offset becomes a null next, which skips the next_offset bounds in the
        // Require below.
        int? next = value.GetProperty("next_offset").ValueKind == JsonValueKind.Null ? null : value.GetProperty("next_offset").GetInt32();
        var items = value.GetProperty("items").EnumerateArray().Select(parse).ToArray();
        // Example: offset 0, limit 20, total 45, 20 items, next_offset 20 passes because 20 > 0
        // and 20 < 45; next_offset 45 would fail because it is not below total, and 21 items would
        // fail against limit 20.
        LcptPanelProtocol.Require(revision >= 0 && offset >= 0 && offset <= 1000000 && limit is >= 1 and <= 100 && total >= 0 &&
            items.Length <= limit && (next is null || next > offset && next <= 1000000 && next < total));
        return new LcptArchivePage<T>(account!, revision, value.GetProperty("view_authorized").GetBoolean(), offset, limit, total, next, items);
    });

    private static LcptArchiveDetail<T> Detail<T>(JsonElement value, Func<JsonElement, T> parse) => LcptPanelProtocol.Guard(() =>
    {
        LcptPanelProtocol.Exact(value, "account_id", "scope_revision", "view_authorized", "item");
        var account = value.GetProperty("account_id").GetString();
        LcptPanelProtocol.Id(account);
        var revision = value.GetProperty("scope_revision").GetInt64();
        LcptPanelProtocol.Require(revision >= 0 && value.GetProperty("view_authorized").GetBoolean());
        // The view flag is written as true because the Require above has already rejected false.
        return new LcptArchiveDetail<T>(account!, revision, true, parse(value.GetProperty("item")));
    });

    private static LcptArchiveEvent Event(JsonElement value, bool content)
    {
        // With content true, the three detail fields are added to the base list by a collection
        // spread.
        LcptPanelProtocol.Exact(value, content ? [.. EventFields, "sender_id", "text", "links"] : EventFields);
        var parsed = LcptPanelProtocol.Deserialize<LcptArchiveEvent>(value);
        LcptPanelProtocol.Id(parsed.EventId); LcptPanelProtocol.Id(parsed.ConversationId);
        LcptPanelProtocol.Code(parsed.ConversationKind); LcptPanelProtocol.Code(parsed.Direction); LcptPanelProtocol.Code(parsed.MessageKind);
        LcptPanelProtocol.Require(parsed.AttachmentCount >= 0);
        if (content)
        {
            // A null entry in links throws InvalidDataException, and a null sender_id is kept as
            // null.
            parsed = parsed with { SenderId = value.GetProperty("sender_id").GetString(), Text = value.GetProperty("text").GetString(), Links = value.GetProperty("links").EnumerateArray().Select(x => x.GetString() ?? throw new InvalidDataException()).ToArray() };
            // Text is measured in UTF-8 bytes, not characters, so a 131,072-byte limit allows
            // fewer characters when they are multi-byte.
            LcptPanelProtocol.Require(parsed.Text is not null && Encoding.UTF8.GetByteCount(parsed.Text) <= 131_072 && parsed.Links is not null && parsed.Links.Count <= 64);
            if (parsed.SenderId is not null) LcptPanelProtocol.Display(parsed.SenderId, 256);
            foreach (var link in parsed.Links!) LcptPanelProtocol.Display(link, 8192);
        }
        return parsed;
    }

    private static LcptArchiveAsset Asset(JsonElement value, bool content)
    {
        LcptPanelProtocol.Exact(value, content ? [.. AssetFields, "integrity_verified", "open_available"] : AssetFields);
        var parsed = LcptPanelProtocol.Deserialize<LcptArchiveAsset>(value);
        LcptPanelProtocol.Id(parsed.AssetId); LcptPanelProtocol.Id(parsed.EventId); LcptPanelProtocol.Id(parsed.ConversationId);
        LcptPanelProtocol.Code(parsed.State); LcptPanelProtocol.Code(parsed.ReasonCode);
        // Pending != Archived means exactly one of the two flags is true. SizeBytes may be null,
        // and Role must be one of the four listed words.
        LcptPanelProtocol.Require(parsed.Ordinal >= 0 && parsed.SizeBytes is null or >= 0 && parsed.Pending != parsed.Archived &&
            ((ReadOnlySpan<string>)["original", "primary_original", "compound_child", "native_envelope"]).Contains(parsed.Role));
        if (parsed.MediaType is not null) LcptPanelProtocol.Display(parsed.MediaType, 256);
        var evidence = parsed.TimeEvidence;
        foreach (var field in new[] { evidence.Kind, evidence.SourceField, evidence.Unit, evidence.Precision, evidence.SourceTimezone })
            if (field is not null) LcptPanelProtocol.Display(field, 256);
        // The raw source value may only be a string, number or null, and its JSON text, quotes
        // included, is at most 1,024 characters.
        LcptPanelProtocol.Require(evidence.RawSourceValue.ValueKind is JsonValueKind.String or JsonValueKind.Number or JsonValueKind.Null &&
            evidence.RawSourceValue.GetRawText().Length <= 1024);
        if (content)
        {
            // Both flags must be present. open_available true needs integrity_verified true,
            // archived and not pending. A pending asset must have both flags false. Example:
            // pending true with open_available false and integrity_verified true fails the second
            // clause.
            LcptPanelProtocol.Require(parsed.IntegrityVerified is not null && parsed.OpenAvailable is not null && (parsed.OpenAvailable == false || parsed.IntegrityVerified == true && parsed.Archived && !parsed.Pending) && (!parsed.Pending || parsed.OpenAvailable == false && parsed.IntegrityVerified == false));
        }
        return parsed;
    }
}
