/*
 * Carries one observation of a treatment target with its ids, evidence quality and identity basis;
 * the defaults are metadata_only and no conflict.
 */
using System.Text.Json;

namespace CodexWatchdog.Core;

public sealed record LobsterTreatmentTargetObservation(
    ChatGptDesktopActivitySurface Surface,
    string TargetId,
    string CorrelationId,
    string SourceId,
    DateTimeOffset? ObservedAt,
    FindingEvidenceQuality Quality,
    LobsterTargetIdentityBasis Basis,
    string PrivacyBoundary = "metadata_only",
    bool HasConflict = false);
