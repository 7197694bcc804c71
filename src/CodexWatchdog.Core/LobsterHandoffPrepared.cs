/*
 * Immutable message describing a prepared handoff. It repeats the request's header, task,
 * correlation, round and authorization identifiers, and adds preparation and artifact identifiers,
 * the artifact hash and byte count, section ids, the generating task and a capability observation.
 * Record equality compares the SectionIds list by reference, not by its elements.
 */
using System;
using System.Collections.Generic;

namespace CodexWatchdog.Core;

public sealed record LobsterHandoffPrepared
{
    public string ProtocolVersion { get; init; } = "cwd.handoff.v1";

    public string BoxId { get; init; } = "cwd-treatment";

    public string MessageType { get; init; } = "handoff_prepared";

    public string OriginalTaskId { get; init; } = "";

    public string RepairTaskId { get; init; } = "";

    public string OriginalTargetCorrelationId { get; init; } = "";

    public string RepairTargetCorrelationId { get; init; } = "";

    public string RoundId { get; init; } = "";

    public string PackageSha256 { get; init; } = "";

    public string AdjudicationId { get; init; } = "";

    public string StepAuthorizationId { get; init; } = "";

    public string StepAuthorizationSha256 { get; init; } = "";

    public string HandoffId { get; init; } = "";

    public string PreparationId { get; init; } = "";

    public string ArtifactId { get; init; } = "";

    public string ArtifactSha256 { get; init; } = "";

    /// <summary>
    /// Zero unless initialized.
    /// </summary>
    public int ArtifactByteCount { get; init; }

    public IReadOnlyList<string> SectionIds { get; init; } = [];

    public string GeneratedByTaskId { get; init; } = "";

    /// <summary>
    /// The default is built from three empty strings, an empty string array, a default value and
    /// false, so the property is not null unless it is set that way.
    /// </summary>
    public LobsterHandoffCapabilityObservation CapabilityObservation { get; init; } = new(
        "",
        "",
        "",
        Array.Empty<string>(),
        default,
        false);

    public DateTimeOffset PreparedAt { get; init; }

    public string PrivacyClassification { get; init; } = "";
}
