/*
 * Reads archived events and assets, enables archive viewing and opens asset folders by sending
 * named requests through the panel RPC and turning each raw result into a typed record with
 * LcptArchiveProtocol. Every public method validates its identifiers before sending, so malformed
 * input fails with invalid_host_panel_request without a round trip. After parsing, each reply is
 * checked to echo the account and, where one was sent, the item id; paged calls also check the
 * offset and the fixed page size. Any mismatch raises host_invalid_response, so callers only get
 * replies tied to what they asked for.
 */
namespace CodexWatchdog.App.Integrations;

using System.IO;
using System.Text.Json.Serialization;

public sealed class LcptArchiveClient(ILcptPanelRpc rpc) : ILcptArchiveClient
{
    public async Task<LcptArchivePage<LcptArchiveEvent>> ReadEventsAsync(
        string account, string conversation, int offset, CancellationToken ct)
    {
        Check(account, conversation, offset);
        // List calls always ask for 25 items, and BoundPage then requires the reply to report that
        // same limit, so changing one without the other makes every page fail.
        LcptArchivePage<LcptArchiveEvent> page = LcptArchiveProtocol.Events(
            (await rpc.RequestAsync("events.list", new { AccountId = account, ConversationId = conversation, Offset = offset, Limit = 25 }, ct)).Result);
        Bound(account, page.AccountId);
        BoundPage(offset, page.Offset, page.Limit);
        return page;
    }

    public async Task<LcptArchivePage<LcptArchiveAsset>> ReadAssetsAsync(
        string account, string sourceEvent, int offset, CancellationToken ct)
    {
        Check(account, sourceEvent, offset);
        LcptArchivePage<LcptArchiveAsset> page = LcptArchiveProtocol.Assets(
            (await rpc.RequestAsync("assets.list", new { AccountId = account, EventId = sourceEvent, Offset = offset, Limit = 25 }, ct)).Result);
        Bound(account, page.AccountId);
        BoundPage(offset, page.Offset, page.Limit);
        return page;
    }

    public async Task<LcptArchiveDetail<LcptArchiveEvent>> ReadEventAsync(string account, string sourceEvent, CancellationToken ct)
    {
        Check(account, sourceEvent);
        LcptArchiveDetail<LcptArchiveEvent> detail = LcptArchiveProtocol.EventDetail(
            (await rpc.RequestAsync("events.read", new { AccountId = account, EventId = sourceEvent }, ct)).Result);
        Bound(account, detail.AccountId);
        // Rejects a reply that describes a different event than the one requested, even when the
        // account matches.
        Bound(sourceEvent, detail.Item.EventId);
        return detail;
    }

    public async Task<LcptArchiveDetail<LcptArchiveAsset>> ReadAssetAsync(string account, string asset, CancellationToken ct)
    {
        Check(account, asset);
        LcptArchiveDetail<LcptArchiveAsset> detail = LcptArchiveProtocol.AssetDetail(
            (await rpc.RequestAsync("assets.read", new { AccountId = account, AssetId = asset }, ct)).Result);
        Bound(account, detail.AccountId);
        Bound(asset, detail.Item.AssetId);
        return detail;
    }

    public async Task<LcptArchivePermission> EnableViewAsync(string account, long revision, CancellationToken ct)
    {
        Check(account);
        // Revision 0 is accepted, and only negative values are rejected here, before any request
        // is sent.
        if (revision < 0) throw new LcptPanelException("invalid_host_panel_request", false);
        // Confirmed is always sent as true, so calling this method is itself the confirmation.
        LcptArchivePermission permission = LcptArchiveProtocol.Permission(
            (await rpc.RequestAsync("archive.view.enable", new { AccountId = account, ScopeRevision = revision, Confirmed = true }, ct)).Result);
        Bound(account, permission.AccountId);
        return permission;
    }

    public async Task<LcptArchiveOpened> OpenAssetFolderAsync(string account, string asset, CancellationToken ct)
    {
        Check(account, asset);
        LcptArchiveOpened opened = LcptArchiveProtocol.Opened(
            (await rpc.RequestAsync("assets.open", new { AccountId = account, AssetId = asset }, ct)).Result);
        Bound(account, opened.AccountId);
        Bound(asset, opened.AssetId);
        return opened;
    }

    /// <summary>
    /// The id is optional for calls that carry only an account, and offset defaults to 0, which
    /// always passes the range check. Only InvalidDataException is translated; other exceptions
    /// from these checks propagate unchanged.
    /// </summary>
    private static void Check(string account, string? id = null, int offset = 0)
    {
        try
        {
            LcptPanelProtocol.Id(account);
            if (id is not null) LcptPanelProtocol.Id(id);
            // Offsets from 0 to 1,000,000 inclusive pass.
            LcptPanelProtocol.Require(offset >= 0 && offset <= 1_000_000);
        }
        catch (InvalidDataException) { throw new LcptPanelException("invalid_host_panel_request", false); }
    }

    /// <summary>
    /// Uses ordinal string equality, so a difference in case alone counts as a mismatch.
    /// </summary>
    private static void Bound(string expected, string actual)
    {
        if (expected != actual) throw new LcptPanelException("host_invalid_response", false);
    }

    private static void BoundPage(int offset, int actual, int limit)
    {
        // For a request at offset 50, a reply with Offset 50 and Limit 25 passes, while Offset 0
        // or Limit 20 throws.
        if (offset != actual || limit != 25)
            throw new LcptPanelException("host_invalid_response", false);
    }
}

public sealed record LcptArchivePage<T>(string AccountId, long ScopeRevision, bool ViewAuthorized,
    int Offset, int Limit, long Total, int? NextOffset, IReadOnlyList<T> Items);

public sealed record LcptArchiveDetail<T>(string AccountId, long ScopeRevision, bool ViewAuthorized, T Item);

/// <summary>
/// The JsonIgnore properties keep sender, text and links out of System.Text.Json serialization, and
/// ToString hides them as well.
/// </summary>
public sealed record LcptArchiveEvent(
    string EventId, string ConversationId, string ConversationKind, string Direction, string MessageKind,
    DateTimeOffset? SourceCreatedAt, DateTimeOffset? ObservedAt, DateTimeOffset? CommittedAt, long AttachmentCount,
    [property: JsonIgnore] string? SenderId = null,
    [property: JsonIgnore] string? Text = null,
    [property: JsonIgnore] IReadOnlyList<string>? Links = null)
{
    // Build and UI diagnostics are structural only because this DTO can carry message content.
    public override string ToString() => "LCpt Source event (private content omitted)";
}
