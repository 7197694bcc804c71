/*
 * Immutable records describing archived conversation assets, the JSON evidence behind their
 * timestamps, account view permission per scope revision, and the outcome of opening an asset;
 * each asset embeds one time-evidence record.
 */
using System;
using System.Text.Json;

namespace CodexWatchdog.App.Integrations;

/// <summary>
/// RawSourceValue keeps the source JSON unparsed; nullable InheritedFromParent leaves "unknown"
/// distinct from false.
/// </summary>
public sealed record LcptTimeEvidence(
    string Kind,
    bool? InheritedFromParent,
    string SourceField,
    JsonElement RawSourceValue,
    string Unit,
    string Precision,
    string SourceTimezone);

/// <summary>
/// The trailing nullable flags default to null, so callers may omit them.
/// </summary>
public sealed record LcptArchiveAsset(
    string AssetId,
    string EventId,
    string ConversationId,
    long Ordinal,
    string Role,
    string State,
    string ReasonCode,
    DateTimeOffset? OccurredAt,
    DateTimeOffset? ObservedAt,
    DateTimeOffset? BytesAcquiredAt,
    DateTimeOffset? CompletedAt,
    LcptTimeEvidence TimeEvidence,
    string MediaType,
    long? SizeBytes,
    bool Archived,
    bool Pending,
    bool? IntegrityVerified = null,
    bool? OpenAvailable = null);

public sealed record LcptArchivePermission(
    string AccountId,
    long ScopeRevision,
    bool ViewAuthorized);

/// <summary>
/// Links to an asset only through the AssetId string.
/// </summary>
public sealed record LcptArchiveOpened(
    string AccountId,
    string AssetId,
    bool Opened,
    string Mode);
