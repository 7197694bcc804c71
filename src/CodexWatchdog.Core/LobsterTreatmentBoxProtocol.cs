/*
 * Builds, serializes, parses and checks the JSON messages of a treatment-box exchange. The
 * exchange has four messages: an adjudication request naming a target and a candidate action, an
 * adjudication result that reviews each situation, a time-limited step authorization, and a step
 * result reporting the single authorized action. Each parse first checks the raw body with
 * TryGetStrictBox and the exact-property helpers. It then deserializes with WatchdogJson.Options
 * and runs a contract validator that ties the message back to the earlier message it answers.
 * EvaluateAuthorization joins a validated request and result into an authorization whose SHA-256
 * hash covers its fields, and TryParseStepResult accepts a result only while that authorization is
 * unexpired and echoed exactly. Catalog and target-policy lookups decide which situations,
 * findings, evidence and solutions are acceptable.
 */
using System.Text.Json;

namespace CodexWatchdog.Core;

/// <summary>
/// All members are static and keep no state beyond the constant property sets and limits. The
/// result and step-result parsers need the request or authorization they answer, so that earlier
/// message must be at hand first.
/// </summary>
public static class LobsterTreatmentBoxProtocol
{
    /// <summary>
    /// Every box must carry these exact strings in protocol_version, box_id and message_type; both
    /// the raw JSON check and the typed validators compare them ordinally.
    /// </summary>
    public const string Version = "cwd.box.v3";
    public const string BoxId = "cwd-treatment";
    public const string AdjudicationRequestMessageType = "adjudication_request";
    public const string AdjudicationResultMessageType = "adjudication_result";
    public const string StepAuthorizationMessageType = "step_authorization";
    public const string StepResultMessageType = "step_result";
    /// <summary>
    /// Measured in UTF-8 bytes of the whole body, not characters: 30,000 two-byte characters
    /// (60,000 bytes) pass, while 33,000 of them (66,000 bytes) fail.
    /// </summary>
    public const int MaxBodyLength = 65_536;
    /// <summary>
    /// Upper bound on ExpiresAt minus CreatedAt. With creation at 10:00, an expiry of 10:15 is
    /// allowed but 10:15:01 is not.
    /// </summary>
    public static TimeSpan MaxAuthorizationLifetime { get; } = TimeSpan.FromMinutes(15);

    /// <summary>
    /// Each of these sets lists exactly the property names one JSON object must have.
    /// HasExactProperties rejects any missing, extra or repeated name, compared ordinally.
    /// </summary>
    private static readonly HashSet<string> AdjudicationRequestProperties = new(StringComparer.Ordinal)
    {
        "protocol_version", "box_id", "message_type", "target_id", "target_surface", "target_identity_basis",
        "target_correlation_id", "target_source_id", "target_observed_at", "target_quality",
        "target_privacy_boundary", "target_correlation_fingerprint_sha256", "created_at",
        "round_id", "package_sha256", "rule_version", "guidance_version", "finding_ids",
        "situation_ids", "evidence_ids", "candidate"
    };

    /// <summary>
    /// Shape of the nested candidate object inside an adjudication request, checked separately
    /// because the top-level check does not descend into it.
    /// </summary>
    private static readonly HashSet<string> CandidateProperties = new(StringComparer.Ordinal)
    {
        "solution_id", "action_id", "situation_id", "safety_level", "requires_owner_confirmation",
        "requires_backup", "requires_rollback", "evidence_ids", "authorization_state"
    };

    private static readonly HashSet<string> AdjudicationResultProperties = new(StringComparer.Ordinal)
    {
        "protocol_version", "box_id", "message_type", "target_id", "round_id", "package_sha256",
        "adjudication_id", "reviews"
    };

    /// <summary>
    /// Shape of each element of the reviews array.
    /// </summary>
    private static readonly HashSet<string> ReviewProperties = new(StringComparer.Ordinal)
    {
        "situation_id", "decision", "corrected_situation_id", "reason_code", "evidence_refs"
    };

    private static readonly HashSet<string> StepResultProperties = new(StringComparer.Ordinal)
    {
        "protocol_version", "box_id", "message_type", "target_id", "round_id", "package_sha256",
        "adjudication_id", "authorization_id", "authorization_sha256", "authorization_expires_at",
        "action_results", "reusable_lessons"
    };

    /// <summary>
    /// Shape of each element of action_results; the step-result validator later requires exactly
    /// one such element.
    /// </summary>
    private static readonly HashSet<string> StepActionProperties = new(StringComparer.Ordinal)
    {
        "sequence", "situation_id", "solution_id", "action_id", "safety_level", "evidence_refs",
        "outcome", "backup_required", "backup_id", "backup_state", "rollback_required",
        "rollback_id", "rollback_state"
    };

    /// <summary>
    /// Shape of each reusable_lessons element; the array itself may be empty.
    /// </summary>
    private static readonly HashSet<string> LessonProperties = new(StringComparer.Ordinal)
    {
        "lesson_id", "situation_id", "action_id", "outcome", "evidence_refs", "review_state"
    };

    /// <summary>
    /// Builds a request from target evidence and always stamps direct-metadata identity and the
    /// metadata_only boundary. It then validates without a validation time, so only consistency
    /// with createdAt is checked here. Throws ArgumentException if any rule fails.
    /// </summary>
    public static LobsterAdjudicationRequest CreateAdjudicationRequest(
        LobsterTreatmentTargetEvidence targetEvidence,
        DateTimeOffset createdAt,
        string roundId,
        string packageSha256,
        IEnumerable<string> findingIds,
        IEnumerable<string> situationIds,
        IEnumerable<string> evidenceIds,
        LobsterCandidateAction candidate)
    {
        ArgumentNullException.ThrowIfNull(targetEvidence);
        var request = new LobsterAdjudicationRequest
        {
            TargetId = targetEvidence.TargetId,
            TargetSurface = targetEvidence.Surface,
            TargetIdentityBasis = LobsterTargetIdentityBasis.DirectMetadata,
            TargetCorrelationId = targetEvidence.CorrelationId,
            TargetSourceId = targetEvidence.SourceId,
            TargetObservedAt = targetEvidence.ObservedAt ?? default,
            TargetQuality = targetEvidence.Quality,
            TargetPrivacyBoundary = "metadata_only",
            CreatedAt = createdAt,
            RoundId = roundId,
            PackageSha256 = NormalizeSha256(packageSha256),
            FindingIds = NormalizeIds(findingIds),
            SituationIds = NormalizeIds(situationIds),
            EvidenceIds = NormalizeIds(evidenceIds),
            Candidate = candidate with
            {
                EvidenceIds = NormalizeIds(candidate.EvidenceIds)
            }
        };
        // The fingerprint is computed only after the target fields and CreatedAt are set, since it
        // hashes them; the fingerprint is not part of its own input.
        request = request with
        {
            TargetCorrelationFingerprintSha256 = ComputeTargetCorrelationFingerprintSha256(request)
        };
        // Validation runs last so normalization and the fingerprint are already in place; the
        // exception names candidate whatever rule failed.
        if (!IsValidAdjudicationRequest(request))
            throw new ArgumentException("Lobster adjudication request is invalid.", nameof(candidate));
        return request;
    }

    /// <summary>
    /// Unlike creation, this also checks the request against validationTime. A request that was
    /// valid when built can be refused later, once its observation falls outside the window.
    /// </summary>
    public static string SerializeAdjudicationRequest(LobsterAdjudicationRequest request, DateTimeOffset validationTime)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (!IsValidAdjudicationRequest(request, validationTime))
            throw new ArgumentException("Lobster adjudication request is invalid.", nameof(request));
        return SerializeEnvelope(request);
    }

    /// <summary>
    /// Works in three stages, each with its own reason code: the raw box shape (reason taken from
    /// TryGetStrictBox), the candidate object shape, then typed deserialization and contract
    /// validation against validationTime. On success the reason is accepted.
    /// </summary>
    public static bool TryParseAdjudicationRequest(
        string body,
        DateTimeOffset validationTime,
        out LobsterAdjudicationRequest? request,
        out string reason)
    {
        request = null;
        reason = "adjudication_request_invalid";
        if (!TryGetStrictBox(body, AdjudicationRequestMessageType, AdjudicationRequestProperties, out var box, out reason))
            return false;
        // TryGetStrictBox checks only top-level names, so the nested candidate object's exact
        // property set is checked here.
        if (!HasStrictObject(box, "candidate", CandidateProperties))
        {
            reason = "adjudication_request_invalid";
            return false;
        }
        try
        {
            // Deserializes the cloned box element rather than the whole body, so the cwd_box
            // wrapper is skipped.
            var parsed = JsonSerializer.Deserialize<LobsterAdjudicationRequest>(box.GetRawText(), WatchdogJson.Options);
            if (!IsValidAdjudicationRequest(parsed, validationTime))
            {
                reason = "adjudication_request_contract_invalid";
                return false;
            }
            request = parsed;
            reason = "accepted";
            return true;
        }
        catch (JsonException)
        {
            reason = "adjudication_request_json_invalid";
            return false;
        }
    }

    /// <summary>
    /// Wraps the result in the envelope as given; the contract for this message type is checked by
    /// TryParseAdjudicationResult on the reading side.
    /// </summary>
    public static string SerializeAdjudicationResult(LobsterAdjudicationResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        return SerializeEnvelope(result);
    }

    /// <summary>
    /// The authorization must pass IsValidAuthorization, including its hash recomputation, before
    /// it is written.
    /// </summary>
    public static string SerializeStepAuthorization(LobsterStepAuthorization authorization)
    {
        ArgumentNullException.ThrowIfNull(authorization);
        if (!IsValidAuthorization(authorization))
            throw new ArgumentException("Lobster step authorization is invalid.", nameof(authorization));
        return SerializeEnvelope(authorization);
    }

    public static string SerializeStepResult(LobsterStepResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        return SerializeEnvelope(result);
    }

    /// <summary>
    /// Accepts a result only as an answer to the given request. The request must still be
    /// internally valid, and every id, hash and review must line up with it.
    /// </summary>
    public static bool TryParseAdjudicationResult(
        string body,
        LobsterAdjudicationRequest request,
        out LobsterAdjudicationResult? result,
        out string reason)
    {
        result = null;
        reason = "adjudication_result_invalid";
        // If the request is invalid, the short-circuit skips TryGetStrictBox and reason stays
        // adjudication_result_invalid. Otherwise a box failure reports TryGetStrictBox's reason.
        if (!IsValidAdjudicationRequest(request) || !TryGetStrictBox(
                body, AdjudicationResultMessageType, AdjudicationResultProperties, out var box, out reason))
            return false;
        // An empty reviews array passes this shape check but later fails the count match with the
        // request's situations.
        if (!HasStrictArrayObjects(box, "reviews", ReviewProperties))
        {
            reason = "adjudication_result_invalid";
            return false;
        }
        try
        {
            var parsed = JsonSerializer.Deserialize<LobsterAdjudicationResult>(box.GetRawText(), WatchdogJson.Options);
            if (parsed is null || !IsValidAdjudicationResult(parsed, request))
            {
                reason = "adjudication_result_contract_invalid";
                return false;
            }
            result = parsed;
            reason = "accepted";
            return true;
        }
        catch (JsonException)
        {
            reason = "adjudication_result_json_invalid";
            return false;
        }
    }

    /// <summary>
    /// Turns a request and result into one of four dispositions (Invalid, Stopped,
    /// NeedsOwnerConfirmation, Authorized); only Authorized carries an authorization. The request
    /// is re-checked against now, and the expiry must fall after now by at most
    /// MaxAuthorizationLifetime.
    /// </summary>
    public static LobsterAuthorizationEvaluation EvaluateAuthorization(
        LobsterAdjudicationRequest request,
        LobsterAdjudicationResult result,
        string authorizationId,
        DateTimeOffset now,
        DateTimeOffset expiresAt)
    {
        if (!IsValidAdjudicationRequest(request, now) || !IsValidAdjudicationResult(result, request)
            || !CwdTreatmentBoxProtocol.IsValidCorrelationId(authorizationId)
            || expiresAt <= now || expiresAt - now > MaxAuthorizationLifetime)
        {
            return new LobsterAuthorizationEvaluation(
                LobsterAuthorizationDisposition.Invalid,
                "authorization_input_invalid",
                Authorization: null,
                Candidate: null);
        }
        // A single rejected or insufficient_evidence review on any situation stops the whole
        // round, not only the candidate's situation.
        if (result.Reviews.Any(review => review.Decision is "rejected" or "insufficient_evidence"))
        {
            return new LobsterAuthorizationEvaluation(
                LobsterAuthorizationDisposition.Stopped,
                "adjudication_stopped",
                Authorization: null,
                Candidate: request.Candidate);
        }

        // Single finds its review because the result validator requires one review per request
        // situation with no repeats, and the candidate's situation is one of them.
        var candidateReview = result.Reviews.Single(review =>
            string.Equals(review.SituationId, request.Candidate.SituationId, StringComparison.Ordinal));
        var candidate = request.Candidate;
        // Here the decision is confirmed or corrected. A confirmation must cite all of the
        // candidate's evidence: a candidate with e1,e2 and review refs of only e1 is Invalid.
        if (candidateReview.Decision == "confirmed"
            && candidate.EvidenceIds.Any(id => !candidateReview.EvidenceRefs.Contains(id, StringComparer.Ordinal)))
        {
            return new LobsterAuthorizationEvaluation(
                LobsterAuthorizationDisposition.Invalid,
                "candidate_evidence_not_adjudicated",
                Authorization: null,
                candidate);
        }
        // A correction replaces the candidate with a catalog candidate for the corrected
        // situation, gated on the review's evidence refs. From here on every check and the
        // authorization use that replacement.
        if (string.Equals(candidateReview.Decision, "corrected", StringComparison.Ordinal))
        {
            var corrected = SelectCatalogCandidate(
                candidateReview.CorrectedSituationId,
                candidateReview.EvidenceRefs);
            if (corrected is null)
            {
                return new LobsterAuthorizationEvaluation(
                    LobsterAuthorizationDisposition.Invalid,
                    "corrected_candidate_unmapped",
                    Authorization: null,
                    Candidate: null);
            }
            candidate = corrected;
        }
        // Only candidates at safety level A1 or A2 that need no owner confirmation are authorized
        // automatically; anything else is returned for owner review.
        if (candidate.RequiresOwnerConfirmation
            || candidate.SafetyLevel is not ("A1" or "A2"))
        {
            return new LobsterAuthorizationEvaluation(
                LobsterAuthorizationDisposition.NeedsOwnerConfirmation,
                "candidate_requires_owner_confirmation",
                Authorization: null,
                candidate);
        }

        // CreatedAt is now, and the evidence is copied in the candidate's order; the hash and the
        // step result's ordered evidence check both depend on that order.
        var authorization = new LobsterStepAuthorization
        {
            TargetId = request.TargetId,
            RoundId = request.RoundId,
            PackageSha256 = request.PackageSha256,
            AdjudicationId = result.AdjudicationId,
            AuthorizationId = authorizationId,
            SituationId = candidate.SituationId,
            SolutionId = candidate.SolutionId,
            ActionId = candidate.ActionId,
            SafetyLevel = candidate.SafetyLevel,
            EvidenceIds = candidate.EvidenceIds.ToArray(),
            CreatedAt = now,
            ExpiresAt = expiresAt,
            RequiresBackup = candidate.RequiresBackup,
            RequiresRollback = candidate.RequiresRollback
        };
        // The hash is taken on the otherwise finished record so it covers every field
        // ComputeAuthorizationSha256 reads; changing any of them afterward makes
        // IsValidAuthorization fail.
        authorization = authorization with { AuthorizationSha256 = ComputeAuthorizationSha256(authorization) };
        return new LobsterAuthorizationEvaluation(
            LobsterAuthorizationDisposition.Authorized,
            "authorized",
            authorization,
            candidate);
    }

    /// <summary>
    /// Rejects everything once now reaches ExpiresAt, including exactly at the expiry. The body
    /// must echo the authorization's ids, hash and expiry and report its single action.
    /// </summary>
    public static bool TryParseStepResult(
        string body,
        LobsterStepAuthorization authorization,
        DateTimeOffset now,
        out LobsterStepResult? result,
        out string reason)
    {
        result = null;
        reason = "step_result_invalid";
        if (!IsValidAuthorization(authorization) || now >= authorization.ExpiresAt)
        {
            reason = "step_authorization_expired_or_invalid";
            return false;
        }
        if (!TryGetStrictBox(body, StepResultMessageType, StepResultProperties, out var box, out reason))
            return false;
        // Both arrays must be present, and every element must have exactly its property set; empty
        // arrays pass here.
        if (!HasStrictArrayObjects(box, "action_results", StepActionProperties)
            || !HasStrictArrayObjects(box, "reusable_lessons", LessonProperties))
        {
            reason = "step_result_invalid";
            return false;
        }
        try
        {
            var parsed = JsonSerializer.Deserialize<LobsterStepResult>(box.GetRawText(), WatchdogJson.Options);
            if (parsed is null || !IsValidStepResult(parsed, authorization))
            {
                reason = "step_result_contract_invalid";
                return false;
            }
            result = parsed;
            reason = "accepted";
            return true;
        }
        catch (JsonException)
        {
            reason = "step_result_json_invalid";
            return false;
        }
    }

    /// <summary>
    /// True only for exactly 64 hex digits in either letter case; null or any other length gives
    /// false.
    /// </summary>
    public static bool IsSha256(string? value)
    {
        return value is { Length: 64 } && value.All(Uri.IsHexDigit);
    }

    /// <summary>
    /// Identity match plus exact ObservedAt equality, so the evidence must be the same observation
    /// the request was built from.
    /// </summary>
    public static bool MatchesTrustedTargetEvidence(
        LobsterAdjudicationRequest request,
        LobsterTreatmentTargetEvidence evidence,
        DateTimeOffset validationTime)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(evidence);
        return IsValidAdjudicationRequest(request, validationTime)
            && MatchesTrustedTargetIdentity(request, evidence, validationTime)
            && request.TargetObservedAt == evidence.ObservedAt;
    }

    /// <summary>
    /// The evidence must meet target policy (available, exact quality, direct metadata, trusted
    /// source, metadata_only) and be observed within MaxObservationAge before validationTime and at
    /// most one minute after. Every target field of the request must then equal the evidence. The
    /// request itself is checked only against its own CreatedAt here.
    /// </summary>
    public static bool MatchesTrustedTargetIdentity(
        LobsterAdjudicationRequest request,
        LobsterTreatmentTargetEvidence evidence,
        DateTimeOffset validationTime)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(evidence);
        return IsValidAdjudicationRequest(request, request.CreatedAt)
            && evidence.IsAvailable
            && evidence.Surface == ChatGptDesktopActivitySurface.Codex
            && evidence.IdentityBasis == LobsterTargetIdentityBasis.DirectMetadata
            && evidence.Quality == FindingEvidenceQuality.Exact
            && evidence.PrivacyBoundary == "metadata_only"
            && LobsterTreatmentTargetPolicy.TrustedMetadataSourceIds.Contains(evidence.SourceId, StringComparer.Ordinal)
            && evidence.ObservedAt.HasValue
            && evidence.ObservedAt.Value >= validationTime - LobsterTreatmentTargetPolicy.MaxObservationAge
            && evidence.ObservedAt.Value <= validationTime + TimeSpan.FromMinutes(1)
            && request.TargetId == evidence.TargetId
            && request.TargetSurface == evidence.Surface
            && request.TargetIdentityBasis == evidence.IdentityBasis
            && request.TargetCorrelationId == evidence.CorrelationId
            && request.TargetSourceId == evidence.SourceId
            && request.TargetQuality == evidence.Quality
            && request.TargetPrivacyBoundary == evidence.PrivacyBoundary;
    }

    /// <summary>
    /// Central contract for a request; any failing rule returns false and nothing throws. With no
    /// validationTime only internal consistency is checked; with one, the observation and creation
    /// times must also fit around it.
    /// </summary>
    private static bool IsValidAdjudicationRequest(
        LobsterAdjudicationRequest? request,
        DateTimeOffset? validationTime = null)
    {
        if (request is null || request.ProtocolVersion != Version || request.BoxId != BoxId
            || request.MessageType != AdjudicationRequestMessageType
            || !IsCanonicalTargetId(request.TargetId)
            || request.TargetSurface != ChatGptDesktopActivitySurface.Codex
            || request.TargetIdentityBasis != LobsterTargetIdentityBasis.DirectMetadata
            || !CwdTreatmentBoxProtocol.IsValidCorrelationId(request.TargetCorrelationId)
            || !LobsterTreatmentTargetPolicy.TrustedMetadataSourceIds.Contains(
                request.TargetSourceId,
                StringComparer.Ordinal)
            || request.TargetObservedAt == default
            || request.CreatedAt == default
            || request.TargetObservedAt < request.CreatedAt - LobsterTreatmentTargetPolicy.MaxObservationAge
            || request.TargetObservedAt > request.CreatedAt + TimeSpan.FromMinutes(1)
            || validationTime is {} validatedAt && (
                request.TargetObservedAt < validatedAt - LobsterTreatmentTargetPolicy.MaxObservationAge
                || request.TargetObservedAt > validatedAt + TimeSpan.FromMinutes(1)
                || request.CreatedAt > validatedAt + TimeSpan.FromMinutes(1))
            || request.TargetQuality != FindingEvidenceQuality.Exact
            || request.TargetPrivacyBoundary != "metadata_only"
            || !IsSha256(request.TargetCorrelationFingerprintSha256)
            || !string.Equals(request.TargetCorrelationFingerprintSha256,
                ComputeTargetCorrelationFingerprintSha256(request), StringComparison.OrdinalIgnoreCase)
            || !CwdTreatmentBoxProtocol.IsValidCorrelationId(request.RoundId)
            || !IsSha256(request.PackageSha256)
            || request.RuleVersion != "2026.07.17.1"
            || request.GuidanceVersion != "2026.07.17.1"
            || !IdsAreSafe(request.FindingIds, requireAny: true)
            || !IdsAreSafe(request.SituationIds, requireAny: true)
            || !IdsAreSafe(request.EvidenceIds, requireAny: true)
            || request.SituationIds.Any(situationId =>
                !LobsterTreatmentCatalog.AllowedFindingIdsBySituation.TryGetValue(
                    situationId, out var allowedFindings)
                || !request.FindingIds.Any(findingId =>
                    allowedFindings.Contains(findingId, StringComparer.Ordinal)))
            || request.FindingIds.Any(findingId => !request.SituationIds.Any(situationId =>
                LobsterTreatmentCatalog.AllowedFindingIdsBySituation.TryGetValue(situationId, out var allowed)
                && allowed.Contains(findingId, StringComparer.Ordinal)))
            || request.SituationIds.Any(situationId =>
                !LobsterTreatmentCatalog.KnownSituationIds.Contains(situationId, StringComparer.Ordinal)
                || !LobsterTreatmentCatalog.RequiredEvidenceBySituation.TryGetValue(situationId, out var required)
                || required.Any(id => !request.EvidenceIds.Contains(id, StringComparer.Ordinal)))
            || !IsValidCandidate(request.Candidate, request.SituationIds, request.EvidenceIds))
            return false;
        return true;
    }

    /// <summary>
    /// The candidate must still be not_authorized and belong to one of the request's situations. It
    /// must use only request evidence, list exactly the catalog's required evidence in the same
    /// order, and match a catalog solution in every id and flag.
    /// </summary>
    private static bool IsValidCandidate(
        LobsterCandidateAction? candidate,
        IReadOnlyList<string> situations,
        IReadOnlyList<string> evidence)
    {
        if (candidate is null || candidate.AuthorizationState != "not_authorized"
            || !situations.Contains(candidate.SituationId, StringComparer.Ordinal)
            || !IdsAreSafe(candidate.EvidenceIds, requireAny: true)
            || candidate.EvidenceIds.Any(id => !evidence.Contains(id, StringComparer.Ordinal))
            || !LobsterTreatmentCatalog.RequiredEvidenceBySituation
                .TryGetValue(candidate.SituationId, out var requiredEvidence)
            || !candidate.EvidenceIds.SequenceEqual(requiredEvidence, StringComparer.Ordinal))
            return false;
        return LobsterTreatmentCatalog.SelectGuidance(candidate.SituationId).SelectMany(
                static guidance => guidance.CandidateSolutions)
            .Any(solution => solution.SolutionId == candidate.SolutionId
                && solution.ActionId == candidate.ActionId
                && solution.SafetyLevel == candidate.SafetyLevel
                && solution.RequiresOwnerConfirmation == candidate.RequiresOwnerConfirmation
                && solution.RequiresBackup == candidate.RequiresBackup
                && solution.RequiresRollback == candidate.RequiresRollback);
    }

    /// <summary>
    /// Ties a result to its request: same target, round and package hash (hash letter case
    /// ignored), a valid adjudication id, and one review per requested situation, at most 32.
    /// </summary>
    private static bool IsValidAdjudicationResult(
        LobsterAdjudicationResult result,
        LobsterAdjudicationRequest request)
    {
        if (result.ProtocolVersion != Version || result.BoxId != BoxId
            || result.MessageType != AdjudicationResultMessageType
            || result.TargetId != request.TargetId || result.RoundId != request.RoundId
            || !string.Equals(result.PackageSha256, request.PackageSha256, StringComparison.OrdinalIgnoreCase)
            || !CwdTreatmentBoxProtocol.IsValidCorrelationId(result.AdjudicationId)
            || result.Reviews is null || result.Reviews.Count != request.SituationIds.Count
            || result.Reviews.Count > 32)
            return false;
        var expectedSituations = request.SituationIds.ToHashSet(StringComparer.Ordinal);
        var expectedEvidence = request.EvidenceIds.ToHashSet(StringComparer.Ordinal);
        // seen.Add returns false for a second review of the same situation, which makes All fail.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        return result.Reviews.All(review => review is not null
            && expectedSituations.Contains(review.SituationId) && seen.Add(review.SituationId)
            && review.Decision is "confirmed" or "corrected" or "rejected" or "insufficient_evidence"
            && CwdTreatmentBoxProtocol.IsValidCorrelationId(review.ReasonCode)
            && (review.Decision == "corrected"
                ? IsKnownActionableSituation(review.CorrectedSituationId)
                : string.IsNullOrEmpty(review.CorrectedSituationId))
            && IdsAreSafe(review.EvidenceRefs, requireAny: review.Decision != "insufficient_evidence")
            && review.EvidenceRefs.All(expectedEvidence.Contains));
    }

    /// <summary>
    /// Builds a replacement candidate from the first catalog solution for the situation. Returns
    /// null when the situation has no required-evidence entry, the given refs lack a required id,
    /// or no solution exists. Its evidence is the catalog's required list, not the refs passed in.
    /// </summary>
    private static LobsterCandidateAction? SelectCatalogCandidate(
        string? situationId,
        IReadOnlyList<string> evidenceIds)
    {
        if (!LobsterTreatmentCatalog.RequiredEvidenceBySituation.TryGetValue(situationId ?? "", out var required)
            || required.Any(id => !evidenceIds.Contains(id, StringComparer.Ordinal)))
            return null;
        var solution = LobsterTreatmentCatalog.SelectGuidance(situationId ?? "")
            .SelectMany(static guidance => guidance.CandidateSolutions).FirstOrDefault();
        return solution is null
            ? null
            : new LobsterCandidateAction(
                solution.SolutionId,
                solution.ActionId,
                situationId!,
                solution.SafetyLevel,
                solution.RequiresOwnerConfirmation,
                solution.RequiresBackup,
                solution.RequiresRollback,
                required.ToArray(),
                "not_authorized");
    }

    /// <summary>
    /// Checks shape and ids, the catalog solution, the lifetime limit, and that the stored hash
    /// equals a fresh recomputation.
    /// </summary>
    private static bool IsValidAuthorization(LobsterStepAuthorization? authorization)
    {
        return authorization is not null
            && authorization.ProtocolVersion == Version
            && authorization.BoxId == BoxId
            && authorization.MessageType == StepAuthorizationMessageType
            && IsCanonicalTargetId(authorization.TargetId)
            && CwdTreatmentBoxProtocol.IsValidCorrelationId(authorization.RoundId)
            && IsSha256(authorization.PackageSha256)
            && CwdTreatmentBoxProtocol.IsValidCorrelationId(authorization.AdjudicationId)
            && CwdTreatmentBoxProtocol.IsValidCorrelationId(authorization.AuthorizationId)
            && IsSha256(authorization.AuthorizationSha256)
            && CwdTreatmentBoxProtocol.IsValidCorrelationId(authorization.SituationId)
            && CwdTreatmentBoxProtocol.IsValidCorrelationId(authorization.SolutionId)
            && CwdTreatmentBoxProtocol.IsValidCorrelationId(authorization.ActionId)
            && authorization.SafetyLevel is "A1" or "A2"
            && IdsAreSafe(authorization.EvidenceIds, requireAny: true)
            && MatchesCatalogSolution(
                authorization.SituationId, authorization.SolutionId, authorization.ActionId,
                authorization.SafetyLevel, authorization.RequiresBackup, authorization.RequiresRollback)
            && authorization.CreatedAt != default
            && authorization.ExpiresAt > authorization.CreatedAt
            && authorization.ExpiresAt - authorization.CreatedAt <= MaxAuthorizationLifetime
            && string.Equals(authorization.AuthorizationSha256, ComputeAuthorizationSha256(authorization),
                StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Ties a step result to its authorization. Every id, the hash and the exact expiry must be
    /// echoed, and exactly one action result with sequence 1 must describe the authorized action
    /// with its evidence in the same order.
    /// </summary>
    private static bool IsValidStepResult(LobsterStepResult result, LobsterStepAuthorization authorization)
    {
        if (result.ProtocolVersion != Version || result.BoxId != BoxId
            || result.MessageType != StepResultMessageType || result.TargetId != authorization.TargetId
            || result.RoundId != authorization.RoundId
            || !string.Equals(result.PackageSha256, authorization.PackageSha256, StringComparison.OrdinalIgnoreCase)
            || result.AdjudicationId != authorization.AdjudicationId
            || result.AuthorizationId != authorization.AuthorizationId
            || !string.Equals(result.AuthorizationSha256, authorization.AuthorizationSha256,
                StringComparison.OrdinalIgnoreCase)
            || result.AuthorizationExpiresAt != authorization.ExpiresAt
            || result.ActionResults is null || result.ActionResults.Count != 1
            || result.ReusableLessons is null || result.ReusableLessons.Count > 32
            || result.ReusableLessons.Select(static lesson => lesson.LessonId).Distinct(StringComparer.Ordinal).Count()
                != result.ReusableLessons.Count)
            return false;
        var action = result.ActionResults[0];
        if (action is null || action.Sequence != 1
            || action.SituationId != authorization.SituationId
            || action.SolutionId != authorization.SolutionId
            || action.ActionId != authorization.ActionId
            || action.SafetyLevel != authorization.SafetyLevel
            || action.EvidenceRefs is null
            || !action.EvidenceRefs.SequenceEqual(authorization.EvidenceIds, StringComparer.Ordinal)
            || action.Outcome is not ("completed" or "failed" or "skipped" or "unknown")
            || action.BackupRequired != authorization.RequiresBackup
            || action.RollbackRequired != authorization.RequiresRollback
            || (action.BackupRequired ? !(CwdTreatmentBoxProtocol.IsValidCorrelationId(action.BackupId)
                && action.BackupState == "available") : !(string.IsNullOrEmpty(action.BackupId)
                && action.BackupState == "not_required"))
            || (action.RollbackRequired ? !(CwdTreatmentBoxProtocol.IsValidCorrelationId(action.RollbackId)
                && action.RollbackState == "available") : !(string.IsNullOrEmpty(action.RollbackId)
                && action.RollbackState == "not_required")))
            return false;
        // Each lesson must concern the authorized situation and action, carry the fixed unreviewed
        // review state, and cite only the authorization's evidence.
        var evidence = authorization.EvidenceIds.ToHashSet(StringComparer.Ordinal);
        return result.ReusableLessons.All(lesson => lesson is not null
            && CwdTreatmentBoxProtocol.IsValidCorrelationId(lesson.LessonId)
            && lesson.SituationId == authorization.SituationId
            && lesson.ActionId == authorization.ActionId
            && lesson.Outcome is "effective" or "ineffective" or "partial" or "unsafe" or "unknown"
            && lesson.ReviewState == "unreviewed_codex_report"
            && IdsAreSafe(lesson.EvidenceRefs, requireAny: true)
            && lesson.EvidenceRefs.All(evidence.Contains));
    }

    /// <summary>
    /// Parses the body once and checks the envelope: a root object whose single property is
    /// cwd_box, holding exactly the allowed properties and the expected version, box id and message
    /// type. Blank or oversized bodies fail before parsing.
    /// </summary>
    private static bool TryGetStrictBox(
        string? body,
        string expectedMessageType,
        HashSet<string> allowedProperties,
        out JsonElement box,
        out string reason)
    {
        box = default;
        reason = "box_invalid";
        if (string.IsNullOrWhiteSpace(body) || System.Text.Encoding.UTF8.GetByteCount(body) > MaxBodyLength)
            return false;
        try
        {
            using var document = JsonDocument.Parse(body);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object || root.EnumerateObject().Count() != 1
                || !root.TryGetProperty("cwd_box", out var candidate)
                || candidate.ValueKind != JsonValueKind.Object
                || !HasExactProperties(candidate, allowedProperties)
                || !TryGetExactString(candidate, "protocol_version", Version)
                || !TryGetExactString(candidate, "box_id", BoxId)
                || !TryGetExactString(candidate, "message_type", expectedMessageType))
            {
                reason = "box_phase_or_shape_invalid";
                return false;
            }
            // Clone detaches the element from the document, which the using declaration disposes
            // when this method returns.
            box = candidate.Clone();
            reason = "accepted";
            return true;
        }
        catch (JsonException)
        {
            reason = "box_json_invalid";
            return false;
        }
    }

    /// <summary>
    /// A missing property or a non-array fails; an empty array passes because All over no items is
    /// true.
    /// </summary>
    private static bool HasStrictArrayObjects(
        JsonElement parent,
        string propertyName,
        IReadOnlySet<string> allowedProperties)
    {
        return parent.TryGetProperty(propertyName, out var value)
            && value.ValueKind == JsonValueKind.Array
            && value.EnumerateArray().All(item => item.ValueKind == JsonValueKind.Object
                && HasExactProperties(item, allowedProperties));
    }

    private static bool HasStrictObject(
        JsonElement parent,
        string propertyName,
        IReadOnlySet<string> allowedProperties)
    {
        return parent.TryGetProperty(propertyName, out var value)
            && value.ValueKind == JsonValueKind.Object
            && HasExactProperties(value, allowedProperties);
    }

    /// <summary>
    /// Equal count, no repeated name and every name allowed together mean the names are exactly the
    /// allowed set. With allowed {a,b}, {a,a} fails the repeat test and {a,c} fails membership.
    /// </summary>
    private static bool HasExactProperties(JsonElement element, IReadOnlySet<string> allowed)
    {
        var properties = element.EnumerateObject().ToArray();
        return properties.Length == allowed.Count
            && properties.Select(static property => property.Name).Distinct(StringComparer.Ordinal).Count()
                == properties.Length
            && properties.All(property => allowed.Contains(property.Name));
    }

    /// <summary>
    /// The property must exist, be a JSON string and match ordinally; a number or null fails.
    /// </summary>
    private static bool TryGetExactString(JsonElement element, string name, string expected)
    {
        return element.TryGetProperty(name, out var value)
            && value.ValueKind == JsonValueKind.String
            && string.Equals(value.GetString(), expected, StringComparison.Ordinal);
    }

    private static bool IsKnownActionableSituation(string? situationId)
    {
        return situationId is not null
            && LobsterTreatmentCatalog.KnownSituationIds.Contains(situationId, StringComparer.Ordinal)
            && LobsterTreatmentCatalog.SelectGuidance(situationId)
                .Any(static guidance => guidance.CandidateSolutions.Count > 0);
    }

    private static bool MatchesCatalogSolution(
        string situationId,
        string solutionId,
        string actionId,
        string safetyLevel,
        bool requiresBackup,
        bool requiresRollback)
    {
        return LobsterTreatmentCatalog.SelectGuidance(situationId)
            .SelectMany(static guidance => guidance.CandidateSolutions)
            .Any(solution => solution.SolutionId == solutionId && solution.ActionId == actionId
                && solution.SafetyLevel == safetyLevel && !solution.RequiresOwnerConfirmation
                && solution.RequiresBackup == requiresBackup && solution.RequiresRollback == requiresRollback);
    }

    /// <summary>
    /// Accepts only a non-empty GUID in hyphenated D form that round-trips through ToString("D")
    /// unchanged. An upper-case GUID parses but fails the comparison.
    /// </summary>
    private static bool IsCanonicalTargetId(string? value)
    {
        return Guid.TryParseExact(value, "D", out var guid)
            && guid != Guid.Empty
            && string.Equals(guid.ToString("D"), value, StringComparison.Ordinal);
    }

    private static IReadOnlyList<string> NormalizeIds(IEnumerable<string> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        return values.Distinct(StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// The list must be non-null, non-empty when requireAny is set, hold at most 32 entries with no
    /// ordinal duplicates, and contain only valid correlation ids.
    /// </summary>
    private static bool IdsAreSafe(IReadOnlyList<string>? values, bool requireAny)
    {
        return values is not null
            && (!requireAny || values.Count > 0)
            && values.Count <= 32
            && values.Distinct(StringComparer.Ordinal).Count() == values.Count
            && values.All(CwdTreatmentBoxProtocol.IsValidCorrelationId);
    }

    private static string NormalizeSha256(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? "" : value.Trim().ToLowerInvariant();
    }

    /// <summary>
    /// Fields are joined with newlines in a fixed order, with timestamps in UTC round-trip format
    /// and booleans as 1 or 0. The same authorization therefore hashes the same whatever its
    /// offset. The package hash is lower-cased first so its letter case does not change the result.
    /// </summary>
    private static string ComputeAuthorizationSha256(LobsterStepAuthorization authorization)
    {
        var unsigned = string.Join('\n',
            authorization.ProtocolVersion,
            authorization.BoxId,
            authorization.MessageType,
            authorization.TargetId,
            authorization.RoundId,
            authorization.PackageSha256.ToLowerInvariant(),
            authorization.AdjudicationId,
            authorization.AuthorizationId,
            authorization.SituationId,
            authorization.SolutionId,
            authorization.ActionId,
            authorization.SafetyLevel,
            string.Join(',', authorization.EvidenceIds),
            authorization.CreatedAt.ToUniversalTime().ToString("O"),
            authorization.ExpiresAt.ToUniversalTime().ToString("O"),
            authorization.RequiresBackup ? "1" : "0",
            authorization.RequiresRollback ? "1" : "0");
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(unsigned))).ToLowerInvariant();
    }

    /// <summary>
    /// Public so callers can recompute the fingerprint. It covers the target fields and CreatedAt
    /// joined with '|', with times in UTC round-trip form, and returns lower-case hex.
    /// </summary>
    public static string ComputeTargetCorrelationFingerprintSha256(LobsterAdjudicationRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        var unsigned = string.Join('|',
            request.TargetId,
            request.TargetSurface,
            request.TargetIdentityBasis,
            request.TargetCorrelationId,
            request.TargetSourceId,
            request.TargetObservedAt.ToUniversalTime().ToString("O"),
            request.TargetQuality,
            request.TargetPrivacyBoundary,
            request.CreatedAt.ToUniversalTime().ToString("O"));
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(unsigned))).ToLowerInvariant();
    }

    /// <summary>
    /// Wraps the message in a one-property object, the root shape TryGetStrictBox requires when
    /// reading.
    /// </summary>
    private static string SerializeEnvelope<T>(T value)
    {
        return JsonSerializer.Serialize(new Envelope<T>(value), WatchdogJson.Options);
    }

    private sealed record Envelope<T>(T CwdBox);
}
