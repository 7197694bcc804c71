/*
 * Immutable data shapes for the Lcpt integration: selectable work options with a display label, a
 * paged list of owner inbox items, and two holders of private text. The inbox original and
 * assistant draft classes keep their text out of JSON serialization and out of ToString, so
 * serialized or logged instances show the other properties but never the text.
 */
using System.Text.Json.Serialization;

namespace CodexWatchdog.App.Integrations;

public sealed record LcptWorkOption(
    string WorkId,
    string OwnerId,
    string AccountId,
    IReadOnlyList<string> TargetIds,
    string? Plane = null,
    string? InstanceId = null,
    string? ScopeId = null)
{
    /// <summary>
    /// The prefix is FileHelper for Plane "owner", Source for "source", and Work for anything else,
    /// including null. The last segment falls back from InstanceId to ScopeId to WorkId. For
    /// example, Plane "source", AccountId "a1", InstanceId null and ScopeId "s2" give "Source / a1
    /// / s2".
    /// </summary>
    public string Label => $"{(Plane == "owner" ? "FileHelper" : Plane == "source" ? "Source" : "Work")} / {AccountId} / {InstanceId ?? ScopeId ?? WorkId}";
}

public sealed record LcptWorkOptions(string State, IReadOnlyList<LcptWorkOption> Items);

public sealed record LcptOwnerInboxItem(
    string InboxEventId,
    string SourceEventId,
    string Kind,
    string Direction,
    DateTimeOffset SourceCreatedAt,
    DateTimeOffset ObservedAt);

public sealed record LcptOwnerInboxPage(
    string AccountId,
    string InstanceId,
    int Offset,
    int Limit,
    long Total,
    int? NextOffset,
    IReadOnlyList<LcptOwnerInboxItem> Items);

public sealed class LcptOwnerInboxOriginal
{
    public LcptOwnerInboxOriginal(
        string accountId,
        string instanceId,
        LcptOwnerInboxItem item,
        string text,
        IReadOnlyList<string> artifactIds)
    {
        AccountId = accountId;
        InstanceId = instanceId;
        Item = item;
        Text = text;
        ArtifactIds = artifactIds;
    }

    public string AccountId { get; }

    public string InstanceId { get; }

    public LcptOwnerInboxItem Item { get; }

    /// <summary>
    /// The text is still readable in code, but System.Text.Json skips it when writing this object.
    /// </summary>
    [JsonIgnore]
    public string Text { get; }

    public IReadOnlyList<string> ArtifactIds { get; }

    public override string ToString() => "LCpt inbox original (private content omitted)";
}

public sealed class LcptAssistantPrivate
{
    public LcptAssistantPrivate(LcptWorkMetadata metadata, string text, int leaseMs)
    {
        Metadata = metadata;
        Text = text;
        LeaseMs = leaseMs;
    }

    public LcptWorkMetadata Metadata { get; }

    /// <summary>
    /// Like the inbox original, the draft text is excluded from JSON, while Metadata and LeaseMs
    /// are still written.
    /// </summary>
    [JsonIgnore]
    public string Text { get; }

    public int LeaseMs { get; }

    public override string ToString() => "LCpt private draft (content omitted)";
}

public sealed record LcptWorkTurn(string TurnId, string State, long Revision);
