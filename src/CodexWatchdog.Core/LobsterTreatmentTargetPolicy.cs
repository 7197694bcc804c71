/*
 * Turns target observations into evidence records that either carry one exact Codex target or are
 * unavailable with a reason code. EvaluateSingle runs each observation through a fixed chain of
 * gates. The batch overload evaluates every observation, returns the first failure, and accepts
 * only when all results are equal. Unavailable results blank every field and use Missing enums, so
 * callers should branch on IsAvailable and Reason.
 */
namespace CodexWatchdog.Core;

/// <summary>
/// Explicit future Lobster target evidence. Production wiring remains fail-closed
/// until a metadata-only source supplies one exact primitive target per event tick.
/// </summary>
public sealed record LobsterTreatmentTargetEvidence
{
    /// <summary>
    /// The constructor is internal, so only code in this assembly can build evidence; in this file
    /// that is EvaluateSingle for accepted targets and Unavailable for rejections.
    /// </summary>
    internal LobsterTreatmentTargetEvidence(
        bool isAvailable,
        string reason,
        ChatGptDesktopActivitySurface surface,
        string targetId,
        string correlationId,
        string sourceId,
        DateTimeOffset? observedAt,
        FindingEvidenceQuality quality,
        LobsterTargetIdentityBasis identityBasis,
        string privacyBoundary)
    {
        IsAvailable = isAvailable;
        Reason = reason;
        Surface = surface;
        TargetId = targetId;
        CorrelationId = correlationId;
        SourceId = sourceId;
        ObservedAt = observedAt;
        Quality = quality;
        IdentityBasis = identityBasis;
        PrivacyBoundary = privacyBoundary;
    }

    public bool IsAvailable { get; }
    public string Reason { get; }
    public ChatGptDesktopActivitySurface Surface { get; }
    public string TargetId { get; }
    public string CorrelationId { get; }
    public string SourceId { get; }
    public DateTimeOffset? ObservedAt { get; }
    public FindingEvidenceQuality Quality { get; }
    public LobsterTargetIdentityBasis IdentityBasis { get; }
    public string PrivacyBoundary { get; }
}

public static class LobsterTreatmentTargetPolicy
{
    /// <summary>Metadata sources that may supply an exact task or thread target.</summary>
    public static IReadOnlyList<string> TrustedMetadataSourceIds { get; } =
        Array.AsReadOnly(new[]
        {
            "chatgpt.desktop.task_metadata",
            "chatgpt.desktop.thread_metadata",
            "codex.app_server.thread_metadata"
        });

    /// <summary>
    /// Together with MaxFutureSkew this sets the accepted timestamp window: from now minus 10
    /// minutes through now plus 1 minute, both ends inclusive.
    /// </summary>
    public static TimeSpan MaxObservationAge { get; } = TimeSpan.FromMinutes(10);
    private static TimeSpan MaxFutureSkew { get; } = TimeSpan.FromMinutes(1);

    /// <summary>Evaluate a single already-sourced target observation.</summary>
    public static LobsterTreatmentTargetEvidence Evaluate(
        LobsterTreatmentTargetObservation observation,
        DateTimeOffset now) =>
        EvaluateSingle(observation, now);

    /// <summary>Evaluate one tick's target observations; multiple distinct exact
    /// targets are a conflict and never select an arbitrary treatment target.</summary>
    public static LobsterTreatmentTargetEvidence Evaluate(
        IEnumerable<LobsterTreatmentTargetObservation> observations,
        DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(observations);
        // ToArray evaluates each observation exactly once, and a null element becomes a
        // target_observation_missing result instead of throwing.
        var evaluations = observations.Select(observation => EvaluateSingle(observation, now)).ToArray();
        if (evaluations.Length == 0)
            return Unavailable("target_observation_missing");

        var invalid = evaluations.FirstOrDefault(evidence => !evidence.IsAvailable);
        if (invalid is not null)
            return invalid;
        // Distinct relies on record value equality over every property, not just TargetId. Two
        // observations of the same target are still a conflict if their source or ObservedAt
        // differ, for example timestamps one second apart.
        return evaluations.Distinct().Count() == 1
            ? evaluations[0]
            : Unavailable("target_observation_conflict");
    }

    /// <summary>
    /// The checks run in a fixed order and the first one that fails sets the reason. For example, a
    /// non-Codex observation that is also stale reports target_surface_not_codex.
    /// </summary>
    private static LobsterTreatmentTargetEvidence EvaluateSingle(
        LobsterTreatmentTargetObservation observation,
        DateTimeOffset now)
    {
        if (observation is null)
            return Unavailable("target_observation_missing");
        if (observation.Surface != ChatGptDesktopActivitySurface.Codex)
            return Unavailable("target_surface_not_codex");
        if (observation.Basis != LobsterTargetIdentityBasis.DirectMetadata)
            return Unavailable("target_identity_not_direct");
        if (observation.Quality != FindingEvidenceQuality.Exact)
            return Unavailable("target_quality_not_exact");
        if (!string.Equals(observation.PrivacyBoundary, "metadata_only", StringComparison.Ordinal))
            return Unavailable("target_privacy_boundary_invalid");
        if (observation.HasConflict)
            return Unavailable("target_observation_conflict");
        // Format "D" accepts only the hyphenated 32-digit form, without braces. A bad correlation
        // id gives the same reason as a bad target id.
        if (!Guid.TryParseExact(observation.TargetId, "D", out var targetGuid) ||
            !CwdTreatmentBoxProtocol.IsValidCorrelationId(observation.CorrelationId))
            return Unavailable("target_identifier_invalid");
        // Ordinal comparison, so a source id that differs only in letter case is rejected.
        if (!TrustedMetadataSourceIds.Contains(
                observation.SourceId,
                StringComparer.Ordinal))
            return Unavailable("target_source_untrusted");
        if (!observation.ObservedAt.HasValue ||
            observation.ObservedAt.Value < now - MaxObservationAge ||
            observation.ObservedAt.Value > now + MaxFutureSkew)
            return Unavailable("target_observation_stale_or_invalid");

        return new LobsterTreatmentTargetEvidence(
            true,
            "available_exact_codex_target",
            ChatGptDesktopActivitySurface.Codex,
            targetGuid.ToString("D"),
            observation.CorrelationId,
            observation.SourceId,
            observation.ObservedAt,
            FindingEvidenceQuality.Exact,
            LobsterTargetIdentityBasis.DirectMetadata,
            "metadata_only");
    }

    /// <summary>
    /// Every rejection uses this shape, so two unavailable results with the same reason are equal
    /// records.
    /// </summary>
    private static LobsterTreatmentTargetEvidence Unavailable(string reason) =>
        new(
            false,
            reason,
            ChatGptDesktopActivitySurface.Unknown,
            "",
            "",
            "",
            null,
            FindingEvidenceQuality.Missing,
            LobsterTargetIdentityBasis.Missing,
            "");
}
