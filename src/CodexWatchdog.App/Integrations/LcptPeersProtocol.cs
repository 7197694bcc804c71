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
    /// Field set a peer view must carry.
    /// </summary>
    private static readonly string[] ViewFields = { "owner_id", "account_id", "peer_id",
        "profile_id", "peer_revision", "peer_state", "expires_at", "card", "profile_state",
        "permissions", "transport_state", "package", "dispatch", "queue", "queue_count",
        "history", "remote_completed", "state_sha256", "snapshot_id", "authorized" };

    public static LcptPeersOptions Options(JsonElement value) => LcptPanelProtocol.Guard(() => {
        Exact(value, "state", "peer_ids"); string state = Choice(value,"state","available","unconfigured");
        // An unconfigured state must come with no peer ids; at most 8 distinct ids are allowed.
        var ids = Ids(value.GetProperty("peer_ids"),0,8); Require(state!="unconfigured" || ids.Count==0);
        return new LcptPeersOptions(state, ids);
    });
    public static LcptPeerView Read(JsonElement value) => LcptPanelProtocol.Guard(() => ParseView(value,false));
    /// <summary>
    /// A preview is a full view plus a confirmation id, which must pass the same identifier check.
    /// </summary>
    public static LcptPeerPreview Preview(JsonElement value) => LcptPanelProtocol.Guard(() =>
        new LcptPeerPreview(ParseView(value,true), Id(value,"confirmation_id")));

    private static IReadOnlyList<T> Items<T>(JsonElement array,int maximum,Func<JsonElement,T> parse){
        // A non-array value fails here rather than throwing from GetArrayLength.
        Require(array.ValueKind==JsonValueKind.Array && array.GetArrayLength()<=maximum);
        return Array.AsReadOnly(array.EnumerateArray().Select(parse).ToArray());
    }
    private static IReadOnlyList<string> Ids(JsonElement array,int minimum,int maximum){
        var result=Items(array,maximum,item=>Identifier(Text(item))); Require(result.Count>=minimum);
        Distinct(result); return result;
    }
    private static string Identifier(string value){LcptPanelProtocol.Id(value); return value;}
    private static string Id(JsonElement value,string name)=>Identifier(Text(value.GetProperty(name)));
    private static string? NullableId(JsonElement value,string name)=>
        value.GetProperty(name).ValueKind==JsonValueKind.Null ? null : Id(value,name);
    private static string Text(JsonElement value){Require(value.ValueKind==JsonValueKind.String); return value.GetString()!;}
    private static bool Flag(JsonElement value,string name)=>value.GetProperty(name).GetBoolean();
    private static long Number(JsonElement value,string name,long minimum){long n=value.GetProperty(name).GetInt64(); Require(n>=minimum); return n;}
    /// <summary>
    /// Only 64 lowercase hex characters are accepted; uppercase digests fail.
    /// </summary>
    private static string Hash(JsonElement value,string name){string h=Text(value.GetProperty(name)); Require(Regex.IsMatch(h,"\\A[0-9a-f]{64}\\z")); return h;}
    private static string Choice(JsonElement value,string name,params string[] choices){string v=Text(value.GetProperty(name)); Require(choices.Contains(v,StringComparer.Ordinal)); return v;}
    private static string? NullableChoice(JsonElement value,string name,params string[] choices)=>
        value.GetProperty(name).ValueKind==JsonValueKind.Null ? null : Choice(value,name,choices);
    private static string DispatchState(JsonElement value)=>Choice(value,"state","queued","claimed","accepted","rejected","failed","uncertain");
    private static DateTimeOffset Timestamp(JsonElement value,string name){
        // An explicit Z or numeric offset is required so the parsed time never depends on the
        // local zone.
        string t=Text(value.GetProperty(name)); Require(t.Length<=128 && Regex.IsMatch(t,"(?:Z|[+-][0-9]{2}:[0-9]{2})\\z")); return DateTimeOffset.Parse(t,CultureInfo.InvariantCulture,DateTimeStyles.None);
    }
    /// <summary>
    /// Uniqueness is ordinal, so ids that differ only by case count as distinct.
    /// </summary>
    private static void Distinct(IEnumerable<string> values){var items=values.Where(x=>x is not null).ToArray(); Require(items.Distinct(StringComparer.Ordinal).Count()==items.Length);}
    private static void Exact(JsonElement value,params string[] names){LcptPanelProtocol.Exact(value,names);}
    private static void Require(bool condition){LcptPanelProtocol.Require(condition);}
}
