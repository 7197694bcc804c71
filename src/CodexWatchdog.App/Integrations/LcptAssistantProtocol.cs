/*
 * Turns JSON replies for an assistant panel into typed option lists, inbox pages, task views and
 * work metadata, and checks that each reply has the expected shape. Each public parser runs its
 * body inside LcptPanelProtocol.Guard. It first passes the expected key names to Exact, then reads
 * values through small helpers (Text, Id, Hash, Number, Time, Array) that check each value through
 * Require. Work and Private share Metadata, which also checks that the linked target, device,
 * draft, review, action and receipt records agree with one another. OwnerStage and WorkStage map
 * stage enums back to their lowercase wire strings.
 */
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace CodexWatchdog.App.Integrations;

public static class LcptAssistantProtocol
{
    /// <summary>
    /// The encoder writes no byte order mark and throws on invalid input, so GetByteCount raises
    /// EncoderFallbackException for a lone surrogate; ValidEdit catches this, while the text size
    /// check in InboxOriginal does not.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);
    /// <summary>
    /// Only the five owner stages have names; any other enum value, such as an out-of-range cast
    /// integer, throws LcptPanelException.
    /// </summary>
    public static string OwnerStage(LcptOwnerTaskStage stage) =>
        stage switch {
            LcptOwnerTaskStage.Ingest => "ingest",
            LcptOwnerTaskStage.Settle => "settle",
            LcptOwnerTaskStage.Context => "context",
            LcptOwnerTaskStage.Request => "request",
            LcptOwnerTaskStage.Generate => "generate",
            _ => throw new LcptPanelException("invalid_host_panel_request", false)
        };
    /// <summary>
    /// Maps all fifteen named work stages; any other value throws the same LcptPanelException as
    /// OwnerStage.
    /// </summary>
    public static string WorkStage(LcptWorkStage stage) =>
        stage switch {
            LcptWorkStage.Ingest => "ingest", LcptWorkStage.Settle => "settle",
            LcptWorkStage.Context => "context", LcptWorkStage.Request => "request",
            LcptWorkStage.Generate => "generate", LcptWorkStage.Verify => "verify",
            LcptWorkStage.Draft => "draft", LcptWorkStage.Approve => "approve",
            LcptWorkStage.Reject => "reject", LcptWorkStage.Edit => "edit",
            LcptWorkStage.Authorize => "authorize", LcptWorkStage.Send => "send",
            LcptWorkStage.Reconcile => "reconcile", LcptWorkStage.Status => "status",
            LcptWorkStage.Private => "private", _ => throw new LcptPanelException("invalid_host_panel_request", false)
        };
    public static LcptOwnerOptions OwnerOptions(JsonElement value) => LcptPanelProtocol.Guard(() => {
        Exact(value, "state", "items");
        Require(Text(value, "state") == "available");
        // At most 256 options; each must carry exactly these four keys.
        var items = Array(value, "items", 256).Select(item => {
            Exact(item, "account_id", "instance_id", "work_id", "pad_configured");
            return new LcptOwnerOption(Id(item, "account_id"), Id(item, "instance_id"), Id(item, "work_id"), item.GetProperty("pad_configured").GetBoolean());
        }).ToArray();
        // Each (account, instance) pair may appear only once, but two options may share a work_id.
        Require(items.Select(x => (x.AccountId, x.InstanceId)).Distinct().Count() == items.Length);
        return new LcptOwnerOptions("available", items);
    });
    public static LcptWorkOptions WorkOptions(JsonElement value) => LcptPanelProtocol.Guard(() => {
        Exact(value, "state", "items");
        var state = Text(value, "state");
        Require(state is "available" or "unconfigured");
        // At most 9 work options per reply.
        var items = Array(value, "items", 9).Select(item => {
            // Any one of the three targeting keys makes the item targeted, and Exact then requires
            // all three. For example, an item with only "plane" added fails.
            var targeted = new[] { "plane", "instance_id", "scope_id" }.Any(name => item.TryGetProperty(name, out _));
            Exact(item, targeted
                ? ["work_id", "owner_id", "account_id", "target_ids", "plane", "instance_id", "scope_id"]
                : ["work_id", "owner_id", "account_id", "target_ids"]);
            // Between one and eight distinct target ids, compared ordinally; each passes
            // Identifier, so "default" in any case is refused.
            var targets = Array(item, "target_ids", 8).Select(x => Identifier(x.GetString()!)).ToArray();
            Require(targets.Length > 0 && targets.Distinct(StringComparer.Ordinal).Count() == targets.Length);
            string? plane = null, instance = null, scope = null;
            if(targeted) {
                plane = Text(item, "plane"); scope = Id(item, "scope_id"); instance = OptionalId(item, "instance_id");
                // An "owner" plane needs a non-null instance_id and a "source" plane needs a null
                // one; any other plane value fails.
                Require((plane == "owner" && instance is not null) || (plane == "source" && instance is null));
            }
            return new LcptWorkOption(Id(item, "work_id"), Id(item, "owner_id"), Id(item, "account_id"), targets, plane, instance, scope);
        }).ToArray();
        // work_id values must be unique, and an "unconfigured" reply must have an empty items
        // list.
        Require(items.Select(x => x.WorkId).Distinct(StringComparer.Ordinal).Count() == items.Length
            && (state != "unconfigured" || items.Length == 0));
        return new LcptWorkOptions(state, items);
    });
    public static LcptOwnerInboxPage Inbox(JsonElement value) => LcptPanelProtocol.Guard(() => {
        Exact(value, "account_id", "instance_id", "offset", "limit", "total", "next_offset", "items");
        var offset = value.GetProperty("offset").GetInt32(); var limit = value.GetProperty("limit").GetInt32(); var total = value.GetProperty("total").GetInt64();
        int? next = value.GetProperty("next_offset").ValueKind != JsonValueKind.Null
            ? value.GetProperty("next_offset").GetInt32() : null;
        var items = Array(value, "items", 100).Select(x => InboxItem(x, false)).ToArray();
        // next_offset must equal offset + limit exactly, stay within 50000 and point below total.
        // With offset 0 and limit 50, a total of 120 allows next 50, but a total of 50 requires
        // next to be null because 50 < 50 is false.
        Require(offset is >= 0 and <= 50000 && limit is >= 1 and <= 100 && total >= 0 && items.Length <= limit
            && items.Select(x => x.InboxEventId).Distinct(StringComparer.Ordinal).Count() == items.Length
            && (next is null || next == offset + limit && next <= 50000 && next < total));
        return new LcptOwnerInboxPage(Id(value, "account_id"), Id(value, "instance_id"), offset, limit, total, next, items);
    });
    public static LcptOwnerInboxOriginal InboxOriginal(JsonElement value) => LcptPanelProtocol.Guard(() => {
        Exact(value, "account_id", "instance_id", "event");
        // InboxItem with content true also requires the "text" and "artifact_ids" keys, which are
        // then read here.
        var item = value.GetProperty("event"); var evidence = InboxItem(item, true);
        // Text is capped at 128 KiB, which is 131072 UTF-8 bytes.
        var text = Text(item, "text"); Require(Utf8.GetByteCount(text) <= 128 * 1024);
        var ids = Array(item, "artifact_ids", 256).Select(x => Identifier(x.GetString()!)).ToArray();
        // Up to 256 artifact ids, which must be distinct.
        Require(ids.Distinct(StringComparer.Ordinal).Count() == ids.Length);
        return new LcptOwnerInboxOriginal(Id(value, "account_id"), Id(value, "instance_id"), evidence, text, ids);
    });
    public static LcptOwnerTaskView OwnerTasks(JsonElement value) => LcptPanelProtocol.Guard(() => {
        Exact(value, "account_id", "instance_id", "work_id", "snapshot_id", "records", "available_stages", "pad_configured");
        // Only turn, context and generation records appear here, and each may be JSON null.
        var records = value.GetProperty("records"); Exact(records, "turn", "context", "generation");
        // Up to five stage names; an unknown name throws InvalidDataException, and duplicates fail
        // Require.
        var stages = Array(value, "available_stages", 5).Select(x => x.GetString()! switch {
            "ingest" => LcptOwnerTaskStage.Ingest, "settle" => LcptOwnerTaskStage.Settle,
            "context" => LcptOwnerTaskStage.Context, "request" => LcptOwnerTaskStage.Request,
            "generate" => LcptOwnerTaskStage.Generate, _ => throw new InvalidDataException()
        }).ToArray(); Require(stages.Distinct().Count() == stages.Length);
        return new LcptOwnerTaskView(Id(value, "account_id"), Id(value, "instance_id"), Id(value, "work_id"), Id(value, "snapshot_id"),
            new(Optional(records, "turn", Turn), Optional(records, "context", Context), Optional(records, "generation", Generation)),
            stages, value.GetProperty("pad_configured").GetBoolean());
    });
    /// <summary>
    /// Only the seven WorkFields keys are allowed; all cross-record checks happen in Metadata.
    /// </summary>
    public static LcptWorkMetadata Work(JsonElement value) => LcptPanelProtocol.Guard(() => { Exact(value, WorkFields); return Metadata(value); });
    public static LcptAssistantPrivate Private(JsonElement value) => LcptPanelProtocol.Guard(() => {
        // The same fields as Work plus "text" and "lease_ms"; Metadata runs before the extra
        // checks.
        Exact(value, [.. WorkFields, "text", "lease_ms"]); var metadata = Metadata(value);
        var text = Text(value, "text"); var lease = value.GetProperty("lease_ms").GetInt32();
        // A private reply needs a draft record, both view and analyze permissions, text that
        // passes ValidEdit, and a lease from 1 to 30000 ms.
        Require(metadata.Records.Draft is not null && metadata.Permissions.View && metadata.Permissions.Analyze && ValidEdit(text) && lease is >= 1 and <= 30000);
        return new LcptAssistantPrivate(metadata, text, lease);
    });
    static readonly string[] WorkFields = ["work_id", "target_id", "snapshot_id", "target_verified", "records", "permissions", "provider_available"];
    static readonly string[] InboxFields = ["inbox_event_id", "source_event_id", "kind", "direction", "source_created_at", "observed_at"];
    /// <summary>
    /// Both sides are copied with SnapshotId blanked, so record equality compares every other
    /// member; two replies that differ only in snapshot id count as the same evidence.
    /// </summary>
    public static bool SameEvidence(LcptWorkMetadata left, LcptWorkMetadata right) => left with { SnapshotId = "" } == right with { SnapshotId = "" };
    public static bool ValidEdit(string text) {
        // Control characters below space are refused except newline, carriage return and tab.
        if(text is null || text.Any(c => c < ' ' && c is not '\n' and not '\r' and not '\t')) return false;
        // The text must be 1 to 512 UTF-8 bytes, so 256 two-byte characters such as "é" pass and
        // 257 fail; unpaired surrogates return false.
        try { return Utf8.GetByteCount(text) is >= 1 and <= 512; } catch(EncoderFallbackException) { return false; }
    }
    /// <summary>
    /// Runs the shared LcptPanelProtocol.Id check first, then refuses the literal "default"
    /// regardless of case.
    /// </summary>
    public static string Identifier(string value) { LcptPanelProtocol.Id(value); Require(!value.Equals("default", StringComparison.OrdinalIgnoreCase)); return value; }
    static LcptWorkMetadata Metadata(JsonElement value) {
        var records = value.GetProperty("records");
        // All nine record keys must be present, though each may be null.
        Exact(records, "turn", "context", "generation", "draft", "review", "action", "receipt", "target", "device");
        var p = value.GetProperty("permissions"); Exact(p, "view", "analyze", "generate", "review", "prepare", "send", "readback", "edit");
        var permissions = LcptPanelProtocol.Deserialize<LcptWorkPermissions>(p);
        var parsed = new LcptWorkRecords(
            Optional(records, "turn", Turn), Optional(records, "context", Context), Optional(records, "generation", Generation),
            Optional(records, "draft", Draft), Optional(records, "review", Review), Optional(records, "action", Action),
            Optional(records, "receipt", Receipt), Optional(records, "target", Target), Optional(records, "device", Device));
        var workId = Id(value, "work_id"); var targetId = Id(value, "target_id");
        // Target and device records are mandatory; the target must match target_id and name the
        // same device as the device record.
        Require(parsed.Target is not null && parsed.Device is not null && parsed.Target.TargetId == targetId && parsed.Target.DeviceId == parsed.Device.DeviceId);
        // A review must point at the exact draft record hash it reviewed.
        if(parsed.Review is not null) Require(parsed.Draft is not null && parsed.Review.ReviewedDraftSha256 == parsed.Draft.RecordSha256);
        // An action must link to the current draft and review by id, carry the draft's content
        // hash and use the same target.
        if(parsed.Action is not null) Require(parsed.Draft is not null && parsed.Review is not null
            && parsed.Action.DraftId == parsed.Draft.DraftId && parsed.Action.ReviewId == parsed.Review.ReviewId
            && parsed.Action.ContentSha256 == parsed.Draft.ContentSha256 && parsed.Action.TargetId == targetId);
        // A receipt cannot exist without an action.
        if(parsed.Receipt is not null) Require(parsed.Action is not null);
        return new(workId, targetId, Id(value, "snapshot_id"), value.GetProperty("target_verified").GetBoolean(), parsed, permissions,
            value.GetProperty("provider_available").GetBoolean());
    }
    static LcptOwnerInboxItem InboxItem(JsonElement value, bool content) {
        Exact(value, content ? [.. InboxFields, "text", "artifact_ids"] : InboxFields);
        var kind = Text(value, "kind"); var direction = Text(value, "direction");
        // Only four kinds are accepted, and only the single owner-to-assistant direction.
        Require(kind is "text" or "file" or "image" or "system" && direction == "owner_to_lcopilot");
        // An event cannot be observed before its source created it.
        var created = Time(value, "source_created_at"); var observed = Time(value, "observed_at"); Require(observed >= created);
        return new(Id(value, "inbox_event_id"), Id(value, "source_event_id"), kind, direction, created, observed);
    }
    static LcptWorkTurn Turn(JsonElement v) {
        Exact(v, "turn_id", "state", "revision"); var state = Text(v, "state"); Require(state is "collecting" or "settled" or "cancelled");
        return new(Id(v, "turn_id"), state, Number(v, "revision"));
    }
    static LcptWorkContext Context(JsonElement v) {
        Exact(v, "context_id", "context_sha256", "expires_at");
        return new(Id(v, "context_id"), Hash(v, "context_sha256"), Time(v, "expires_at"));
    }
    static LcptWorkGeneration Generation(JsonElement v) {
        Exact(v, "request_id", "result_id", "state", "output_sha256", "model_binding_id", "model_binding_revision", "model_binding_sha256", "expires_at");
        // GetString returns null for a JSON null state, so a missing state is allowed alongside
        // the six named ones.
        var state = v.GetProperty("state").GetString(); Require(state is null or "requested" or "running" or "generated" or "review_required" or "failed_safe" or "expired");
        // result_id, output_sha256 and expires_at may be null; when present, they get the usual
        // id, hash and time checks.
        return new(Id(v, "request_id"), OptionalId(v, "result_id"), state, v.GetProperty("output_sha256").ValueKind == JsonValueKind.Null ? null : Hash(v, "output_sha256"),
            Id(v, "model_binding_id"), Number(v, "model_binding_revision"), Hash(v, "model_binding_sha256"),
            v.GetProperty("expires_at").ValueKind == JsonValueKind.Null ? null : Time(v, "expires_at"));
    }
    static LcptWorkDraft Draft(JsonElement v) {
        Exact(v, "draft_id", "revision", "content_sha256", "expires_at", "record_sha256");
        return new(Id(v, "draft_id"), Number(v, "revision"), Hash(v, "content_sha256"), Time(v, "expires_at"), Hash(v, "record_sha256"));
    }
    static LcptWorkReview Review(JsonElement v) {
        Exact(v, "review_id", "decision", "reviewed_draft_sha256", "expires_at", "record_sha256");
        var decision = Text(v, "decision"); Require(decision is "approve" or "reject" or "edit");
        return new(Id(v, "review_id"), decision, Hash(v, "reviewed_draft_sha256"), Time(v, "expires_at"), Hash(v, "record_sha256"));
    }
    static LcptWorkAction Action(JsonElement v) {
        Exact(v, "action_id", "draft_id", "review_id", "target_id", "content_sha256", "expires_at", "record_sha256");
        return new(Id(v, "action_id"), Id(v, "draft_id"), Id(v, "review_id"), Id(v, "target_id"), Hash(v, "content_sha256"),
            Time(v, "expires_at"), Hash(v, "record_sha256"));
    }
    static LcptWorkReceipt Receipt(JsonElement v) {
        Exact(v, "receipt_id", "state", "attempt", "readback_evidence_id", "resolution_kind");
        var state = Text(v, "state");
        // The state must be one of twelve receipt states; the code does not tie it to
        // resolution_kind.
        Require(state is "authorized" or "routed" or "target_locked" or "dispatching" or "failed_safe" or "transport_accepted"
            or "readback_confirmed" or "rejected" or "expired" or "target_mismatch" or "uncertain" or "owner_resolved");
        var resolution = v.GetProperty("resolution_kind").GetString();
        // A resolution is either absent or one of the two owner outcomes.
        Require(resolution is null or "owner_acknowledged_delivered" or "owner_abandoned_unknown");
        return new(Id(v, "receipt_id"), state, Number(v, "attempt"), OptionalId(v, "readback_evidence_id"), resolution);
    }
    static LcptWorkTarget Target(JsonElement v) {
        Exact(v, "target_id", "account_id", "device_id", "conversation_id", "revision", "target_fingerprint", "expires_at", "record_sha256");
        return new(Id(v, "target_id"), Id(v, "account_id"), Id(v, "device_id"), Id(v, "conversation_id"), Number(v, "revision"),
            Hash(v, "target_fingerprint"), Time(v, "expires_at"), Hash(v, "record_sha256"));
    }
    static LcptWorkDevice Device(JsonElement v) { Exact(v, "device_id", "revision", "expires_at", "record_sha256");
        return new(Id(v, "device_id"), Number(v, "revision"), Time(v, "expires_at"), Hash(v, "record_sha256")); }
    /// <summary>
    /// GetProperty still requires the key to exist; only an explicit JSON null yields a null
    /// record.
    /// </summary>
    static T? Optional<T>(JsonElement v, string key, Func<JsonElement, T> read) where T : class => v.GetProperty(key).ValueKind != JsonValueKind.Null ? read(v.GetProperty(key)) : null;
    /// <summary>
    /// The kind and length are checked before enumerating, so an oversized or non-array value fails
    /// before any element is read.
    /// </summary>
    static JsonElement.ArrayEnumerator Array(JsonElement v, string key, int maximum) { var a=v.GetProperty(key); Require(a.ValueKind==JsonValueKind.Array&&a.GetArrayLength()<=maximum); return a.EnumerateArray(); }
    static string Text(JsonElement v, string key) => v.GetProperty(key).GetString() ?? throw new InvalidDataException();
    static string Id(JsonElement v, string key) => Identifier(Text(v, key));
    static string? OptionalId(JsonElement v, string key) => v.GetProperty(key).ValueKind != JsonValueKind.Null ? Id(v, key) : null;
    /// <summary>
    /// Exactly 64 lowercase hex characters; \A and \z reject a trailing newline that $ would
    /// accept.
    /// </summary>
    static string Hash(JsonElement v, string key) { var x=Text(v,key); Require(Regex.IsMatch(x,"\\A[a-f0-9]{64}\\z")); return x; }
    /// <summary>
    /// Negative counters and revisions are refused.
    /// </summary>
    static long Number(JsonElement v, string key) { var x=v.GetProperty(key).GetInt64(); Require(x>=0); return x; }
    /// <summary>
    /// The timestamp must end in Z or an explicit offset such as +02:00, so Parse never falls back
    /// to the local time zone.
    /// </summary>
    static DateTimeOffset Time(JsonElement v, string key) { var x=Text(v,key); Require(Regex.IsMatch(x,"(?:Z|[+-]\\d{2}:\\d{2})$")); return DateTimeOffset.Parse(x,CultureInfo.InvariantCulture); }
    /// <summary>
    /// Both checks delegate to LcptPanelProtocol, so key matching and the failure behaviour are
    /// defined there.
    /// </summary>
    static void Exact(JsonElement v, params string[] fields) => LcptPanelProtocol.Exact(v, fields); static void Require(bool condition) => LcptPanelProtocol.Require(condition);
}
