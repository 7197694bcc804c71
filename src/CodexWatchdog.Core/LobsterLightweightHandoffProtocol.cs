/*
 * Validates, builds and serializes the JSON messages of a four-stage successor handoff: prepare
 * request, prepared receipt, successor create authorization and successor acknowledgement. Each
 * stage is checked against the stage before it, so a parser needs the earlier message (and for the
 * create stage the one-click evidence) already in hand. Parsing runs in layers: TryStrictBox
 * checks the raw envelope, member names and header; the body is then deserialized; then an IsValid
 * method checks identifiers, hashes, fixed values and time windows. Nothing is stored between
 * calls; every rule comes from the constants and lists declared at the top of the class.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CodexWatchdog.Core;

/// <summary>
/// Pure, side-effect-free v1 lightweight handoff protocol.  The outer "cwd_box" is the only accepted envelope,
/// inner evidence is always required, unknown members/values are rejected, and the producer authorization must
/// separately authorize the successor row before any task creation or message effect.
/// </summary>
public static class LobsterLightweightHandoffProtocol
{
    /// <summary>
    /// Every message must carry exactly this protocol_version and box_id (ordinal comparison), both
    /// in the raw JSON checked by TryStrictBox and in the deserialized record checked by HasHeader.
    /// </summary>
    public const string Version = "cwd.handoff.v1";
    public const string BoxId = "cwd-treatment";
    /// <summary>
    /// Each parser passes its own message type to TryStrictBox, so a body from one stage is
    /// rejected by another stage's parser even where their members overlap.
    /// </summary>
    public const string PrepareRequestMessageType = "handoff_prepare_request";
    public const string PreparedMessageType = "handoff_prepared";
    public const string CreateAuthorizationMessageType = "successor_create_authorization";
    public const string AcknowledgementMessageType = "successor_acknowledgement";
    /// <summary>
    /// Copied into every prepare request by CreatePrepareRequest and then required verbatim by
    /// IsValidPrepareRequest, so changing this string makes requests built with the previous value
    /// fail validation.
    /// </summary>
    public const string MethodVersion = "big-lobster.2026.07.17";
    /// <summary>
    /// Required on every message, on the task, one-click and entrypoint evidence, and as the last
    /// field of the creation hash.
    /// </summary>
    public const string MetadataPrivacyClassification = "metadata_only";
    /// <summary>
    /// Each kind of evidence is accepted only with its own source id; any mismatch fails that
    /// validator as a whole.
    /// </summary>
    public const string TrustedTaskSourceId = "chatgpt.desktop.task_metadata";
    public const string CapabilitySourceId = "codex.official_task_capability_self_report";
    public const string EntrypointPolicyId = "codex.official_task_api";
    public const string TrustedEntrypointSourceId = "cwd.local.official_task_entrypoint";
    public const string OneClickSourceId = "cwd.one_click.local_explicit";
    public const string CreateSuccessorActionId = "action.create_lightweight_successor";
    /// <summary>
    /// Upper bound on ExpiresAt - CreatedAt for prepare requests and create authorizations, and on
    /// ExpiresAt - ObservedAt for one-click evidence. The bound is inclusive: created at 10:00,
    /// expiring at 10:05 passes, while 10:05:01 is rejected.
    /// </summary>
    public static TimeSpan MaximumLifetime { get; } = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Freshness bound on validationTime - ObservedAt for every observation, inclusive: observed at
    /// 10:00 and checked at 10:05 passes, checked one tick later fails.
    /// </summary>
    public static TimeSpan MaximumEvidenceAge { get; } = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Prepare requests must state exactly this limit, and prepared artifact byte counts must lie
    /// in 1..65536.
    /// </summary>
    public const int MaximumArtifactBytes = 64 * 1024;
    /// <summary>
    /// ExactSequence compares in order, so prepare requests, prepared receipts and create
    /// authorizations must list these six ids in exactly this order; reordering the list
    /// invalidates messages built with the old order.
    /// </summary>
    public static IReadOnlyList<string> RequiredSectionIds { get; } =
    [
        "handoff.section.objective_scope",
        "handoff.section.confirmed_facts_decisions",
        "handoff.section.current_state_completed_verification",
        "handoff.section.unresolved_risks_failed_approaches",
        "handoff.section.next_single_big_lobster_step",
        "handoff.section.safety_privacy_write_release_rollback_boundaries"
    ];
    /// <summary>
    /// Every capability observation must list these three ids in this order, with no extras.
    /// </summary>
    public static IReadOnlyList<string> RequiredCapabilityIds { get; } =
        ["codex.task.message_exact", "codex.task.create_successor", "codex.task.observe_metadata"];
    /// <summary>
    /// Only IsValidVerificationEvidenceIds reads this list; it requires these five ids in this
    /// order.
    /// </summary>
    public static IReadOnlyList<string> RequiredVerificationEvidenceIds { get; } =
    [
        "handoff.verify.original_active", "handoff.verify.successor_ack", "handoff.verify.artifact_match",
        "handoff.verify.no_archive_attempt", "handoff.verify.entrypoint_match"
    ];

    /// <summary>
    /// TryStrictBox compares these names with the members inside cwd_box by count and as an ordinal
    /// set, so member order does not matter, but a missing, extra or repeated member rejects the
    /// body. A property added to the record must also be added here, or every body carrying it
    /// fails to parse.
    /// </summary>
    private static readonly string[] PrepareProperties =
    [
        "protocol_version", "box_id", "message_type", "original_task_id", "repair_task_id",
        "original_target_correlation_id", "repair_target_correlation_id", "round_id", "package_sha256",
        "adjudication_id", "step_authorization_id", "step_authorization_sha256", "authorized_action_id",
        "safety_level", "handoff_id", "method_version", "required_section_ids", "max_artifact_bytes",
        "privacy_classification", "created_at", "expires_at"
    ];

    /// <summary>
    /// The nested capability_observation object is checked separately, against
    /// CapabilityProperties, by HasExactProperties.
    /// </summary>
    private static readonly string[] PreparedProperties =
    [
        "protocol_version", "box_id", "message_type", "original_task_id", "repair_task_id",
        "original_target_correlation_id", "repair_target_correlation_id", "round_id", "package_sha256",
        "adjudication_id", "step_authorization_id", "step_authorization_sha256", "handoff_id", "preparation_id",
        "artifact_id", "artifact_sha256", "artifact_byte_count", "section_ids", "generated_by_task_id",
        "capability_observation", "prepared_at", "privacy_classification"
    ];

    /// <summary>
    /// Members of the nested capability_observation object in the prepared, create and
    /// acknowledgement messages.
    /// </summary>
    private static readonly string[] CapabilityProperties =
    [
        "source_id", "entrypoint_policy_id", "entrypoint_id", "capability_ids", "observed_at", "is_complete"
    ];

    /// <summary>
    /// Includes creation_authorization_sha256, which IsValidCreateAuthorization recomputes from the
    /// other fields.
    /// </summary>
    private static readonly string[] CreateProperties =
    [
        "protocol_version", "box_id", "message_type", "original_task_id", "repair_task_id",
        "original_target_correlation_id", "repair_target_correlation_id", "round_id", "package_sha256",
        "adjudication_id", "step_authorization_id", "step_authorization_sha256", "handoff_id", "preparation_id",
        "artifact_id", "artifact_sha256", "artifact_byte_count", "section_ids", "creation_authorization_id",
        "creation_authorization_sha256", "user_authorization_evidence_id", "action_id", "safety_level",
        "maximum_successors", "original_must_remain_active", "has_archive_authority", "capability_observation",
        "created_at", "expires_at", "privacy_classification"
    ];

    /// <summary>
    /// Adds the successor task id, correlation id and acknowledgement flags to the fields copied
    /// from the create authorization.
    /// </summary>
    private static readonly string[] AcknowledgementProperties =
    [
        "protocol_version", "box_id", "message_type", "original_task_id", "repair_task_id", "successor_task_id",
        "original_target_correlation_id", "repair_target_correlation_id", "successor_target_correlation_id",
        "round_id", "package_sha256", "adjudication_id", "step_authorization_id", "step_authorization_sha256",
        "handoff_id", "preparation_id", "artifact_id", "artifact_sha256", "artifact_byte_count", "section_ids",
        "creation_authorization_id", "creation_authorization_sha256", "user_authorization_evidence_id",
        "acknowledgement_id", "acknowledged_exact_artifact", "original_still_active", "archive_attempted",
        "archive_proposed", "capability_observation", "acknowledged_at", "privacy_classification"
    ];

    /// <summary>
    /// Builds the first message from a step authorization and fresh target evidence, with every
    /// check made at createdAt. The authorization's target must be the original task, and expiresAt
    /// must fall in (createdAt, createdAt + 5 min] and not after the authorization's own expiry.
    /// Example: authorization expiring at 10:03, createdAt 10:00 and expiresAt 10:05 throws, though
    /// the lifetime alone is within bounds.
    /// </summary>
    public static LobsterHandoffPrepareRequest CreatePrepareRequest(
        LobsterStepAuthorization authorization,
        LobsterHandoffTrustedTargetEvidence targets,
        string handoffId,
        DateTimeOffset createdAt,
        DateTimeOffset expiresAt)
    {
        ArgumentNullException.ThrowIfNull(authorization);
        ArgumentNullException.ThrowIfNull(targets);
        if (!IsValidPrepareAuthorization(authorization, createdAt) ||
            !AreValidTrustedTargets(targets, createdAt) ||
            authorization.TargetId != targets.Original.TaskId ||
            !IsSafeId(handoffId) || expiresAt <= createdAt || expiresAt - createdAt > MaximumLifetime ||
            expiresAt > authorization.ExpiresAt)
        {
            throw new ArgumentException("Lightweight handoff prepare input is invalid.");
        }

        // The null-forgiving operators rest on AreValidTrustedTargets having passed.
        // RequiredSectionIds.ToArray() gives each request its own array rather than the shared
        // static list.
        return new LobsterHandoffPrepareRequest
        {
            OriginalTaskId = targets.Original.TaskId!,
            RepairTaskId = targets.RepairChannel.TaskId!,
            OriginalTargetCorrelationId = targets.Original.CorrelationId!,
            RepairTargetCorrelationId = targets.RepairChannel.CorrelationId!,
            RoundId = authorization.RoundId,
            PackageSha256 = authorization.PackageSha256,
            AdjudicationId = authorization.AdjudicationId,
            StepAuthorizationId = authorization.AuthorizationId,
            StepAuthorizationSha256 = authorization.AuthorizationSha256,
            AuthorizedActionId = authorization.ActionId,
            SafetyLevel = authorization.SafetyLevel,
            HandoffId = handoffId,
            MethodVersion = MethodVersion,
            RequiredSectionIds = RequiredSectionIds.ToArray(),
            MaxArtifactBytes = MaximumArtifactBytes,
            PrivacyClassification = MetadataPrivacyClassification,
            CreatedAt = createdAt,
            ExpiresAt = expiresAt
        };
    }

    /// <summary>
    /// Validates the request's fixed fields and lifetime and throws instead of emitting an invalid
    /// body. It does not compare against the current time; TryParsePrepareRequest checks the time
    /// window.
    /// </summary>
    public static string SerializePrepareRequest(LobsterHandoffPrepareRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (!IsValidPrepareRequest(request))
        {
            throw new ArgumentException("Lightweight handoff prepare request is invalid.", nameof(request));
        }
        return SerializeEnvelope(request);
    }

    /// <summary>
    /// Accepts a prepare request only if the envelope is strict, the body deserializes, the step
    /// authorization is itself valid at validationTime, every copied field matches that
    /// authorization, and validationTime falls within [CreatedAt, ExpiresAt). The out reason tells
    /// these failures apart.
    /// </summary>
    public static bool TryParsePrepareRequest(
        string body,
        LobsterStepAuthorization authorization,
        DateTimeOffset validationTime,
        out LobsterHandoffPrepareRequest? request,
        out string reason)
    {
        request = null;
        // A failed TryStrictBox overwrites this value through its own out parameter, so envelope
        // failures report handoff_json_invalid or handoff_shape_invalid rather than this string.
        reason = "handoff_prepare_request_invalid";
        if (!TryStrictBox(
                body,
                PrepareRequestMessageType,
                PrepareProperties,
                out var box,
                out reason))
        {
            return false;
        }
        try
        {
            // Deserializes from the cloned box element, not from the whole body, so the record
            // maps onto the inner members only.
            var parsed = JsonSerializer.Deserialize<LobsterHandoffPrepareRequest>(box.GetRawText(), WatchdogJson.Options);
            // The window is half-open: with CreatedAt 10:00 and ExpiresAt 10:05, validation at
            // 10:00 passes and validation at 10:05 fails.
            if (parsed is null || !IsValidPrepareAuthorization(authorization, validationTime) ||
                !IsValidPrepareRequest(parsed) || !PrepareMatchesAuthorization(parsed, authorization) ||
                validationTime < parsed.CreatedAt || validationTime >= parsed.ExpiresAt)
            {
                reason = "handoff_prepare_request_contract_invalid";
                return false;
            }
            request = parsed;
            reason = "accepted";
            return true;
        }
        catch (JsonException)
        {
            reason = "handoff_prepare_request_json_invalid";
            return false;
        }
    }

    /// <summary>
    /// Checks the receipt against its request at validationTime, including evidence freshness, and
    /// throws if it is invalid.
    /// </summary>
    public static string SerializePrepared(
        LobsterHandoffPrepared prepared,
        LobsterHandoffPrepareRequest request,
        DateTimeOffset validationTime)
    {
        ArgumentNullException.ThrowIfNull(prepared);
        ArgumentNullException.ThrowIfNull(request);
        if (!IsValidPrepared(prepared, request, validationTime))
        {
            throw new ArgumentException("Lightweight handoff prepared receipt is invalid.", nameof(prepared));
        }
        return SerializeEnvelope(prepared);
    }

    /// <summary>
    /// Same layers as TryParsePrepareRequest, plus a raw-JSON check of the nested capability object
    /// before deserializing.
    /// </summary>
    public static bool TryParsePrepared(
        string body,
        LobsterHandoffPrepareRequest request,
        DateTimeOffset validationTime,
        out LobsterHandoffPrepared? prepared,
        out string reason)
    {
        prepared = null;
        reason = "handoff_prepared_invalid";
        if (!TryStrictBox(
                body,
                PreparedMessageType,
                PreparedProperties,
                out var box,
                out reason))
        {
            return false;
        }
        // The nested object must be a JSON object with exactly the six capability members;
        // deserialization alone would not catch extra or missing members there.
        if (!HasExactProperties(box, "capability_observation", CapabilityProperties))
        {
            reason = "handoff_prepared_invalid";
            return false;
        }
        try
        {
            var parsed = JsonSerializer.Deserialize<LobsterHandoffPrepared>(box.GetRawText(), WatchdogJson.Options);
            if (parsed is null || !IsValidPrepared(parsed, request, validationTime))
            {
                reason = "handoff_prepared_contract_invalid";
                return false;
            }
            prepared = parsed;
            reason = "accepted";
            return true;
        }
        catch (JsonException)
        {
            reason = "handoff_prepared_json_invalid";
            return false;
        }
    }

    /// <summary>
    /// Issues the successor create authorization only when every input agrees. The prepared receipt
    /// is re-validated at its own PreparedAt, so its freshness is judged at preparation time. The
    /// targets must be re-observed fresh at createdAt and match the request's task and correlation
    /// ids. The one-click evidence must bind the exact artifact, and the capability must be
    /// observed between PreparedAt and createdAt. On success the out authorization carries its
    /// computed hash; on failure it stays null with reason successor_authorization_invalid.
    /// </summary>
    public static bool TryCreateSuccessorAuthorization(
        LobsterHandoffPrepareRequest request,
        LobsterHandoffPrepared prepared,
        LobsterHandoffTrustedTargetEvidence targets,
        LobsterHandoffOneClickAuthorizationEvidence userAuthorization,
        LobsterHandoffCapabilityObservation capabilityObservation,
        string creationAuthorizationId,
        DateTimeOffset createdAt,
        DateTimeOffset expiresAt,
        out LobsterHandoffSuccessorCreateAuthorization? authorization,
        out string reason)
    {
        authorization = null;
        reason = "successor_authorization_invalid";
        // Example of the capability window: PreparedAt 10:01 with the capability observed at
        // 10:00:30 fails, because the lower bound is PreparedAt. The expiry must also stay within
        // the lifetime and not pass the user authorization's expiry.
        if (!IsValidPrepareRequest(request) ||
            !IsValidPrepared(prepared, request, prepared.PreparedAt) ||
            !AreValidTrustedTargets(targets, createdAt) ||
            targets.Original.TaskId != request.OriginalTaskId ||
            targets.RepairChannel.TaskId != request.RepairTaskId ||
            targets.Original.CorrelationId != request.OriginalTargetCorrelationId ||
            targets.RepairChannel.CorrelationId != request.RepairTargetCorrelationId ||
            !IsValidOneClickAuthorization(userAuthorization, request, prepared, createdAt) ||
            !IsValidCapabilityObservation(capabilityObservation, prepared.PreparedAt, createdAt) ||
            !IsSafeId(creationAuthorizationId) || expiresAt <= createdAt ||
            expiresAt - createdAt > MaximumLifetime || expiresAt > userAuthorization.ExpiresAt)
        {
            return false;
        }

        // Action, safety level, one successor, original kept active and no archive authority are
        // fixed here and required again by IsValidCreateAuthorization. CapabilityIds is copied
        // into a new array, so the authorization does not share the caller's list.
        authorization = new LobsterHandoffSuccessorCreateAuthorization
        {
            OriginalTaskId = request.OriginalTaskId,
            RepairTaskId = request.RepairTaskId,
            OriginalTargetCorrelationId = request.OriginalTargetCorrelationId,
            RepairTargetCorrelationId = request.RepairTargetCorrelationId,
            RoundId = request.RoundId,
            PackageSha256 = request.PackageSha256,
            AdjudicationId = request.AdjudicationId,
            StepAuthorizationId = request.StepAuthorizationId,
            StepAuthorizationSha256 = request.StepAuthorizationSha256,
            HandoffId = request.HandoffId,
            PreparationId = prepared.PreparationId,
            ArtifactId = prepared.ArtifactId,
            ArtifactSha256 = prepared.ArtifactSha256,
            ArtifactByteCount = prepared.ArtifactByteCount,
            SectionIds = prepared.SectionIds.ToArray(),
            CreationAuthorizationId = creationAuthorizationId,
            UserAuthorizationEvidenceId = userAuthorization.EvidenceId!,
            ActionId = CreateSuccessorActionId,
            SafetyLevel = "A2",
            MaximumSuccessors = 1,
            OriginalMustRemainActive = true,
            HasArchiveAuthority = false,
            CapabilityObservation = capabilityObservation with { CapabilityIds = capabilityObservation.CapabilityIds!.ToArray() },
            CreatedAt = createdAt,
            ExpiresAt = expiresAt,
            PrivacyClassification = MetadataPrivacyClassification
        };
        // The hash is computed only after every other field is set, because
        // ComputeCreationAuthorizationSha256 reads them all. CreationAuthorizationSha256 is not
        // part of the hashed text, so setting it afterwards leaves the hash unchanged.
        authorization = authorization with { CreationAuthorizationSha256 = ComputeCreationAuthorizationSha256(authorization) };
        reason = "authorized";
        return true;
    }

    /// <summary>
    /// Validation recomputes the hash, so an authorization changed with a with-expression after
    /// creation, without re-hashing, makes this method throw.
    /// </summary>
    public static string SerializeSuccessorCreateAuthorization(LobsterHandoffSuccessorCreateAuthorization authorization)
    {
        ArgumentNullException.ThrowIfNull(authorization);
        if (!IsValidCreateAuthorization(authorization))
        {
            throw new ArgumentException("Successor creation authorization is invalid.", nameof(authorization));
        }
        return SerializeEnvelope(authorization);
    }

    /// <summary>
    /// Accepts a create authorization only if it is self-consistent, including its hash, and
    /// matches the given request and prepared receipt. The one-click evidence must still be fresh
    /// and unexpired at validationTime, the authorization must name that evidence and not outlive
    /// it, and validationTime must fall within [CreatedAt, ExpiresAt).
    /// </summary>
    public static bool TryParseSuccessorCreateAuthorization(
        string body,
        LobsterHandoffPrepareRequest request,
        LobsterHandoffPrepared prepared,
        LobsterHandoffOneClickAuthorizationEvidence userAuthorization,
        DateTimeOffset validationTime,
        out LobsterHandoffSuccessorCreateAuthorization? authorization,
        out string reason)
    {
        authorization = null;
        reason = "successor_create_authorization_invalid";
        if (!TryStrictBox(
                body,
                CreateAuthorizationMessageType,
                CreateProperties,
                out var box,
                out reason))
        {
            return false;
        }
        if (!HasExactProperties(box, "capability_observation", CapabilityProperties))
        {
            reason = "successor_create_authorization_invalid";
            return false;
        }
        try
        {
            var parsed = JsonSerializer.Deserialize<LobsterHandoffSuccessorCreateAuthorization>(box.GetRawText(), WatchdogJson.Options);
            // Example: evidence observed at 10:00 and expiring at 10:04, with an authorization
            // created at 10:01 and expiring at 10:06, fails on the expiry comparison. The same
            // authorization parsed at 10:05:30 also fails the evidence freshness check.
            if (parsed is null || !IsValidCreateAuthorization(parsed) ||
                !CreationMatchesPrepared(parsed, request, prepared) ||
                !IsValidOneClickAuthorization(userAuthorization, request, prepared, validationTime) ||
                parsed.UserAuthorizationEvidenceId != userAuthorization.EvidenceId ||
                parsed.ExpiresAt > userAuthorization.ExpiresAt ||
                validationTime < parsed.CreatedAt || validationTime >= parsed.ExpiresAt)
            {
                reason = "successor_create_authorization_contract_invalid";
                return false;
            }
            authorization = parsed;
            reason = "accepted";
            return true;
        }
        catch (JsonException)
        {
            reason = "successor_create_authorization_json_invalid";
            return false;
        }
    }

    /// <summary>
    /// Validates the acknowledgement against the create authorization at validationTime and throws
    /// if it is invalid.
    /// </summary>
    public static string SerializeAcknowledgement(
        LobsterHandoffSuccessorAcknowledgement acknowledgement,
        LobsterHandoffSuccessorCreateAuthorization authorization,
        DateTimeOffset validationTime)
    {
        ArgumentNullException.ThrowIfNull(acknowledgement);
        ArgumentNullException.ThrowIfNull(authorization);
        if (!IsValidAcknowledgement(acknowledgement, authorization, validationTime))
        {
            throw new ArgumentException("Successor acknowledgement is invalid.", nameof(acknowledgement));
        }
        return SerializeEnvelope(acknowledgement);
    }

    /// <summary>
    /// Same layers as the other parsers; the whole contract check is delegated to
    /// IsValidAcknowledgement against the create authorization.
    /// </summary>
    public static bool TryParseAcknowledgement(
        string body,
        LobsterHandoffSuccessorCreateAuthorization authorization,
        DateTimeOffset validationTime,
        out LobsterHandoffSuccessorAcknowledgement? acknowledgement,
        out string reason)
    {
        acknowledgement = null;
        reason = "successor_acknowledgement_invalid";
        if (!TryStrictBox(
                body,
                AcknowledgementMessageType,
                AcknowledgementProperties,
                out var box,
                out reason))
        {
            return false;
        }
        if (!HasExactProperties(box, "capability_observation", CapabilityProperties))
        {
            reason = "successor_acknowledgement_invalid";
            return false;
        }
        try
        {
            var parsed = JsonSerializer.Deserialize<LobsterHandoffSuccessorAcknowledgement>(box.GetRawText(), WatchdogJson.Options);
            // A null result from the deserializer (a JSON null cwd_box cannot reach this line,
            // because TryStrictBox requires an object) and any contract failure share one reason.
            if (parsed is null || !IsValidAcknowledgement(parsed, authorization, validationTime))
            {
                reason = "successor_acknowledgement_contract_invalid";
                return false;
            }
            acknowledgement = parsed;
            reason = "accepted";
            return true;
        }
        catch (JsonException)
        {
            reason = "successor_acknowledgement_json_invalid";
            return false;
        }
    }

    /// <summary>
    /// Both tasks need fresh, exact, direct-metadata evidence at validationTime, and they must be
    /// different tasks.
    /// </summary>
    public static bool AreValidTrustedTargets(LobsterHandoffTrustedTargetEvidence? targets, DateTimeOffset validationTime) =>
        targets is not null && IsValidExactTaskEvidence(targets.Original, validationTime) &&
        IsValidExactTaskEvidence(targets.RepairChannel, validationTime) &&
        !string.Equals(targets.Original.TaskId, targets.RepairChannel.TaskId, StringComparison.Ordinal);

    /// <summary>
    /// Checks only the request's own fields, not the current time. Task ids must be canonical and
    /// distinct, the action, safety level, method version, section list, byte limit and
    /// classification must have their fixed values, and the lifetime must be positive and at most
    /// five minutes.
    /// </summary>
    public static bool IsValidPrepareRequest(LobsterHandoffPrepareRequest? request)
    {
        return request is not null &&
               HasHeader(request.ProtocolVersion, request.BoxId, request.MessageType, PrepareRequestMessageType) &&
               IsCanonicalTaskId(request.OriginalTaskId) && IsCanonicalTaskId(request.RepairTaskId) &&
               !string.Equals(request.OriginalTaskId, request.RepairTaskId, StringComparison.Ordinal) &&
               IsSafeId(request.OriginalTargetCorrelationId) && IsSafeId(request.RepairTargetCorrelationId) &&
               IsSafeId(request.RoundId) && LobsterTreatmentBoxProtocol.IsSha256(request.PackageSha256) &&
               IsSafeId(request.AdjudicationId) && IsSafeId(request.StepAuthorizationId) &&
               LobsterTreatmentBoxProtocol.IsSha256(request.StepAuthorizationSha256) &&
               request.AuthorizedActionId == "action.prepare_lightweight_handoff" && request.SafetyLevel == "A2" &&
               IsSafeId(request.HandoffId) && request.MethodVersion == MethodVersion &&
               ExactSequence(request.RequiredSectionIds, RequiredSectionIds) &&
               request.MaxArtifactBytes == MaximumArtifactBytes &&
               request.PrivacyClassification == MetadataPrivacyClassification &&
               request.CreatedAt != default && request.ExpiresAt > request.CreatedAt &&
               request.ExpiresAt - request.CreatedAt <= MaximumLifetime;
    }

    /// <summary>
    /// Time rules, with request CreatedAt 10:00 and ExpiresAt 10:05: PreparedAt must lie in [10:00,
    /// 10:05), not after validationTime and at most five minutes before it. The capability must be
    /// observed between 10:00 and validationTime. The artifact must be generated by the original
    /// task.
    /// </summary>
    public static bool IsValidPrepared(LobsterHandoffPrepared? prepared, LobsterHandoffPrepareRequest? request, DateTimeOffset validationTime) =>
        prepared is not null && IsValidPrepareRequest(request) &&
        HasHeader(prepared.ProtocolVersion, prepared.BoxId, prepared.MessageType, PreparedMessageType) &&
        PreparedMatchesRequest(prepared, request!) && IsSafeId(prepared.PreparationId) &&
        IsSafeId(prepared.ArtifactId) && LobsterTreatmentBoxProtocol.IsSha256(prepared.ArtifactSha256) &&
        prepared.ArtifactByteCount > 0 && prepared.ArtifactByteCount <= request!.MaxArtifactBytes &&
        ExactSequence(prepared.SectionIds, RequiredSectionIds) &&
        prepared.GeneratedByTaskId == request.OriginalTaskId &&
        IsValidCapabilityObservation(prepared.CapabilityObservation, request.CreatedAt, validationTime) &&
        prepared.PreparedAt >= request.CreatedAt && prepared.PreparedAt < request.ExpiresAt && prepared.PreparedAt <= validationTime &&
        validationTime - prepared.PreparedAt <= MaximumEvidenceAge && prepared.PrivacyClassification == MetadataPrivacyClassification;

    /// <summary>
    /// Checks the authorization's own fields, including recomputing its hash, which is compared
    /// case-insensitively. The capability window is anchored on CreatedAt, not on the current time:
    /// the observation must lie in [CreatedAt - 5 min, CreatedAt]. An authorization created at
    /// 10:05 accepts a capability observed at 10:00 but not one observed at 10:05:01.
    /// </summary>
    public static bool IsValidCreateAuthorization(LobsterHandoffSuccessorCreateAuthorization? authorization)
    {
        return authorization is not null &&
               HasHeader(authorization.ProtocolVersion, authorization.BoxId, authorization.MessageType, CreateAuthorizationMessageType) &&
               IsCanonicalTaskId(authorization.OriginalTaskId) && IsCanonicalTaskId(authorization.RepairTaskId) &&
               !string.Equals(authorization.OriginalTaskId, authorization.RepairTaskId, StringComparison.Ordinal) &&
               IsSafeId(authorization.OriginalTargetCorrelationId) && IsSafeId(authorization.RepairTargetCorrelationId) &&
               IsSafeId(authorization.RoundId) && LobsterTreatmentBoxProtocol.IsSha256(authorization.PackageSha256) &&
               IsSafeId(authorization.AdjudicationId) && IsSafeId(authorization.StepAuthorizationId) &&
               LobsterTreatmentBoxProtocol.IsSha256(authorization.StepAuthorizationSha256) && IsSafeId(authorization.HandoffId) &&
               IsSafeId(authorization.PreparationId) && IsSafeId(authorization.ArtifactId) && LobsterTreatmentBoxProtocol.IsSha256(authorization.ArtifactSha256) &&
               authorization.ArtifactByteCount > 0 && authorization.ArtifactByteCount <= MaximumArtifactBytes &&
               ExactSequence(authorization.SectionIds, RequiredSectionIds) &&
               IsSafeId(authorization.CreationAuthorizationId) && LobsterTreatmentBoxProtocol.IsSha256(authorization.CreationAuthorizationSha256) &&
               string.Equals(authorization.CreationAuthorizationSha256, ComputeCreationAuthorizationSha256(authorization), StringComparison.OrdinalIgnoreCase) &&
               IsSafeId(authorization.UserAuthorizationEvidenceId) && authorization.ActionId == CreateSuccessorActionId &&
               authorization.SafetyLevel == "A2" && authorization.MaximumSuccessors == 1 &&
               authorization.OriginalMustRemainActive && !authorization.HasArchiveAuthority &&
               authorization.CreatedAt != default && authorization.ExpiresAt > authorization.CreatedAt &&
               authorization.ExpiresAt - authorization.CreatedAt <= MaximumLifetime &&
               IsValidCapabilityObservation(authorization.CapabilityObservation, authorization.CreatedAt - MaximumEvidenceAge, authorization.CreatedAt) &&
               authorization.PrivacyClassification == MetadataPrivacyClassification;
    }

    /// <summary>
    /// The successor must be a canonical task id different from both the original and the repair
    /// task. The successor must report the exact artifact, the original still active, and no
    /// archive attempted or proposed. AcknowledgedAt must lie in [authorization CreatedAt,
    /// ExpiresAt) and not after validationTime. The capability is judged fresh at AcknowledgedAt,
    /// not validationTime, and must keep the authorization's source, policy, entrypoint and
    /// capability list.
    /// </summary>
    public static bool IsValidAcknowledgement(
        LobsterHandoffSuccessorAcknowledgement? acknowledgement,
        LobsterHandoffSuccessorCreateAuthorization? authorization,
        DateTimeOffset validationTime)
    {
        return acknowledgement is not null && IsValidCreateAuthorization(authorization) &&
               HasHeader(acknowledgement.ProtocolVersion, acknowledgement.BoxId, acknowledgement.MessageType, AcknowledgementMessageType) &&
               AcknowledgementMatchesAuthorization(acknowledgement, authorization!) &&
               IsCanonicalTaskId(acknowledgement.SuccessorTaskId) &&
               !string.Equals(acknowledgement.SuccessorTaskId, authorization!.OriginalTaskId, StringComparison.Ordinal) &&
               !string.Equals(acknowledgement.SuccessorTaskId, authorization.RepairTaskId, StringComparison.Ordinal) &&
               IsSafeId(acknowledgement.SuccessorTargetCorrelationId) && IsSafeId(acknowledgement.AcknowledgementId) &&
               acknowledgement.AcknowledgedExactArtifact && acknowledgement.OriginalStillActive &&
               !acknowledgement.ArchiveAttempted && !acknowledgement.ArchiveProposed &&
               acknowledgement.AcknowledgedAt >= authorization.CreatedAt &&
               acknowledgement.AcknowledgedAt < authorization.ExpiresAt && acknowledgement.AcknowledgedAt <= validationTime &&
               IsValidCapabilityObservation(acknowledgement.CapabilityObservation, authorization.CreatedAt, acknowledgement.AcknowledgedAt) &&
               CapabilityMatches(acknowledgement.CapabilityObservation, authorization.CapabilityObservation) &&
               acknowledgement.PrivacyClassification == MetadataPrivacyClassification;
    }

    /// <summary>
    /// The step authorization must be for the prepare action at the fixed safety level and
    /// unexpired at validationTime, with a window of [CreatedAt, ExpiresAt).
    /// </summary>
    private static bool IsValidPrepareAuthorization(LobsterStepAuthorization? authorization, DateTimeOffset validationTime)
    {
        if (authorization is null || authorization.ActionId != "action.prepare_lightweight_handoff" ||
            authorization.SafetyLevel != "A2" || validationTime < authorization.CreatedAt ||
            validationTime >= authorization.ExpiresAt)
        {
            return false;
        }
        try
        {
            // Called only for its validation; the serialized text is discarded, and an
            // ArgumentException from it is treated as an invalid authorization.
            LobsterTreatmentBoxProtocol.SerializeStepAuthorization(authorization);
            return IsCanonicalTaskId(authorization.TargetId);
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// Ids are compared with string ==, which is ordinal, while the hex hashes are compared
    /// ignoring case. The request may expire no later than the authorization.
    /// </summary>
    public static bool PrepareMatchesAuthorization(LobsterHandoffPrepareRequest request, LobsterStepAuthorization authorization) =>
        request.OriginalTaskId == authorization.TargetId &&
        request.RoundId == authorization.RoundId &&
        string.Equals(request.PackageSha256, authorization.PackageSha256, StringComparison.OrdinalIgnoreCase) &&
        request.AdjudicationId == authorization.AdjudicationId &&
        request.StepAuthorizationId == authorization.AuthorizationId &&
        string.Equals(request.StepAuthorizationSha256, authorization.AuthorizationSha256, StringComparison.OrdinalIgnoreCase) &&
        request.AuthorizedActionId == authorization.ActionId &&
        request.SafetyLevel == authorization.SafetyLevel && request.ExpiresAt <= authorization.ExpiresAt;

    /// <summary>
    /// Evidence must be available, exact, observed directly from metadata on the Codex surface from
    /// the trusted task source, and observed no later than validationTime and at most five minutes
    /// before it.
    /// </summary>
    public static bool IsValidExactTaskEvidence(LobsterHandoffExactTaskEvidence? evidence, DateTimeOffset validationTime) =>
        evidence is not null && evidence.IsAvailable && IsCanonicalTaskId(evidence.TaskId) &&
        evidence.Surface == ChatGptDesktopActivitySurface.Codex &&
        evidence.IdentityBasis == LobsterTargetIdentityBasis.DirectMetadata &&
        IsSafeId(evidence.CorrelationId) && evidence.SourceId == TrustedTaskSourceId &&
        evidence.ObservedAt != default && evidence.ObservedAt <= validationTime &&
        validationTime - evidence.ObservedAt <= MaximumEvidenceAge &&
        evidence.Quality == FindingEvidenceQuality.Exact &&
        evidence.PrivacyClassification == MetadataPrivacyClassification;

    /// <summary>
    /// The lower bound lets callers require the observation to come after an earlier event; for
    /// example, IsValidPrepared passes the request's CreatedAt. The observation must be complete
    /// and list exactly the required capabilities.
    /// </summary>
    public static bool IsValidCapabilityObservation(
        LobsterHandoffCapabilityObservation? observation,
        DateTimeOffset lowerBound,
        DateTimeOffset validationTime) =>
        observation is not null && observation.SourceId == CapabilitySourceId &&
        observation.EntrypointPolicyId == EntrypointPolicyId &&
        IsSafeId(observation.EntrypointId) &&
        ExactSequence(observation.CapabilityIds, RequiredCapabilityIds) &&
        observation.ObservedAt >= lowerBound && observation.ObservedAt <= validationTime &&
        validationTime - observation.ObservedAt <= MaximumEvidenceAge && observation.IsComplete;

    /// <summary>
    /// The user click must be explicit and bound to this original task, handoff and exact artifact
    /// hash. It must be observed at or after PreparedAt, no later than validationTime and at most
    /// five minutes before it. Its validity window from ObservedAt must be at most five minutes and
    /// still open at validationTime. Example: observed 10:02 and expiring 10:07 is accepted when
    /// checked at 10:06, but an expiry of 10:07:01 is rejected.
    /// </summary>
    public static bool IsValidOneClickAuthorization(
        LobsterHandoffOneClickAuthorizationEvidence? evidence,
        LobsterHandoffPrepareRequest request,
        LobsterHandoffPrepared prepared,
        DateTimeOffset validationTime) =>
        evidence is not null && evidence.ExplicitlyAuthorized && IsSafeId(evidence.EvidenceId) &&
        evidence.OriginalTaskId == request.OriginalTaskId && evidence.HandoffId == request.HandoffId &&
        evidence.ArtifactId == prepared.ArtifactId &&
        string.Equals(evidence.ArtifactSha256, prepared.ArtifactSha256, StringComparison.OrdinalIgnoreCase) &&
        evidence.SourceId == OneClickSourceId && evidence.ObservedAt != default &&
        evidence.ObservedAt >= prepared.PreparedAt && evidence.ObservedAt <= validationTime &&
        validationTime - evidence.ObservedAt <= MaximumEvidenceAge && evidence.ExpiresAt > validationTime &&
        evidence.ExpiresAt - evidence.ObservedAt <= MaximumLifetime &&
        evidence.PrivacyClassification == MetadataPrivacyClassification;

    /// <summary>
    /// Compares every field the receipt copies from the request: ids ordinally, hashes ignoring
    /// case.
    /// </summary>
    private static bool PreparedMatchesRequest(LobsterHandoffPrepared prepared, LobsterHandoffPrepareRequest request) =>
        prepared.OriginalTaskId == request.OriginalTaskId &&
        prepared.RepairTaskId == request.RepairTaskId &&
        prepared.OriginalTargetCorrelationId == request.OriginalTargetCorrelationId &&
        prepared.RepairTargetCorrelationId == request.RepairTargetCorrelationId &&
        prepared.RoundId == request.RoundId && string.Equals(prepared.PackageSha256, request.PackageSha256, StringComparison.OrdinalIgnoreCase) &&
        prepared.AdjudicationId == request.AdjudicationId && prepared.StepAuthorizationId == request.StepAuthorizationId &&
        string.Equals(prepared.StepAuthorizationSha256, request.StepAuthorizationSha256, StringComparison.OrdinalIgnoreCase) &&
        prepared.HandoffId == request.HandoffId;

    /// <summary>
    /// Besides copying the request and receipt fields, the authorization's capability must be
    /// observed at or after PreparedAt, so a capability seen before preparation cannot back it.
    /// </summary>
    public static bool CreationMatchesPrepared(
        LobsterHandoffSuccessorCreateAuthorization authorization,
        LobsterHandoffPrepareRequest request,
        LobsterHandoffPrepared prepared) =>
        authorization.OriginalTaskId == request.OriginalTaskId &&
        authorization.RepairTaskId == request.RepairTaskId &&
        authorization.OriginalTargetCorrelationId == request.OriginalTargetCorrelationId &&
        authorization.RepairTargetCorrelationId == request.RepairTargetCorrelationId &&
        authorization.RoundId == request.RoundId && string.Equals(authorization.PackageSha256, request.PackageSha256, StringComparison.OrdinalIgnoreCase) &&
        authorization.AdjudicationId == request.AdjudicationId && authorization.StepAuthorizationId == request.StepAuthorizationId &&
        string.Equals(authorization.StepAuthorizationSha256, request.StepAuthorizationSha256, StringComparison.OrdinalIgnoreCase) &&
        authorization.HandoffId == request.HandoffId && authorization.PreparationId == prepared.PreparationId &&
        authorization.ArtifactId == prepared.ArtifactId &&
        string.Equals(authorization.ArtifactSha256, prepared.ArtifactSha256, StringComparison.OrdinalIgnoreCase) &&
        authorization.ArtifactByteCount == prepared.ArtifactByteCount && ExactSequence(authorization.SectionIds, prepared.SectionIds) &&
        authorization.CapabilityObservation.ObservedAt >= prepared.PreparedAt;

    /// <summary>
    /// Every identifier, hash, section list and authorization id the acknowledgement repeats must
    /// equal the create authorization's value; hashes are compared ignoring case.
    /// </summary>
    private static bool AcknowledgementMatchesAuthorization(
        LobsterHandoffSuccessorAcknowledgement acknowledgement,
        LobsterHandoffSuccessorCreateAuthorization authorization) =>
        acknowledgement.OriginalTaskId == authorization.OriginalTaskId &&
        acknowledgement.RepairTaskId == authorization.RepairTaskId &&
        acknowledgement.OriginalTargetCorrelationId == authorization.OriginalTargetCorrelationId &&
        acknowledgement.RepairTargetCorrelationId == authorization.RepairTargetCorrelationId &&
        acknowledgement.RoundId == authorization.RoundId && string.Equals(acknowledgement.PackageSha256, authorization.PackageSha256, StringComparison.OrdinalIgnoreCase) &&
        acknowledgement.AdjudicationId == authorization.AdjudicationId &&
        acknowledgement.StepAuthorizationId == authorization.StepAuthorizationId &&
        string.Equals(acknowledgement.StepAuthorizationSha256, authorization.StepAuthorizationSha256, StringComparison.OrdinalIgnoreCase) &&
        acknowledgement.HandoffId == authorization.HandoffId && acknowledgement.PreparationId == authorization.PreparationId &&
        acknowledgement.ArtifactId == authorization.ArtifactId &&
        string.Equals(acknowledgement.ArtifactSha256, authorization.ArtifactSha256, StringComparison.OrdinalIgnoreCase) &&
        acknowledgement.ArtifactByteCount == authorization.ArtifactByteCount &&
        ExactSequence(acknowledgement.SectionIds, authorization.SectionIds) &&
        acknowledgement.CreationAuthorizationId == authorization.CreationAuthorizationId &&
        string.Equals(acknowledgement.CreationAuthorizationSha256, authorization.CreationAuthorizationSha256, StringComparison.OrdinalIgnoreCase) &&
        acknowledgement.UserAuthorizationEvidenceId == authorization.UserAuthorizationEvidenceId;

    /// <summary>
    /// Requires the five verification ids in order; the distinct and IsSafeId checks run on the
    /// same list.
    /// </summary>
    public static bool IsValidVerificationEvidenceIds(IReadOnlyList<string>? evidenceIds) =>
        evidenceIds is not null && ExactSequence(evidenceIds, RequiredVerificationEvidenceIds) &&
        evidenceIds.Distinct(StringComparer.Ordinal).Count() == evidenceIds.Count &&
        evidenceIds.All(IsSafeId);

    /// <summary>
    /// Same freshness rules as the capability check, but for entrypoint evidence from the trusted
    /// entrypoint source, which must also be available and of exact quality.
    /// </summary>
    public static bool IsValidEntrypointObservation(
        LobsterHandoffEntrypointObservation? observation,
        DateTimeOffset lowerBound,
        DateTimeOffset validationTime) =>
        observation is not null && observation.IsAvailable &&
        observation.SourceId == TrustedEntrypointSourceId &&
        observation.EntrypointPolicyId == EntrypointPolicyId && IsSafeId(observation.EntrypointId) &&
        observation.ObservedAt >= lowerBound && observation.ObservedAt <= validationTime &&
        validationTime - observation.ObservedAt <= MaximumEvidenceAge &&
        observation.Quality == FindingEvidenceQuality.Exact &&
        observation.PrivacyClassification == MetadataPrivacyClassification;

    /// <summary>
    /// The hash covers every field except the hash itself, joined by newlines in a fixed order. Hex
    /// hashes are lowercased, numbers use invariant culture, booleans become 1 or 0, lists are
    /// comma-joined, and times are converted to UTC in the round-trip O format. Because of this,
    /// 12:00+02:00 and 10:00+00:00 hash the same. Null lists and a null capability object become
    /// empty text instead of throwing.
    /// </summary>
    public static string ComputeCreationAuthorizationSha256(LobsterHandoffSuccessorCreateAuthorization authorization)
    {
        ArgumentNullException.ThrowIfNull(authorization);
        var canonical = string.Join(
            '\n',
            authorization.ProtocolVersion,
            authorization.BoxId,
            authorization.MessageType,
            authorization.OriginalTaskId,
            authorization.RepairTaskId,
            authorization.OriginalTargetCorrelationId,
            authorization.RepairTargetCorrelationId,
            authorization.RoundId,
            authorization.PackageSha256.ToLowerInvariant(),
            authorization.AdjudicationId,
            authorization.StepAuthorizationId,
            authorization.StepAuthorizationSha256.ToLowerInvariant(),
            authorization.HandoffId,
            authorization.PreparationId,
            authorization.ArtifactId,
            authorization.ArtifactSha256.ToLowerInvariant(),
            authorization.ArtifactByteCount.ToString(CultureInfo.InvariantCulture),
            string.Join(',', authorization.SectionIds ?? []),
            authorization.CreationAuthorizationId,
            authorization.UserAuthorizationEvidenceId,
            authorization.ActionId,
            authorization.SafetyLevel,
            authorization.MaximumSuccessors.ToString(CultureInfo.InvariantCulture),
            authorization.OriginalMustRemainActive ? "1" : "0",
            authorization.HasArchiveAuthority ? "1" : "0",
            authorization.CapabilityObservation?.SourceId ?? "",
            authorization.CapabilityObservation?.EntrypointPolicyId ?? "",
            authorization.CapabilityObservation?.EntrypointId ?? "",
            string.Join(',', authorization.CapabilityObservation?.CapabilityIds ?? []),
            authorization.CapabilityObservation?.ObservedAt.ToUniversalTime().ToString("O") ?? "",
            authorization.CapabilityObservation?.IsComplete == true ? "1" : "0",
            authorization.CreatedAt.ToUniversalTime().ToString("O"),
            authorization.ExpiresAt.ToUniversalTime().ToString("O"),
            authorization.PrivacyClassification);
        // Convert.ToHexString yields 64 upper-case characters; lowering them makes the output
        // match the lower-case form used in the hashed text.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(canonical))).ToLowerInvariant();
    }

    /// <summary>
    /// ObservedAt is left out, so a later re-observation still matches as long as the source,
    /// policy, entrypoint and ordered capability ids stay the same.
    /// </summary>
    private static bool CapabilityMatches(
        LobsterHandoffCapabilityObservation actual,
        LobsterHandoffCapabilityObservation expected) =>
        actual.SourceId == expected.SourceId && actual.EntrypointPolicyId == expected.EntrypointPolicyId &&
        actual.EntrypointId == expected.EntrypointId && ExactSequence(actual.CapabilityIds, expected.CapabilityIds);

    /// <summary>
    /// On success, box holds the inner cwd_box object and reason is accepted. Null, empty or
    /// whitespace bodies and unparsable JSON report handoff_json_invalid; any shape or header
    /// mismatch reports handoff_shape_invalid.
    /// </summary>
    private static bool TryStrictBox(
        string body,
        string expectedMessageType,
        IReadOnlyList<string> expectedProperties,
        out JsonElement box,
        out string reason)
    {
        box = default; reason = "handoff_json_invalid";
        if (string.IsNullOrWhiteSpace(body)) return false;
        try
        {
            using var document = JsonDocument.Parse(body);
            var root = document.RootElement;
            // The root must have exactly one member, named cwd_box; comparing the name sequence
            // also rejects a second root member, including a repeated cwd_box. The inner header
            // values must be JSON strings equal to the expected ones.
            if (root.ValueKind != JsonValueKind.Object ||
                !root.EnumerateObject().Select(static property => property.Name).SequenceEqual(["cwd_box"], StringComparer.Ordinal) ||
                !root.TryGetProperty("cwd_box", out var value) || value.ValueKind != JsonValueKind.Object ||
                !ExactProperties(value, expectedProperties) ||
                !value.TryGetProperty("protocol_version", out var version) ||
                version.ValueKind != JsonValueKind.String || version.GetString() != Version ||
                !value.TryGetProperty("box_id", out var id) ||
                id.ValueKind != JsonValueKind.String || id.GetString() != BoxId ||
                !value.TryGetProperty("message_type", out var type) ||
                type.ValueKind != JsonValueKind.String || type.GetString() != expectedMessageType)
            {
                reason = "handoff_shape_invalid";
                return false;
            }
            // The document is disposed when the method returns, so the element is cloned to stay
            // usable for the caller's deserialization.
            box = value.Clone();
            reason = "accepted";
            return true;
        }
        catch (JsonException) { return false; }
    }

    /// <summary>
    /// Fails if the named member is missing or is not a JSON object.
    /// </summary>
    private static bool HasExactProperties(JsonElement parent, string name, IReadOnlyList<string> properties) =>
        parent.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Object &&
        ExactProperties(value, properties);

    /// <summary>
    /// The length check catches repeated names that the set would merge. For example, with expected
    /// [a, b, c], the actual members [a, a, b] have length 3, but the set {a, b} does not equal the
    /// expected set, so the check fails.
    /// </summary>
    private static bool ExactProperties(JsonElement value, IReadOnlyList<string> expected)
    {
        var actual = value.EnumerateObject().Select(static property => property.Name).ToArray();
        return actual.Length == expected.Count && actual.ToHashSet(StringComparer.Ordinal).SetEquals(expected);
    }

    /// <summary>
    /// Checks the header on the deserialized record; string == is ordinal.
    /// </summary>
    private static bool HasHeader(string version, string boxId, string messageType, string expectedMessageType) =>
        version == Version && boxId == BoxId && messageType == expectedMessageType;

    /// <summary>
    /// Null fails; otherwise the lists must have the same count and the same entries in the same
    /// order under ordinal comparison.
    /// </summary>
    private static bool ExactSequence(IReadOnlyList<string>? actual, IReadOnlyList<string> expected) =>
        actual is not null && actual.Count == expected.Count && actual.SequenceEqual(expected, StringComparer.Ordinal);
    private static bool IsSafeId(string? value) => CwdTreatmentBoxProtocol.IsValidCorrelationId(value);
    /// <summary>
    /// The id must parse as a hyphenated GUID, must not be all zeros, and must equal its own
    /// D-format rendering, which is lower case; upper-case or braced input therefore fails.
    /// </summary>
    public static bool IsCanonicalTaskId(string? value) => Guid.TryParseExact(value, "D", out var guid) && guid != Guid.Empty && guid.ToString("D") == value;
    /// <summary>
    /// The parsers accept only a root whose single member is cwd_box, so the name that Envelope's
    /// CwdBox property gets under WatchdogJson.Options has to match it for a serialized body to
    /// parse again.
    /// </summary>
    private static string SerializeEnvelope<T>(T value) => JsonSerializer.Serialize(new Envelope<T>(value), WatchdogJson.Options);
    private sealed record Envelope<T>(T CwdBox);
}
