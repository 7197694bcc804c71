/*
 * Checks JSON replies from the panel host before the app uses them. Overview, Capture,
 * CaptureUpdate, Recovery, Vallelia, Models and Context run inside Guard, which turns parse and
 * validation failures into one LcptPanelException with reason "host_invalid_response". Deserialize
 * first walks the element with Unique to reject duplicate property names at any depth, then binds
 * with the strict Options. Each parser then checks fields with the small helpers Id, Code,
 * Display, Tool and Interval. Every helper reports failure through Require's InvalidDataException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace CodexWatchdog.App.Integrations;

public static class LcptPanelProtocol
{
    public const string Schema = "lcpt.host.panel.v1";
    /// <summary>
    /// The panel-bridge protocol LCwd speaks, passed as "panel-bridge --protocol N".
    /// </summary>
    public const int Version = 1;
    /// <summary>
    /// Used by Deserialize. Snake_case names match the wire format and unknown members fail.
    /// Required constructor parameters and non-nullable reference properties must be present and
    /// non-null, and nesting is capped at 32 levels.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow,
        RespectRequiredConstructorParameters = true,
        RespectNullableAnnotations = true,
        MaxDepth = 32,
    };

    /// <summary>
    /// The handshake line for the bridge, in snake_case like the rest of the panel protocol.
    /// </summary>
    public static string Frame(LcptRequest request) =>
        JsonSerializer.Serialize(request, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower });

    /// <summary>
    /// Reads a handshake reply under the same strict rules as panel replies; a reply to another
    /// id is rejected.
    /// </summary>
    public static LcptResponse<T> Response<T>(string line, string expectedId) where T : class
    {
        // This method is not wrapped in Guard, so malformed JSON or a failed check reaches the
        // caller as the raw exception.
        using var document = JsonDocument.Parse(line, new JsonDocumentOptions { MaxDepth = 32 });
        var response = Deserialize<LcptResponse<T>>(document.RootElement);
        // Exactly one of result and error must be set. For example, ok=false with both null fails,
        // because false != (error is not null) evaluates to false.
        Require(response.Id == expectedId && response.Ok == (response.Result is not null) && response.Ok != (response.Error is not null));
        return response;
    }

    public static LcptPanelOverview Overview(JsonElement value) => Guard(() =>
    {
        var view = Deserialize<LcptPanelOverview>(value);
        // Both state values must come from closed sets, so any unlisted state rejects the whole
        // overview.
        Require(new[] { "unconfigured", "running", "paused", "pausing", "recovering", "stopped", "error" }.Contains(view.State));
        Require(new[] { "idle", "capturing", "recovering", "working", "waiting_approval", "waiting_connection", "unconfigured", "paused" }.Contains(view.Activity.State));
        Display(view.Activity.Label, 1024);
        Code(view.Activity.ReasonCode);
        Code(view.Supervisor.State);
        Code(view.Supervisor.ReasonCode);
        // At most 32 accounts are accepted.
        Require(view.Supervisor.Attempts >= 0 && view.Accounts.Count <= 32);
        foreach (var count in new[]
        {
            view.Counts.Accounts, view.Counts.Conversations, view.Counts.Messages, view.Counts.AssetRefs,
            view.Counts.ArchivedRefs, view.Counts.PendingRefs, view.Counts.PendingActions,
            view.Counts.OwnerInbox, view.Counts.PeerQueue
        })
        {
            // A null count means the count is absent, which is allowed, but a present count must
            // not be negative.
            Require(count is null or >= 0);
        }
        foreach (var account in view.Accounts)
        {
            Id(account.AccountId);
            // A display name is optional, but when present it is limited to the default 256 runes.
            if (account.DisplayName is { } displayName) Display(displayName);
            Code(account.State);
            Code(account.RecoveryState);
            Code(account.ReasonCode);
            Require(account.ScopeCount >= 0);
        }
        return view;
    });

    public static LcptCaptureView Capture(JsonElement value) => Guard(() =>
    {
        var view = Deserialize<LcptCaptureView>(value);
        // The polling interval must be between 1 and 3600 seconds, and the revision must not be
        // negative.
        Interval(view.IntervalSeconds, view.CaptureRevision);
        Require(view.Accounts.Count <= 32);
        foreach (var account in view.Accounts)
        {
            Id(account.AccountId); Display(account.DisplayName);
            Require(account.ScopeRevision >= 0 && account.ScopeCount is >= 0 and <= 256);
            Code(account.Readiness.State); Code(account.Readiness.ReasonCode);
            Require(new[] { "observed", "last_observed", "unavailable" }.Contains(account.Storage.State));
            // A location may be long, up to 32,768 runes, but it is still bounded.
            if (account.Storage.Location is { } location) Display(location, 32_768);
            Require(new[] { "observed", "last_observed", "unavailable" }.Contains(account.Downloads.State));
            Require(account.Downloads.ThresholdMb is null or >= 0);
            Display(account.Downloads.Hint, 2048);
        }
        return view;
    });

    public static LcptCaptureUpdate CaptureUpdate(JsonElement value) => Guard(() =>
    {
        var view = Deserialize<LcptCaptureUpdate>(value);
        Interval(view.IntervalSeconds, view.CaptureRevision);
        return view;
    });

    public static LcptRecoveryView Recovery(JsonElement value) => Guard(() =>
    {
        var view = Deserialize<LcptRecoveryView>(value);
        Id(view.AccountId);
        if (view.IncidentId is { } incident) Id(incident);
        Code(view.State); Code(view.Phase); Code(view.ReasonCode); Tool(view.PendingTool);
        // At most 8 recovery steps are accepted, and each step's tool must be a known tool or
        // null.
        Require(view.ModelCalls >= 0 && view.ToolSteps >= 0 && view.Steps.Count <= 8);
        foreach (var step in view.Steps) { Tool(step.Tool); Code(step.State); Code(step.Phase); Code(step.ReasonCode); }
        return view;
    });

    public static LcptValleliaView Vallelia(JsonElement value) => Guard(() =>
    {
        var view = Deserialize<LcptValleliaView>(value);
        Code(view.State); Code(view.KeyState);
        Require(view.Revision >= 0 && view.DiagnosticsAccounts >= 0);
        // The key hint is optional and limited to 128 runes.
        if (view.KeyHint is { } hint) Display(hint, 128);
        if (view.ModelId is { } model) Display(model);
        return view;
    });

    public static IReadOnlyList<string> Models(JsonElement value) => Guard(() =>
    {
        // No record binds this reply, so the shape is checked by hand: an object whose only
        // property is "models".
        Exact(value, "models");
        var array = value.GetProperty("models");
        Require(array.GetArrayLength() <= 4096);
        // Each item must be a JSON string. A non-string makes GetString throw
        // InvalidOperationException, and a JSON null gives InvalidDataException, and Guard maps
        // both. Duplicates are dropped only after every item has passed Display.
        return array.EnumerateArray().Select(x =>
        {
            var text = x.GetString() ?? throw new InvalidDataException();
            Display(text);
            return text;
        }).Distinct().ToArray();
    });

    public static LcptPanelContext Context(JsonElement value) => Guard(() =>
    {
        var view = Deserialize<LcptPanelContext>(value);
        Require(view.CaptureRevision >= 0 &&
            new[] { "running", "stopped", "unknown" }.Contains(view.Runtime));
        // ObservedAt must carry a zero offset, so a timestamp such as +02:00 is rejected even if
        // it names the same instant.
        Require(view.ObservedAt.Offset == TimeSpan.Zero);
        return view;
    });

    /// <summary>
    /// Passes only when the object's property names equal the given set exactly. A repeated name
    /// fails: ["models","models"] has length 2 against 1 expected.
    /// </summary>
    public static void Exact(JsonElement value, params string[] names)
    {
        Require(value.ValueKind == JsonValueKind.Object);
        var actual = value.EnumerateObject().Select(x => x.Name).ToArray();
        Require(actual.Length == names.Length && actual.Distinct(StringComparer.Ordinal).Count() == names.Length &&
            actual.ToHashSet(StringComparer.Ordinal).SetEquals(names));
    }

    /// <summary>
    /// Exceptions outside this list, such as cancellation, pass through unchanged.
    /// </summary>
    public static T Guard<T>(Func<T> parse)
    {
        try { return parse(); }
        catch (Exception exception) when (exception is JsonException or InvalidDataException or InvalidOperationException or
            KeyNotFoundException or FormatException or OverflowException or NullReferenceException or ArgumentException) { throw new LcptPanelException("host_invalid_response", false); }
    }

    /// <summary>
    /// Duplicate names are rejected before binding. A JSON null root deserializes to null and is
    /// turned into InvalidDataException.
    /// </summary>
    internal static T Deserialize<T>(JsonElement value) { Unique(value); return JsonSerializer.Deserialize<T>(value, Options) ?? throw new InvalidDataException(); }
    private static void Unique(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            // Recursion covers nested objects and arrays, so a duplicate anywhere in the tree
            // fails.
            foreach (var property in value.EnumerateObject()) { Require(names.Add(property.Name)); Unique(property.Value); }
        }
        else if (value.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in value.EnumerateArray()) Unique(item);
        }
    }
    private static void Interval(int value, long revision) => Require(value is >= 1 and <= 3600 && revision >= 0);
    private static void Tool(string? value) => Require(value is null or "read.inspect" or
        "read.refresh" or "read.rebuild" or "read.verify" or "decoder.probe" or "decoder.try_candidate");
    /// <summary>
    /// The first character is a letter, digit, underscore or hyphen, and later ones may also be
    /// '.', ':' or '@'. Length is 1 to 192. \z rejects a trailing newline that $ would allow.
    /// </summary>
    public static void Id(string? value) => Require(value is not null &&
        Regex.IsMatch(value, @"\A[A-Za-z0-9_-][A-Za-z0-9._:@-]{0,191}\z"));
    /// <summary>
    /// Null passes. Otherwise the value must start with a lowercase letter and use lowercase,
    /// digits or underscore, up to 80 characters.
    /// </summary>
    public static void Code(string? value) { if (value is not null) Require(Regex.IsMatch(value, @"\A[a-z][a-z0-9_]{0,79}\z")); }
    /// <summary>
    /// Counts Unicode scalar values rather than UTF-16 units, so an emoji made of a surrogate pair
    /// counts as 1. Null fails.
    /// </summary>
    public static void Display(string? value, int maximum = 256) =>
        Require(value is not null && value.EnumerateRunes().Count() <= maximum);
    /// <summary>
    /// InvalidDataException is one of the types Guard converts.
    /// </summary>
    public static void Require(bool value) { if (!value) throw new InvalidDataException(); }
}
