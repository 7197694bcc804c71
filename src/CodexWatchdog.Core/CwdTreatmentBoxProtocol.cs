/*
 * Builds outgoing messages for the "cwd-treatment" box and checks incoming replies against
 * protocol "cwd.box.v2". Requests come from CreateRequest (treatment messages with finding, method
 * and escalation data) or CreateConversationRecoveryRequest. Both apply one id rule and throw
 * ArgumentException on bad input. Replies go through TryParseResult, which returns false with a
 * reason code instead of throwing on malformed JSON. It checks the envelope, then the correlation
 * ids against what the caller expects, then each list section through the private TryParse
 * helpers, and finally the rules that tie status, issues and confirmation together. FormatSummary
 * renders an accepted result as one line of text.
 */
using System.Text;
using System.Text.Json;

namespace CodexWatchdog.Core;

public static class CwdTreatmentBoxProtocol
{
    /// <summary>
    /// A reply is rejected unless its protocol_version equals this exactly, using an ordinal
    /// comparison.
    /// </summary>
    public const string Version = "cwd.box.v2";
    public const string BoxId = "cwd-treatment";
    public const string TreatmentRequestMessageType = "treatment_request";
    public const string TreatmentResultMessageType = "treatment_result";
    public const string ConversationRecoveryRequestMessageType = "conversation_recovery_request";
    /// <summary>
    /// Measured in UTF-8 bytes, not characters, so a body of 30000 three-byte characters (90000
    /// bytes) is rejected.
    /// </summary>
    public const int MaxBodyLength = 65536;
    /// <summary>
    /// Upper bound for every list, in outgoing requests and in each parsed reply array, including
    /// the evidence_refs inside each entry.
    /// </summary>
    public const int MaxItems = 32;
    private const int MaxIdLength = 128;
    private const int MaxNoteLength = 512;

    /// <summary>
    /// Validates the target and round ids and the message type, then de-duplicates and checks the
    /// id lists and the escalation context before copying them into the request. A null context is
    /// treated as a first, baseline attempt. Any invalid part throws ArgumentException naming the
    /// offending parameter, and no request is returned.
    /// </summary>
    public static CwdTreatmentBoxRequest CreateRequest(
        string targetId,
        string roundId,
        string messageType,
        IEnumerable<string>? findingIds = null,
        IEnumerable<string>? recommendedMethodIds = null,
        CwdTreatmentBoxContext? context = null)
    {
        if (!IsValidCorrelationId(targetId)) throw new ArgumentException("LCwd box target id is invalid.", nameof(targetId));
        if (!IsValidCorrelationId(roundId)) throw new ArgumentException("LCwd box round id is invalid.", nameof(roundId));
        // Only the two treatment message types are accepted here; a conversation recovery request
        // must be built with CreateConversationRecoveryRequest.
        if (messageType != TreatmentRequestMessageType &&
            messageType != TreatmentResultMessageType)
        {
            throw new ArgumentException("LCwd box message type is invalid.", nameof(messageType));
        }

        // Null lists become empty arrays, and duplicates are removed before the size limit is
        // checked, so 40 entries that collapse to 30 distinct ids still pass.
        var findings = NormalizeIds(findingIds, nameof(findingIds));
        var methods = NormalizeIds(recommendedMethodIds, nameof(recommendedMethodIds));
        var normalizedContext = NormalizeContext(context);

        return new CwdTreatmentBoxRequest
        {
            MessageType = messageType,
            TargetId = targetId,
            RoundId = roundId,
            Attempt = normalizedContext.Attempt,
            FindingIds = findings,
            RecommendedMethodIds = methods,
            EscalationLevel = normalizedContext.EscalationLevel,
            PreviousRoundId = normalizedContext.PreviousRoundId,
            PreviousOutcome = normalizedContext.PreviousOutcome,
            PriorActionIds = normalizedContext.PriorActionIds,
            SituationIds = normalizedContext.SituationIds,
            EvidenceIds = normalizedContext.EvidenceIds,
        };
    }

    /// <summary>
    /// An id is valid when it is 1 to 128 characters of ASCII letters, digits, '-', '.' or '_';
    /// null and empty strings fail.
    /// </summary>
    public static bool IsValidCorrelationId(string? value)
    {
        return IsSafeId(value);
    }

    /// <summary>
    /// Builds a recovery request that carries only the correlation ids and the fixed control action
    /// "stop_then_continue", with no findings or escalation context.
    /// </summary>
    public static CwdTreatmentBoxRequest CreateConversationRecoveryRequest(
        string targetId,
        string roundId)
    {
        if (!IsValidCorrelationId(targetId)) throw new ArgumentException("LCwd recovery target id is invalid.", nameof(targetId));
        if (!IsValidCorrelationId(roundId)) throw new ArgumentException("LCwd recovery round id is invalid.", nameof(roundId));
        return new CwdTreatmentBoxRequest
        {
            MessageType = ConversationRecoveryRequestMessageType,
            TargetId = targetId,
            RoundId = roundId,
            ControlAction = "stop_then_continue",
        };
    }

    /// <summary>
    /// Returns true and a result only when every check passes; otherwise result stays null and
    /// reason holds a stable code naming the first failed check. Target and round must match the
    /// expected values exactly, so a reply meant for another round is refused.
    /// </summary>
    public static bool TryParseResult(
        string? body,
        string expectedTargetId,
        string expectedRoundId,
        out CwdTreatmentBoxResult? result,
        out string reason)
    {
        result = null;
        reason = "";
        if (string.IsNullOrWhiteSpace(body))
        {
            reason = "cwd_box_body_invalid";
            return false;
        }
        // Size is checked before parsing so an oversized body is refused without building a JSON
        // document.
        if (Encoding.UTF8.GetByteCount(body) > MaxBodyLength)
        {
            reason = "cwd_box_body_too_large";
            return false;
        }

        try
        {
            using var document = JsonDocument.Parse(body);
            // The cwd_box object may sit at the top level or inside a "data" object.
            var root = UnwrapData(document.RootElement);
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("cwd_box", out var box) ||
                box.ValueKind != JsonValueKind.Object)
            {
                reason = "cwd_box_envelope_missing";
                return false;
            }
            if (!TryGetString(box, "protocol_version", out var protocolVersion) ||
                !string.Equals(protocolVersion, Version, StringComparison.Ordinal))
            {
                reason = "cwd_box_protocol_mismatch";
                return false;
            }
            if (!TryGetString(box, "box_id", out var boxId) ||
                !string.Equals(boxId, BoxId, StringComparison.Ordinal))
            {
                reason = "cwd_box_id_mismatch";
                return false;
            }
            if (!TryGetString(box, "message_type", out var messageType) ||
                !string.Equals(messageType, TreatmentResultMessageType, StringComparison.Ordinal))
            {
                reason = "cwd_box_message_type_mismatch";
                return false;
            }
            // Correlation checks come after the protocol, box id and message type checks, so a
            // reply from another protocol reports a protocol mismatch rather than a target
            // mismatch.
            if (!TryGetString(box, "target_id", out var targetId) ||
                !string.Equals(targetId, expectedTargetId, StringComparison.Ordinal))
            {
                reason = "cwd_box_target_mismatch";
                return false;
            }
            if (!TryGetString(box, "round_id", out var roundId) ||
                !string.Equals(roundId, expectedRoundId, StringComparison.Ordinal))
            {
                reason = "cwd_box_round_mismatch";
                return false;
            }
            // Any status outside this set, or a non-string status, rejects the whole reply.
            if (!TryGetString(box, "status", out var status) ||
                !IsAllowed(status, "completed", "partial", "needs_owner_confirmation", "failed", "unknown"))
            {
                reason = "cwd_box_status_invalid";
                return false;
            }
            // Sections are parsed in a fixed order, and the first section that fails decides the
            // reason code.
            if (!TryParseDiagnosisReviews(box, out var diagnosisReviews))
            {
                reason = "cwd_box_diagnosis_review_invalid";
                return false;
            }
            if (!TryParseActions(box, out var actions))
            {
                reason = "cwd_box_action_invalid";
                return false;
            }
            if (!TryParseReusableLessons(box, out var reusableLessons))
            {
                reason = "cwd_box_lesson_invalid";
                return false;
            }
            if (!TryParseIssues(box, out var issues))
            {
                reason = "cwd_box_issue_invalid";
                return false;
            }
            // Must be a JSON boolean; strings such as "true" or numbers are rejected.
            if (!box.TryGetProperty("needs_owner_confirmation", out var confirmation) ||
                confirmation.ValueKind is not JsonValueKind.False and not JsonValueKind.True)
            {
                reason = "cwd_box_confirmation_invalid";
                return false;
            }
            var needsOwnerConfirmation = confirmation.GetBoolean();
            // Both notes are required strings; they may be empty but must hold at most 512
            // characters and no control characters, so embedded newlines fail.
            if (!TryGetString(box, "rollback_notes", out var rollbackNotes) ||
                !IsSafeNote(rollbackNotes) ||
                !TryGetString(box, "verification_hint", out var verificationHint) ||
                !IsSafeNote(verificationHint))
            {
                reason = "cwd_box_note_invalid";
                return false;
            }
            // Consistency rules: "completed" must leave no remaining issues and no pending
            // confirmation, and "needs_owner_confirmation" must set the flag. Other statuses may
            // combine these freely; for example, "partial" with the flag set passes.
            if (string.Equals(status, "completed", StringComparison.Ordinal) && issues.Count > 0)
            {
                reason = "cwd_box_completed_with_remaining_issues";
                return false;
            }
            if (string.Equals(status, "completed", StringComparison.Ordinal) && needsOwnerConfirmation)
            {
                reason = "cwd_box_completed_needs_confirmation";
                return false;
            }
            if (string.Equals(status, "needs_owner_confirmation", StringComparison.Ordinal) &&
                !needsOwnerConfirmation)
            {
                reason = "cwd_box_confirmation_mismatch";
                return false;
            }

            result = new CwdTreatmentBoxResult(
                protocolVersion,
                boxId,
                messageType,
                targetId,
                roundId,
                status,
                actions,
                issues,
                needsOwnerConfirmation,
                rollbackNotes,
                verificationHint)
            {
                DiagnosisReviews = diagnosisReviews,
                ReusableLessons = reusableLessons,
            };
            return true;
        }
        catch (JsonException)
        {
            // Only malformed JSON lands here; structural problems in valid JSON return their own
            // reason codes above.
            reason = "cwd_box_json_invalid";
            return false;
        }
    }

    /// <summary>
    /// Empty lists print as "none". A result with one action a1 completed and no issues gives
    /// "Actions: a1=completed; Remaining: none", with the review count and both notes included as
    /// given.
    /// </summary>
    public static string FormatSummary(CwdTreatmentBoxResult result)
    {
        var actions = result.ActionsTaken.Count == 0
            ? "none"
            : string.Join(", ", result.ActionsTaken.Select(action => action.ActionId + "=" + action.Outcome));
        var issues = result.RemainingIssues.Count == 0
            ? "none"
            : string.Join(", ", result.RemainingIssues.Select(issue => issue.FindingId + "=" + issue.State));
        var confirmation = result.NeedsOwnerConfirmation ? "required" : "not required";
        return $"Status: {result.Status}; Reviews: {result.DiagnosisReviews.Count}; Actions: {actions}; Remaining: {issues}; Owner confirmation: {confirmation}; Rollback: {result.RollbackNotes}; Verification: {result.VerificationHint}";
    }

    /// <summary>
    /// At least one review is required, unlike the other sections, and each situation_id may appear
    /// only once across the array.
    /// </summary>
    private static bool TryParseDiagnosisReviews(
        JsonElement box,
        out IReadOnlyList<CwdDiagnosisReview> reviews)
    {
        reviews = Array.Empty<CwdDiagnosisReview>();
        if (!box.TryGetProperty("diagnosis_reviews", out var values) ||
            values.ValueKind != JsonValueKind.Array ||
            values.GetArrayLength() is < 1 or > MaxItems)
        {
            return false;
        }
        var parsed = new List<CwdDiagnosisReview>();
        var seenSituations = new HashSet<string>(StringComparer.Ordinal);
        foreach (var value in values.EnumerateArray())
        {
            if (value.ValueKind != JsonValueKind.Object ||
                !TryGetString(value, "situation_id", out var situationId) ||
                !IsSafeId(situationId) ||
                !seenSituations.Add(situationId) ||
                !TryGetString(value, "decision", out var decision) ||
                !IsAllowed(decision, "confirmed", "corrected", "rejected", "insufficient_evidence") ||
                !TryGetString(value, "corrected_situation_id", out var correctedSituationId) ||
                !TryGetString(value, "reason_code", out var reasonCode) ||
                !IsSafeId(reasonCode) ||
                !TryParseIdArray(value, "evidence_refs", out var evidence))
            {
                return false;
            }
            var correction = string.Equals(decision, "corrected", StringComparison.Ordinal);
            // A "corrected" decision needs a valid corrected id, any other decision must leave it
            // empty, and every decision except "insufficient_evidence" needs at least one evidence
            // ref.
            if ((correction && !IsSafeId(correctedSituationId)) ||
                (!correction && !string.IsNullOrEmpty(correctedSituationId)) ||
                (!string.Equals(decision, "insufficient_evidence", StringComparison.Ordinal)
                 && evidence.Count == 0))
            {
                return false;
            }
            parsed.Add(new CwdDiagnosisReview(
                situationId,
                decision,
                correctedSituationId,
                reasonCode,
                evidence));
        }
        reviews = parsed;
        return true;
    }

    /// <summary>
    /// The array may be empty, but each action must carry a 32-bit integer sequence that counts up
    /// from 1 with no gaps or repeats. Entries [1,2,3] pass, while [1,3] or [2] fail.
    /// </summary>
    private static bool TryParseActions(JsonElement box, out IReadOnlyList<CwdTreatmentBoxAction> actions)
    {
        actions = Array.Empty<CwdTreatmentBoxAction>();
        if (!box.TryGetProperty("actions_taken", out var values) ||
            values.ValueKind != JsonValueKind.Array ||
            values.GetArrayLength() > MaxItems)
        {
            return false;
        }
        var parsed = new List<CwdTreatmentBoxAction>();
        var expectedSequence = 1;
        foreach (var value in values.EnumerateArray())
        {
            // A fractional or out-of-range number fails TryGetInt32, and an action without
            // evidence refs is rejected.
            if (value.ValueKind != JsonValueKind.Object ||
                !value.TryGetProperty("sequence", out var sequenceValue) ||
                sequenceValue.ValueKind != JsonValueKind.Number ||
                !sequenceValue.TryGetInt32(out var sequence) ||
                sequence != expectedSequence ||
                !TryGetString(value, "situation_id", out var situationId) ||
                !IsSafeId(situationId) ||
                !TryGetString(value, "action_id", out var actionId) ||
                !IsSafeId(actionId) ||
                !TryGetString(value, "outcome", out var outcome) ||
                !IsAllowed(outcome, "completed", "skipped", "failed", "unknown") ||
                !TryParseIdArray(value, "evidence_refs", out var evidence) ||
                evidence.Count == 0)
            {
                return false;
            }
            parsed.Add(new CwdTreatmentBoxAction(actionId, outcome)
            {
                Sequence = sequence,
                SituationId = situationId,
                EvidenceRefs = evidence,
            });
            expectedSequence++;
        }
        actions = parsed;
        return true;
    }

    /// <summary>
    /// Lesson ids must be unique within the array. The same situation and method may still appear
    /// in several lessons.
    /// </summary>
    private static bool TryParseReusableLessons(
        JsonElement box,
        out IReadOnlyList<CwdReusableLesson> lessons)
    {
        lessons = Array.Empty<CwdReusableLesson>();
        if (!box.TryGetProperty("reusable_lessons", out var values) ||
            values.ValueKind != JsonValueKind.Array ||
            values.GetArrayLength() > MaxItems)
        {
            return false;
        }
        var parsed = new List<CwdReusableLesson>();
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var value in values.EnumerateArray())
        {
            if (value.ValueKind != JsonValueKind.Object ||
                !TryGetString(value, "lesson_id", out var lessonId) ||
                !IsSafeId(lessonId) ||
                !ids.Add(lessonId) ||
                !TryGetString(value, "situation_id", out var situationId) ||
                !IsSafeId(situationId) ||
                !TryGetString(value, "method_id", out var methodId) ||
                !IsSafeId(methodId) ||
                !TryGetString(value, "outcome", out var outcome) ||
                !IsAllowed(outcome, "effective", "ineffective", "partial", "unsafe", "unknown") ||
                !TryParseIdArray(value, "evidence_refs", out var evidence) ||
                evidence.Count == 0)
            {
                return false;
            }
            // Lessons are built without setting ReviewState, so each keeps its default.
            parsed.Add(new CwdReusableLesson(lessonId, situationId, methodId, outcome, evidence));
        }
        lessons = parsed;
        return true;
    }

    /// <summary>
    /// Issues are not checked for duplicate finding ids; only the id format and the state "present"
    /// or "unknown" are enforced.
    /// </summary>
    private static bool TryParseIssues(JsonElement box, out IReadOnlyList<CwdTreatmentBoxIssue> issues)
    {
        issues = Array.Empty<CwdTreatmentBoxIssue>();
        if (!box.TryGetProperty("remaining_issues", out var values) ||
            values.ValueKind != JsonValueKind.Array ||
            values.GetArrayLength() > MaxItems)
        {
            return false;
        }
        var parsed = new List<CwdTreatmentBoxIssue>();
        foreach (var value in values.EnumerateArray())
        {
            if (value.ValueKind != JsonValueKind.Object ||
                !TryGetString(value, "finding_id", out var findingId) ||
                !IsSafeId(findingId) ||
                !TryGetString(value, "state", out var state) ||
                !IsAllowed(state, "present", "unknown"))
            {
                return false;
            }
            parsed.Add(new CwdTreatmentBoxIssue(findingId, state));
        }
        issues = parsed;
        return true;
    }

    /// <summary>
    /// Succeeds only for a JSON string value. A missing property, null, number or other kind
    /// returns false with value set to an empty string.
    /// </summary>
    private static bool TryGetString(JsonElement element, string propertyName, out string value)
    {
        value = "";
        if (!element.TryGetProperty(propertyName, out var property) ||
            property.ValueKind != JsonValueKind.String)
        {
            return false;
        }
        value = property.GetString() ?? "";
        return true;
    }

    /// <summary>
    /// Allows an empty array, so callers that need evidence check the count themselves. Duplicates
    /// cause a failure here, whereas NormalizeIds silently removes them from outgoing lists.
    /// </summary>
    private static bool TryParseIdArray(
        JsonElement element,
        string propertyName,
        out IReadOnlyList<string> values)
    {
        values = Array.Empty<string>();
        if (!element.TryGetProperty(propertyName, out var property) ||
            property.ValueKind != JsonValueKind.Array ||
            property.GetArrayLength() > MaxItems)
        {
            return false;
        }
        var parsed = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in property.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.String)
            {
                return false;
            }
            var value = item.GetString() ?? "";
            if (!IsSafeId(value) || !seen.Add(value))
            {
                return false;
            }
            parsed.Add(value);
        }
        values = parsed;
        return true;
    }

    /// <summary>
    /// Returns the "data" object when the root is an object whose "data" is also an object;
    /// otherwise returns the root unchanged. For {"data":{"cwd_box":{}}} the inner object is
    /// searched, and for {"cwd_box":{}} the root is.
    /// </summary>
    private static JsonElement UnwrapData(JsonElement root)
    {
        return root.ValueKind == JsonValueKind.Object &&
               root.TryGetProperty("data", out var data) &&
               data.ValueKind == JsonValueKind.Object
            ? data
            : root;
    }

    private static bool IsSafeId(string? value)
    {
        return !string.IsNullOrEmpty(value) &&
               value.Length <= MaxIdLength &&
               value.All(character =>
                   char.IsAsciiLetterOrDigit(character) ||
                   character is '-' or '.' or '_');
    }

    /// <summary>
    /// Length is counted in UTF-16 characters, and an empty note passes.
    /// </summary>
    private static bool IsSafeNote(string value)
    {
        return value.Length <= MaxNoteLength && value.All(character => !char.IsControl(character));
    }

    /// <summary>
    /// The match is exact and case-sensitive, so "Completed" does not match "completed".
    /// </summary>
    private static bool IsAllowed(string value, params string[] allowed)
    {
        return allowed.Contains(value, StringComparer.Ordinal);
    }

    /// <summary>
    /// Throws ArgumentException under the caller's parameter name when more than 32 distinct ids
    /// remain or when any id is null or fails the id rule.
    /// </summary>
    private static IReadOnlyList<string> NormalizeIds(
        IEnumerable<string>? values,
        string parameterName)
    {
        var normalized = (values ?? Array.Empty<string>()).Distinct(StringComparer.Ordinal).ToArray();
        if (normalized.Length > MaxItems || normalized.Any(value => !IsSafeId(value)))
        {
            throw new ArgumentException("LCwd box treatment metadata is invalid.", parameterName);
        }
        return normalized;
    }

    /// <summary>
    /// Checks that the attempt number and escalation level agree and that previous-round data is
    /// present exactly when needed. It returns a copy whose three id lists are de-duplicated and
    /// validated.
    /// </summary>
    private static CwdTreatmentBoxContext NormalizeContext(CwdTreatmentBoxContext? context)
    {
        var value = context ?? new CwdTreatmentBoxContext(
            1,
            "baseline",
            "",
            "",
            Array.Empty<string>());
        // Only attempts 1, 2 and 3 exist; any other value, including 0 or 4, maps to an empty
        // level and throws below.
        var expectedLevel = value.Attempt switch
        {
            1 => "baseline",
            2 => "corrective",
            3 => "final_safe_boundary",
            _ => "",
        };
        if (expectedLevel.Length == 0)
        {
            throw new ArgumentException("LCwd box attempt is outside the automatic treatment bound.", nameof(context));
        }
        // Attempt 1 must have no previous round id or outcome. Attempts 2 and 3 need both to pass
        // the id rule, so attempt 2 must use "corrective" with a previous round and outcome
        // supplied.
        if (!string.Equals(value.EscalationLevel, expectedLevel, StringComparison.Ordinal) ||
            (value.Attempt == 1 &&
             (!string.IsNullOrEmpty(value.PreviousRoundId) || !string.IsNullOrEmpty(value.PreviousOutcome))) ||
            (value.Attempt > 1 &&
             (!IsSafeId(value.PreviousRoundId) || !IsSafeId(value.PreviousOutcome))))
        {
            throw new ArgumentException("LCwd box escalation context is invalid.", nameof(context));
        }
        // The copy replaces only the three lists; the attempt, level and previous values pass
        // through as validated above.
        return value with
        {
            PriorActionIds = NormalizeIds(value.PriorActionIds, nameof(context)),
            SituationIds = NormalizeIds(value.SituationIds, nameof(context)),
            EvidenceIds = NormalizeIds(value.EvidenceIds, nameof(context)),
        };
    }
}
