/*
 * Declares sealed, immutable positional records that only carry data and perform no checks; they
 * are linked only by matching string fields, such as DraftId and ReviewId, which LcptWorkAction
 * repeats.
 */
namespace CodexWatchdog.App.Integrations;

public sealed record LcptWorkContext(
    string ContextId,
    string ContextSha256,
    DateTimeOffset ExpiresAt);

/// <summary>
/// Unlike the other records, ExpiresAt is nullable here, so readers must handle a missing value.
/// </summary>
public sealed record LcptWorkGeneration(
    string RequestId,
    string ResultId,
    string State,
    string OutputSha256,
    string ModelBindingId,
    long ModelBindingRevision,
    string ModelBindingSha256,
    DateTimeOffset? ExpiresAt);

public sealed record LcptWorkDraft(
    string DraftId,
    long Revision,
    string ContentSha256,
    DateTimeOffset ExpiresAt,
    string RecordSha256);

public sealed record LcptWorkReview(
    string ReviewId,
    string Decision,
    string ReviewedDraftSha256,
    DateTimeOffset ExpiresAt,
    string RecordSha256);

public sealed record LcptWorkAction(
    string ActionId,
    string DraftId,
    string ReviewId,
    string TargetId,
    string ContentSha256,
    DateTimeOffset ExpiresAt,
    string RecordSha256);
