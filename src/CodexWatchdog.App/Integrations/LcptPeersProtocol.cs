/*
 * Validates JSON from the peer panel host and turns it into peer options, views and previews. Each
 * public entry point runs its parsing inside LcptPanelProtocol.Guard. Before any field of an
 * object is read, Exact checks that object against a fixed field list. Small helpers each read one
 * field, check its JSON kind, format and range, and call Require, which defers to
 * LcptPanelProtocol.Require. Id, Code and Display strings are also passed to the matching
 * LcptPanelProtocol checks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace CodexWatchdog.App.Integrations;

public static partial class LcptPeersProtocol
{
    /// <summary>
    /// The twenty top-level fields of a peer view, in the order ParseView reads them into the
    /// LcptPeerView constructor; previews add confirmation_id to this list.
    /// </summary>
    private static readonly string[] ViewFields = { "owner_id", "account_id", "peer_id",
        "profile_id", "peer_revision", "peer_state", "expires_at", "card", "profile_state",
        "permissions", "transport_state", "package", "dispatch", "queue", "queue_count",
        "history", "remote_completed", "state_sha256", "snapshot_id", "authorized" };

    public static LcptPeersOptions Options(JsonElement value) => LcptPanelProtocol.Guard(() => {
        // State must be available or unconfigured, with zero to eight distinct peer ids, and an
        // unconfigured state must carry an empty list.
        Exact(value, "state", "peer_ids"); string state = Choice(value,"state","available","unconfigured");
        var ids = Ids(value.GetProperty("peer_ids"),0,8); Require(state!="unconfigured" || ids.Count==0);
        return new LcptPeersOptions(state, ids);
    });
    public static LcptPeerView Read(JsonElement value) => LcptPanelProtocol.Guard(() => ParseView(value,false));
    /// <summary>
    /// A preview is the same view object with one extra confirmation_id field, so both parts are
    /// read from the same element.
    /// </summary>
    public static LcptPeerPreview Preview(JsonElement value) => LcptPanelProtocol.Guard(() =>
        new LcptPeerPreview(ParseView(value,true), Id(value,"confirmation_id")));

    /// <summary>
    /// Parses the 20-field peer view; a preview carries confirmation_id beside them.
    /// </summary>
    private static LcptPeerView ParseView(JsonElement value,bool preview){
        Exact(value, preview ? ViewFields.Append("confirmation_id").ToArray() : ViewFields);
        var c=value.GetProperty("card"); Exact(c,"agent_id","revision","card_sha256","protocol_version","skills","required_skills","requirements_met");
        var card=new LcptPeerCard(Id(c,"agent_id"),Display(c,"revision"),Hash(c,"card_sha256"),Display(c,"protocol_version"),
            Items(c.GetProperty("skills"),64,Text),Items(c.GetProperty("required_skills"),64,Text),Flag(c,"requirements_met"));
        var p=value.GetProperty("permissions"); Exact(p,"view","manage","export","send","recover");
        var permissions=new LcptPeerPermissions(Flag(p,"view"),Flag(p,"manage"),Flag(p,"export"),Flag(p,"send"),Flag(p,"recover"));
        // package may be JSON null, leaving the record field null; any other value must have
        // exactly the five listed fields and a non-negative artifact_count.
        var k=value.GetProperty("package"); LcptPeerPackage? package=null;
        if(k.ValueKind!=JsonValueKind.Null){
            Exact(k,"decision_id","package_id","package_sha256","content_sha256","artifact_count");
            package=new LcptPeerPackage(Id(k,"decision_id"),Id(k,"package_id"),Hash(k,"package_sha256"),Hash(k,"content_sha256"),Number(k,"artifact_count",0));
        }
        var d=value.GetProperty("dispatch"); LcptPeerDispatch? dispatch=null;
        // The same null rule applies to dispatch; inside it, the receipt, correlation, task and
        // assignment fields may each be null and are checked only when present.
        if(d.ValueKind!=JsonValueKind.Null){
            Exact(d,"dispatch_id","message_id","revision","state","queue_position","message_sha256","receipt_id","correlation_id",
                "receipt_state","task_id","task_state","wla_assignment_id","remote_completed");
            dispatch=new LcptPeerDispatch(Id(d,"dispatch_id"),Id(d,"message_id"),Number(d,"revision",0),DispatchState(d),
                Number(d,"queue_position",0),Hash(d,"message_sha256"),NullableId(d,"receipt_id")!,NullableId(d,"correlation_id")!,
                NullableCode(d,"receipt_state")!,NullableId(d,"task_id")!,NullableCode(d,"task_state")!,NullableId(d,"wla_assignment_id")!,
                Flag(d,"remote_completed"));
        }
        // queue and history each hold at most 32 entries, and queue entries use the same six
        // dispatch states as dispatch.state.
        var queue=Items(value.GetProperty("queue"),32,q=>{
            Exact(q,"dispatch_id","message_id","package_id","revision","state");
            return new LcptPeerQueueItem(Id(q,"dispatch_id"),Id(q,"message_id"),Id(q,"package_id"),Number(q,"revision",0),DispatchState(q));
        });
        var history=Items(value.GetProperty("history"),32,h=>{
            Exact(h,"revision","kind","state");
            return new LcptPeerHistoryItem(Number(h,"revision",0),Code(h,"kind"),Code(h,"state"));
        });
        // queue_count may exceed the number of listed queue entries but not fall below it: with
        // three entries, a count of 2 fails and 40 passes.
        var queueCount=Number(value,"queue_count",queue.Count);
        // profile_id is limited to generic or wla-minimal-ingress, while peer_state, profile_state
        // and transport_state only pass the Code check, so CanPreview compares them against its
        // own names.
        return new LcptPeerView(Id(value,"owner_id"),Id(value,"account_id"),Id(value,"peer_id"),
            Choice(value,"profile_id","generic","wla-minimal-ingress"),Number(value,"peer_revision",0),Code(value,"peer_state"),
            Timestamp(value,"expires_at"),card,Code(value,"profile_state"),permissions,Code(value,"transport_state"),
            package!,dispatch!,queue,queueCount,history,Flag(value,"remote_completed"),Hash(value,"state_sha256"),
            Id(value,"snapshot_id"),Flag(value,"authorized"));
    }
    private static string Code(JsonElement value,string name){string v=Text(value.GetProperty(name)); LcptPanelProtocol.Code(v); return v;}
    private static string? NullableCode(JsonElement value,string name)=>
        value.GetProperty(name).ValueKind==JsonValueKind.Null ? null : Code(value,name);
    private static string Display(JsonElement value,string name){string v=Text(value.GetProperty(name)); LcptPanelProtocol.Display(v); return v;}

    /// <summary>
    /// Rejects non-arrays and arrays longer than maximum before any element is parsed, then parses
    /// each element in order with the given delegate.
    /// </summary>
    private static IReadOnlyList<T> Items<T>(JsonElement array,int maximum,Func<JsonElement,T> parse){
        Require(array.ValueKind==JsonValueKind.Array && array.GetArrayLength()<=maximum);
        return Array.AsReadOnly(array.EnumerateArray().Select(parse).ToArray());
    }
    /// <summary>
    /// Each element must be a string id; the list must hold at least minimum entries and no ordinal
    /// duplicates.
    /// </summary>
    private static IReadOnlyList<string> Ids(JsonElement array,int minimum,int maximum){
        var result=Items(array,maximum,item=>Identifier(Text(item))); Require(result.Count>=minimum);
        Distinct(result); return result;
    }
    private static string Identifier(string value){LcptPanelProtocol.Id(value); return value;}
    private static string Id(JsonElement value,string name)=>Identifier(Text(value.GetProperty(name)));
    private static string? NullableId(JsonElement value,string name)=>
        value.GetProperty(name).ValueKind==JsonValueKind.Null ? null : Id(value,name);
    /// <summary>
    /// Requires a JSON string, so numbers, null or other kinds fail and the returned value is not
    /// null.
    /// </summary>
    private static string Text(JsonElement value){Require(value.ValueKind==JsonValueKind.String); return value.GetString()!;}
    /// <summary>
    /// GetBoolean throws for any non-boolean value, including null.
    /// </summary>
    private static bool Flag(JsonElement value,string name)=>value.GetProperty(name).GetBoolean();
    /// <summary>
    /// Rejects values below minimum; GetInt64 itself throws for fractions or values outside the
    /// long range.
    /// </summary>
    private static long Number(JsonElement value,string name,long minimum){long n=value.GetProperty(name).GetInt64(); Require(n>=minimum); return n;}
    /// <summary>
    /// Accepts exactly 64 lowercase hex characters, so an uppercase digest fails.
    /// </summary>
    private static string Hash(JsonElement value,string name){string h=Text(value.GetProperty(name)); Require(Regex.IsMatch(h,"\\A[0-9a-f]{64}\\z")); return h;}
    private static string Choice(JsonElement value,string name,params string[] choices){string v=Text(value.GetProperty(name)); Require(choices.Contains(v,StringComparer.Ordinal)); return v;}
    private static string? NullableChoice(JsonElement value,string name,params string[] choices)=>
        value.GetProperty(name).ValueKind==JsonValueKind.Null ? null : Choice(value,name,choices);
    private static string DispatchState(JsonElement value)=>Choice(value,"state","queued","claimed","accepted","rejected","failed","uncertain");
    private static DateTimeOffset Timestamp(JsonElement value,string name){
        // The text must end with Z or a signed hh:mm offset, so the parsed instant never falls
        // back to the local time zone, and it is capped at 128 characters before parsing.
        string t=Text(value.GetProperty(name)); Require(t.Length<=128 && Regex.IsMatch(t,"(?:Z|[+-][0-9]{2}:[0-9]{2})\\z")); return DateTimeOffset.Parse(t,CultureInfo.InvariantCulture,DateTimeStyles.None);
    }
    /// <summary>
    /// Null entries are dropped before the ordinal duplicate check, so only repeated non-null
    /// strings fail.
    /// </summary>
    private static void Distinct(IEnumerable<string> values){var items=values.Where(x=>x is not null).ToArray(); Require(items.Distinct(StringComparer.Ordinal).Count()==items.Length);}
    private static void Exact(JsonElement value,params string[] names){LcptPanelProtocol.Exact(value,names);}
    private static void Require(bool condition){LcptPanelProtocol.Require(condition);}
}
