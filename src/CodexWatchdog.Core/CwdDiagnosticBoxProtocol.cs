/*
 * Builds, serializes and checks the JSON messages of a diagnostic exchange: an outgoing request
 * that identifies a diagnostic package by id, SHA-256 hash, target, problem, rule version, attempt
 * and evidence ids, and an incoming receipt that must echo those values. CreateRequest validates
 * and normalizes the inputs. The two Serialize methods re-check the request before writing it
 * under a single cwd_box property. TryParseReceipt checks a reply body against that same request
 * object. Parsing fails closed: each failed check returns false with one fixed reason code, and a
 * receipt is built only after every structural, correlation and consistency rule passes.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CodexWatchdog.Core;

/// <summary>
/// LCwd 返回 own Big Lobster entrypoint 的 metadata-only 公开验收契约。
/// </summary>
public static class CwdDiagnosticBoxProtocol
{
    public const string Version = "cwd.box.diagnostic.v1";
    public const string BoxId = "cwd-diagnostic";
    public const string RequestMessageType = "diagnostic_request";
    public const string ReceiptMessageType = "diagnostic_receipt";
    public const string UnverifiedAuthority = "unverified_codex_self_report";
    /// <summary>
    /// Limit in UTF-8 bytes (65,536), checked before any JSON parsing.
    /// </summary>
    public const int MaxBodyLength = 64 * 1024;

    /// <summary>
    /// Validates the whole package through the factory first, then reuses the field-level overload
    /// so both entry points apply the same correlation checks.
    /// </summary>
    public static CwdDiagnosticBoxRequest CreateRequest(CodexDiagnosticPackage package, string packageSha256)
    {
        CodexDiagnosticPackageFactory.Validate(package);
        return CreateRequest(package.PackageId, packageSha256, package.TargetId, package.ProblemId, package.RuleVersion, package.Attempt, package.RequiredEvidenceIds);
    }

    public static CwdDiagnosticBoxRequest CreateRequest(string packageId, string packageSha256, string targetId, string problemId, string ruleVersion, int attempt, IEnumerable<string> evidenceIds)
    {
        // Evidence ids are normalized before the other checks, so an empty, oversized, duplicate
        // or unsafe list throws from NormalizeIds first. The stored list is in ordinal order,
        // which IsValidRequest later requires.
        var normalizedEvidence = NormalizeIds(evidenceIds, false);
        // Attempt must lie in 1..100, so 0 and 101 are both rejected, matching the range
        // IsValidRequest enforces.
        if (!CodexDiagnosticPackageFactory.IsSafeId(packageId) || !IsSha256(packageSha256) || !CodexDiagnosticPackageFactory.IsSafeId(targetId)
            || !CodexDiagnosticPackageFactory.IsSafeId(problemId) || !CodexDiagnosticPackageFactory.IsSafeId(ruleVersion)
            || attempt is < 1 or > 100)
        {
            throw new ArgumentException("LCwd diagnostic request correlation is invalid.");
        }
        return new CwdDiagnosticBoxRequest
        {
            PackageId = packageId,
            PackageSha256 = packageSha256,
            TargetId = targetId,
            ProblemId = problemId,
            RuleVersion = ruleVersion,
            Attempt = attempt,
            EvidenceIds = normalizedEvidence
        };
    }

    public static string SerializeRequest(CwdDiagnosticBoxRequest request)
    {
        if (!IsValidRequest(request)) throw new ArgumentException("LCwd diagnostic request is invalid.", nameof(request));
        // The naming policy writes the request's property names in lower snake case, nested under
        // one cwd_box property.
        return JsonSerializer.Serialize(new { cwd_box = request }, JsonOptions);
    }

    public static string SerializeReceiptSelector(CwdDiagnosticBoxRequest request)
    {
        if (!IsValidRequest(request)) throw new ArgumentException("LCwd diagnostic request is invalid.", nameof(request));
        // Describes the receipt expected back: the request's correlation fields with the receipt
        // message type and metadata_only set, but none of the decision or result fields a real
        // receipt carries.
        return JsonSerializer.Serialize(new
        {
            cwd_box = new
            {
                protocol_version = Version,
                box_id = BoxId,
                message_type = ReceiptMessageType,
                package_protocol_version = request.PackageProtocolVersion,
                package_id = request.PackageId,
                package_sha256 = request.PackageSha256,
                target_id = request.TargetId,
                problem_id = request.ProblemId,
                rule_version = request.RuleVersion,
                attempt = request.Attempt,
                evidence_refs = request.EvidenceIds,
                metadata_only = true
            }
        }, JsonOptions);
    }

    public static bool TryParseReceipt(string? body, CwdDiagnosticBoxRequest expected, out CwdDiagnosticBoxReceipt? receipt, out string reason)
    {
        receipt = null;
        reason = string.Empty;
        if (!IsValidRequest(expected)) { reason = "cwd_diagnostic_expected_request_invalid"; return false; }
        if (string.IsNullOrWhiteSpace(body)) { reason = "cwd_diagnostic_body_invalid"; return false; }
        // Counting UTF-8 bytes rather than characters means a body of 40,000 three-byte characters
        // (120,000 bytes) is rejected.
        if (System.Text.Encoding.UTF8.GetByteCount(body) > MaxBodyLength) { reason = "cwd_diagnostic_body_too_large"; return false; }
        try
        {
            // Malformed JSON throws JsonException, which the catch below turns into
            // cwd_diagnostic_json_invalid.
            using var document = JsonDocument.Parse(body);
            var container = UnwrapOfficialEnvelope(document.RootElement);
            // The container, whether the root or an unwrapped data object, must hold exactly one
            // property, cwd_box, whose value is an object. The default element returned for an
            // unrecognized envelope fails the Object test here.
            if (container.ValueKind != JsonValueKind.Object || container.EnumerateObject().Count() != 1
                || !container.TryGetProperty("cwd_box", out var root) || root.ValueKind != JsonValueKind.Object)
            {
                reason = "cwd_diagnostic_envelope_invalid";
                return false;
            }
            // Together these tests demand each of the 28 allowed names exactly once. An unknown
            // name fails the first test. A repeated name with one name missing gives 27 distinct
            // names. A repeated name with all names present gives 29 in total.
            if (root.EnumerateObject().Any(property => !AllowedProperties.Contains(property.Name))
                || root.EnumerateObject().Select(property => property.Name).Distinct(StringComparer.Ordinal).Count() != AllowedProperties.Count
                || root.EnumerateObject().Count() != AllowedProperties.Count)
            {
                reason = "cwd_diagnostic_property_invalid"; return false;
            }
            if (!MatchesString(root, "protocol_version", Version) || !MatchesString(root, "box_id", BoxId) || !MatchesString(root, "message_type", ReceiptMessageType)
                || !MatchesString(root, "package_protocol_version", "cwd.diagnostic.package.v2"))
            { reason = "cwd_diagnostic_protocol_mismatch"; return false; }
            if (!MatchesString(root, "package_id", expected.PackageId)) { reason = "cwd_diagnostic_package_mismatch"; return false; }
            if (!MatchesString(root, "package_sha256", expected.PackageSha256)) { reason = "cwd_diagnostic_package_hash_mismatch"; return false; }
            // Any difference in target, problem, rule version or attempt gives one shared reason.
            // A non-integer attempt such as 1.5 also fails here, through TryGetInt.
            if (!MatchesString(root, "target_id", expected.TargetId) || !MatchesString(root, "problem_id", expected.ProblemId)
                || !MatchesString(root, "rule_version", expected.RuleVersion) || !TryGetInt(root, "attempt", out var attempt) || attempt != expected.Attempt)
            { reason = "cwd_diagnostic_correlation_mismatch"; return false; }
            // The decision text must be one of the four known values, and corrected_problem_id
            // must be a string even when it is empty.
            if (!TryGetString(root, "decision", out var decisionText) || !TryParseDecision(decisionText, out var decision)
                || !TryGetString(root, "corrected_problem_id", out var correctedProblemId) || !TryGetString(root, "reason_code", out var reasonCode)
                || !CodexDiagnosticPackageFactory.IsSafeId(reasonCode))
            { reason = "cwd_diagnostic_decision_invalid"; return false; }
            var corrected = decision == CodexDiagnosticDecision.Corrected;
            // A corrected problem id is present exactly when the decision is corrected. It must
            // then be a safe id that differs from the request's problem id, so correcting to the
            // same id is rejected.
            if (corrected != !string.IsNullOrEmpty(correctedProblemId) || (corrected && (!CodexDiagnosticPackageFactory.IsSafeId(correctedProblemId) || string.Equals(correctedProblemId, expected.ProblemId, StringComparison.Ordinal))))
            { reason = "cwd_diagnostic_correction_invalid"; return false; }
            // Each list may be empty but must hold unique safe strings. TryGetIds returns them
            // sorted so they compare directly with the sorted expected ids.
            if (!TryGetIds(root, "evidence_refs", true, out var evidence) || !TryGetIds(root, "cause_ids", true, out var causes)
                || !TryGetIds(root, "action_ids", true, out var actions) || !TryGetIds(root, "verification_request_ids", true, out var verifications))
            { reason = "cwd_diagnostic_identifier_invalid"; return false; }
            var expectedEvidence = expected.EvidenceIds.OrderBy(value => value, StringComparer.Ordinal).ToArray();
            // Example: with expected evidence [e1, e2], a confirmed receipt listing only [e2]
            // fails. An insufficient_evidence receipt may list [e2] or nothing, but never an id
            // outside the request.
            var evidenceRequired = decision != CodexDiagnosticDecision.InsufficientEvidence;
            if (evidence.Any(id => !expectedEvidence.Contains(id, StringComparer.Ordinal))
                || (evidenceRequired && !evidence.SequenceEqual(expectedEvidence, StringComparer.Ordinal)))
            { reason = "cwd_diagnostic_evidence_mismatch"; return false; }
            if (!TryGetBoolean(root, "change_attempted", out var changeAttempted) || !TryGetBoolean(root, "backup_available", out var backupAvailable)
                || !TryGetBoolean(root, "rollback_available", out var rollbackAvailable) || !TryGetBoolean(root, "needs_owner_confirmation", out var confirmationRequired)
                || !TryGetString(root, "reported_result", out var reportedResultText) || !TryParseReportedResult(reportedResultText, out var reportedResult))
            { reason = "cwd_diagnostic_result_invalid"; return false; }
            // Exactly one of next_step_code and stop_reason_code must be non-empty. Both empty or
            // both set is rejected.
            if (!TryGetString(root, "next_step_code", out var nextStepCode) || !TryGetString(root, "stop_reason_code", out var stopReasonCode)
                || !IsOptionalSafeId(nextStepCode) || !IsOptionalSafeId(stopReasonCode) || string.IsNullOrEmpty(nextStepCode) == string.IsNullOrEmpty(stopReasonCode))
            { reason = "cwd_diagnostic_next_step_invalid"; return false; }
            // Rejected and insufficient_evidence decisions may report neither causes nor a change.
            // Action ids appear exactly when a change was attempted. Backup or rollback flags need
            // an attempted change. A change_reported result needs both an attempt and at least one
            // verification request id.
            var noCauseDecision = decision is CodexDiagnosticDecision.Rejected or CodexDiagnosticDecision.InsufficientEvidence;
            if ((noCauseDecision && changeAttempted)
                || (noCauseDecision && causes.Count > 0)
                || (changeAttempted != actions.Count > 0)
                || (!changeAttempted && (backupAvailable || rollbackAvailable))
                || (reportedResult == CodexReportedDiagnosticResult.ChangeReported && (!changeAttempted || verifications.Count == 0))
                || (!changeAttempted && reportedResult == CodexReportedDiagnosticResult.ChangeReported))
            { reason = "cwd_diagnostic_change_invalid"; return false; }
            // needs_owner_confirmation must be true exactly when the result is
            // stopped_for_confirmation.
            if ((reportedResult == CodexReportedDiagnosticResult.StoppedForConfirmation) != confirmationRequired)
            { reason = "cwd_diagnostic_confirmation_invalid"; return false; }
            // The receipt must declare itself metadata-only, method-compliant, on the fixed method
            // version, and labelled with UnverifiedAuthority.
            if (!TryGetBoolean(root, "metadata_only", out var metadataOnly) || !metadataOnly || !MatchesString(root, "method_version", "cwd.big-lobster.v1")
                || !TryGetBoolean(root, "method_compliant", out var methodCompliant) || !methodCompliant || !MatchesString(root, "verification_authority", UnverifiedAuthority))
            { reason = "cwd_diagnostic_boundary_invalid"; return false; }

            // Correlation fields are copied from the expected request, which the checks above
            // proved equal to the body's values.
            receipt = new CwdDiagnosticBoxReceipt
            {
                PackageId = expected.PackageId,
                PackageSha256 = expected.PackageSha256,
                TargetId = expected.TargetId,
                ProblemId = expected.ProblemId,
                RuleVersion = expected.RuleVersion,
                Attempt = attempt,
                Decision = decision,
                CorrectedProblemId = correctedProblemId,
                ReasonCode = reasonCode,
                EvidenceRefs = evidence,
                CauseIds = causes,
                ActionIds = actions,
                ChangeAttempted = changeAttempted,
                BackupAvailable = backupAvailable,
                RollbackAvailable = rollbackAvailable,
                VerificationRequestIds = verifications,
                ReportedResult = reportedResult,
                NextStepCode = nextStepCode,
                StopReasonCode = stopReasonCode,
                NeedsOwnerConfirmation = confirmationRequired
            };
            return true;
        }
        catch (JsonException)
        {
            reason = "cwd_diagnostic_json_invalid";
            return false;
        }
    }

    /// <summary>
    /// Accepts either a wrapper of exactly ok:true and an object data, returning data, or a root
    /// whose only property is cwd_box. Anything else yields the default element, which the caller
    /// rejects.
    /// </summary>
    private static JsonElement UnwrapOfficialEnvelope(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object) return default;
        var names = root.EnumerateObject().Select(property => property.Name).ToArray();
        if (names.Length == 2 && names.Contains("ok", StringComparer.Ordinal) && names.Contains("data", StringComparer.Ordinal)
            && root.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True
            && root.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Object)
            return data;
        return names is [ "cwd_box" ] ? root : default;
    }

    /// <summary>
    /// Accepts exactly 64 hex digits in either case. Receipt matching against the request's hash is
    /// ordinal, so its case must match.
    /// </summary>
    private static bool IsSha256(string? value) => value is { Length: 64 } && value.All(Uri.IsHexDigit);

    private static bool IsValidRequest(CwdDiagnosticBoxRequest? request)
    {
        // Re-checks every fixed protocol field and correlation value, so a request built or
        // altered outside CreateRequest is still caught before use.
        if (request is null || !string.Equals(request.ProtocolVersion, Version, StringComparison.Ordinal)
            || !string.Equals(request.BoxId, BoxId, StringComparison.Ordinal)
            || !string.Equals(request.MessageType, RequestMessageType, StringComparison.Ordinal)
            || !string.Equals(request.PackageProtocolVersion, "cwd.diagnostic.package.v2", StringComparison.Ordinal)
            || !CodexDiagnosticPackageFactory.IsSafeId(request.PackageId) || !IsSha256(request.PackageSha256)
            || !CodexDiagnosticPackageFactory.IsSafeId(request.TargetId) || !CodexDiagnosticPackageFactory.IsSafeId(request.ProblemId)
            || !CodexDiagnosticPackageFactory.IsSafeId(request.RuleVersion) || request.Attempt is < 1 or > 100 || !request.MetadataOnly)
            return false;
        try
        {
            // The ids must already be sorted and unique: [b, a] normalizes to [a, b] and fails the
            // sequence comparison. A null list throws ArgumentNullException, which the
            // ArgumentException catch also turns into false.
            var normalized = NormalizeIds(request.EvidenceIds, false);
            return request.EvidenceIds.SequenceEqual(normalized, StringComparer.Ordinal);
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// Sorts ordinally, then requires a count within the factory maximum, only safe ids, and no
    /// duplicates. Emptiness is allowed only when the flag says so. It throws on the first breach
    /// instead of returning a flag.
    /// </summary>
    private static IReadOnlyList<string> NormalizeIds(IEnumerable<string> values, bool allowEmpty)
    {
        if (values is null) throw new ArgumentNullException(nameof(values));
        var ids = values.OrderBy(value => value, StringComparer.Ordinal).ToArray();
        if ((!allowEmpty && ids.Length == 0) || ids.Length > CodexDiagnosticPackageFactory.MaxItems || ids.Any(id => !CodexDiagnosticPackageFactory.IsSafeId(id))
            || ids.Distinct(StringComparer.Ordinal).Count() != ids.Length)
            throw new ArgumentException("LCwd diagnostic identifiers are invalid.", nameof(values));
        return Array.AsReadOnly(ids);
    }

    private static bool TryGetIds(JsonElement element, string name, bool allowEmpty, out IReadOnlyList<string> ids)
    {
        ids = Array.Empty<string>();
        // The array length is capped before iterating, so an oversized list is rejected without
        // reading its items.
        if (!element.TryGetProperty(name, out var list) || list.ValueKind != JsonValueKind.Array || list.GetArrayLength() > CodexDiagnosticPackageFactory.MaxItems) return false;
        var values = new List<string>();
        foreach (var item in list.EnumerateArray())
        {
            // A non-string item, an unsafe id or a repeat of an earlier id rejects the whole list.
            if (item.ValueKind != JsonValueKind.String || item.GetString() is not { } value
                || !CodexDiagnosticPackageFactory.IsSafeId(value) || values.Contains(value, StringComparer.Ordinal)) return false;
            values.Add(value);
        }
        if (!allowEmpty && values.Count == 0) return false;
        // Sorting ordinally makes the result comparable with normalized request ids regardless of
        // the order the sender used.
        values.Sort(StringComparer.Ordinal);
        ids = values.AsReadOnly();
        return true;
    }

    private static bool TryParseDecision(string? value, out CodexDiagnosticDecision decision)
    {
        // Unknown text still assigns Confirmed, so callers must trust only the return value, not
        // the out value, when it is false.
        decision = value switch
        {
            "confirmed" => CodexDiagnosticDecision.Confirmed,
            "corrected" => CodexDiagnosticDecision.Corrected,
            "rejected" => CodexDiagnosticDecision.Rejected,
            "insufficient_evidence" => CodexDiagnosticDecision.InsufficientEvidence,
            _ => CodexDiagnosticDecision.Confirmed
        };
        return value is "confirmed" or "corrected" or "rejected" or "insufficient_evidence";
    }

    private static bool TryParseReportedResult(string? value, out CodexReportedDiagnosticResult result)
    {
        // As with decisions, unknown text leaves NoChangeRequired in the out value while returning
        // false.
        result = value switch
        {
            "no_change_required" => CodexReportedDiagnosticResult.NoChangeRequired,
            "change_reported" => CodexReportedDiagnosticResult.ChangeReported,
            "unable_to_resolve" => CodexReportedDiagnosticResult.UnableToResolve,
            "needs_more_evidence" => CodexReportedDiagnosticResult.NeedsMoreEvidence,
            "stopped_for_confirmation" => CodexReportedDiagnosticResult.StoppedForConfirmation,
            "unknown" => CodexReportedDiagnosticResult.Unknown,
            _ => CodexReportedDiagnosticResult.NoChangeRequired
        };
        return value is "no_change_required" or "change_reported" or "unable_to_resolve"
            or "needs_more_evidence" or "stopped_for_confirmation" or "unknown";
    }

    private static bool MatchesString(JsonElement element, string name, string expected) =>
        TryGetString(element, name, out var actual) && string.Equals(actual, expected, StringComparison.Ordinal);

    private static bool TryGetString(JsonElement element, string name, out string value)
    {
        value = string.Empty;
        // Only JSON strings qualify; a number or null under the name fails.
        if (!element.TryGetProperty(name, out var item) || item.ValueKind != JsonValueKind.String) return false;
        value = item.GetString() ?? string.Empty;
        // Strings longer than 128 characters fail even though the out value is already set.
        return value.Length <= 128;
    }

    private static bool TryGetBoolean(JsonElement element, string name, out bool value)
    {
        value = false;
        // Only JSON true or false qualify, so the string "true" or the number 1 fails.
        return element.TryGetProperty(name, out var item) && item.ValueKind is JsonValueKind.True or JsonValueKind.False && (value = item.GetBoolean()) is var _;
    }

    private static bool TryGetInt(JsonElement element, string name, out int value)
    {
        value = 0;
        // TryGetInt32 fails for fractions or values outside the Int32 range.
        return element.TryGetProperty(name, out var item) && item.ValueKind == JsonValueKind.Number && item.TryGetInt32(out value);
    }

    /// <summary>
    /// Empty is accepted, so the caller's exactly-one rule for next-step and stop-reason codes
    /// decides which may be blank.
    /// </summary>
    private static bool IsOptionalSafeId(string? value) => string.IsNullOrEmpty(value) || CodexDiagnosticPackageFactory.IsSafeId(value);
    /// <summary>
    /// Ordinal set of the 28 receipt property names. Its count drives the exact-property check in
    /// TryParseReceipt.
    /// </summary>
    private static readonly HashSet<string> AllowedProperties = new(StringComparer.Ordinal)
    {
        "protocol_version", "box_id", "message_type", "package_protocol_version", "package_id", "package_sha256", "target_id",
        "problem_id", "rule_version", "attempt", "decision", "corrected_problem_id", "reason_code", "evidence_refs", "cause_ids",
        "action_ids", "change_attempted", "backup_available", "rollback_available", "verification_request_ids", "reported_result",
        "next_step_code", "stop_reason_code", "needs_owner_confirmation", "metadata_only", "method_version", "method_compliant", "verification_authority"
    };
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
}
