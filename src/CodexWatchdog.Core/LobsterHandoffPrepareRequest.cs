/*
 * Immutable message for a handoff prepare request. It carries task, correlation, round and
 * authorization identifiers, package and authorization hashes, the required section ids and an
 * artifact size cap, all set through init-only properties. Unset strings default to empty rather
 * than null, and the three header fields start with fixed values.
 */
using System;
using System.Collections.Generic;

namespace CodexWatchdog.Core;

public sealed record LobsterHandoffPrepareRequest
{
    public string ProtocolVersion { get; init; } = "cwd.handoff.v1";

    public string BoxId { get; init; } = "cwd-treatment";

    public string MessageType { get; init; } = "handoff_prepare_request";

    public string OriginalTaskId { get; init; } = "";

    public string RepairTaskId { get; init; } = "";

    public string OriginalTargetCorrelationId { get; init; } = "";

    public string RepairTargetCorrelationId { get; init; } = "";

    public string RoundId { get; init; } = "";

    public string PackageSha256 { get; init; } = "";

    public string AdjudicationId { get; init; } = "";

    public string StepAuthorizationId { get; init; } = "";

    public string StepAuthorizationSha256 { get; init; } = "";

    public string AuthorizedActionId { get; init; } = "";

    public string SafetyLevel { get; init; } = "";

    public string HandoffId { get; init; } = "";

    public string MethodVersion { get; init; } = "";

    public IReadOnlyList<string> RequiredSectionIds { get; init; } = [];

    /// <summary>
    /// Defaults to 0 when not initialized, and nothing here checks its range.
    /// </summary>
    public int MaxArtifactBytes { get; init; }

    public string PrivacyClassification { get; init; } = "";

    /// <summary>
    /// Both timestamps default to DateTimeOffset's default value if not set.
    /// </summary>
    public DateTimeOffset CreatedAt { get; init; }

    public DateTimeOffset ExpiresAt { get; init; }
}
