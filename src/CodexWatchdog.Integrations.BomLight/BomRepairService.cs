/*
 * Sends treatment and recovery requests through BomLightClient and turns each HTTP reply into a
 * BomRepairSendResult or BomRepairReceiveResult with a short error code. Each send path builds its
 * request and runs a guard that throws before any network call if the flags or CWd box fields
 * break that path's contract; only then does it post the request. The owner-approved paths first
 * rehash the package file and stop if it no longer matches the approved SHA-256. They count as
 * dispatched only when the reply reports an executed action with decision "sent". The receive path
 * parses the reply through CwdTreatmentBoxProtocol and relabels one known waiting reply as
 * pending.
 */
using System.Text;
using System.Text.Json;
using CodexWatchdog.Core;

namespace CodexWatchdog.Integrations.BomLight;

public sealed class BomRepairService
{
    /// <summary>
    /// Set once by the constructor and used by every send and receive method.
    /// </summary>
    private readonly BomLightClient _client;

    public BomRepairService(BomLightClient client)
    {
        _client = client;
    }

    /// <summary>
    /// Delegates with round id "001", so calls without a round always address the first round.
    /// </summary>
    public async Task<BomRepairSendResult> SendDryRunAsync(string packagePath, DateOnly date, CancellationToken cancellationToken) =>
        await SendDryRunAsync(packagePath, date, "001", cancellationToken);

    /// <summary>
    /// Delegates with empty finding and recommended method lists, so this dry-run request carries
    /// no finding or method ids.
    /// </summary>
    public async Task<BomRepairSendResult> SendDryRunAsync(string packagePath, DateOnly date, string roundId, CancellationToken cancellationToken = default) =>
        await SendDryRunAsync(packagePath, date, roundId, Array.Empty<string>(), Array.Empty<string>(), cancellationToken);

    public async Task<BomRepairSendResult> SendDryRunAsync(
        string packagePath,
        DateOnly date,
        string roundId,
        IReadOnlyList<string> findingIds,
        IReadOnlyList<string> recommendedMethodIds,
        CancellationToken cancellationToken)
    {
        // The target id depends only on the date, so calls on the same date with different round
        // ids address the same target.
        var targetId = BomRepairTargetPolicy.BuildTargetId(date);
        var request = BomCodexSendRequest.Create(targetId, packagePath, roundId, findingIds, recommendedMethodIds);
        // The guard runs before the network call, so a request with an execute or approval flag
        // set throws InvalidOperationException instead of being sent.
        EnsureDryRunOnly(request);

        var response = await _client.SendCodexDryRunAsync(request, cancellationToken);
        // Any 2xx status counts as accepted: 204 is accepted, while 302 or 0 is not. The body is
        // not inspected on this path.
        var accepted = response.StatusCode is >= 200 and < 300;
        return new BomRepairSendResult(
            accepted,
            response.StatusCode,
            accepted ? "" : "bom_send_http_failed",
            request);
    }

    public async Task<BomRepairReceiveResult> ReceiveAsync(DateOnly date, string roundId, CancellationToken cancellationToken = default)
    {
        var targetId = BomRepairTargetPolicy.BuildTargetId(date);
        var request = BomCodexReceiveRequest.Create(targetId, roundId);
        var response = await _client.ReceiveCodexAsync(request, cancellationToken);
        // A non-2xx status stops here with a null result, so the body is parsed only for
        // successful replies.
        if (response.StatusCode is < 200 or >= 300)
        {
            return new BomRepairReceiveResult(false, response.StatusCode, "bom_receive_http_failed", null, request);
        }

        // TryParseResult checks the body against this target and round, and its error output
        // becomes the result's error code.
        var parsed = CwdTreatmentBoxProtocol.TryParseResult(response.Body, targetId, roundId, out var result, out var error);
        // A reply that failed parsing but matches the exact waiting pair is relabelled as pending.
        // Callers can then tell a result not yet produced from a malformed one, and Success stays
        // false either way.
        if (!parsed && IsPendingReceive(response.Body))
        {
            error = "cwd_box_result_pending";
        }

        return new BomRepairReceiveResult(parsed, response.StatusCode, error, result, request);
    }

    public async Task<BomRepairSendResult> SendOwnerApprovedTreatmentAsync(
        string packagePath,
        string expectedPackageSha256,
        DateOnly date,
        string roundId,
        IReadOnlyList<string> findingIds,
        IReadOnlyList<string> recommendedMethodIds,
        CwdTreatmentBoxContext context,
        CancellationToken cancellationToken)
    {
        // Hashing before the request is built means any byte change since approval throws. The
        // comparison ignores case because ToHexString yields uppercase, so a lowercase expected
        // hash such as "ab12…" still matches "AB12…".
        var actualSha = HashPackage(packagePath);
        if (!string.Equals(actualSha, expectedPackageSha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("The treatment package changed after owner approval.");
        }

        var targetId = BomRepairTargetPolicy.BuildTargetId(date);
        // The request carries the hash just computed rather than the caller's string, so the value
        // sent matches the bytes that were checked.
        var request = BomCodexSendRequest.CreateOwnerApprovedTreatment(
            targetId,
            packagePath,
            actualSha,
            roundId,
            findingIds,
            recommendedMethodIds,
            context);
        // Throws unless all three approval flags are set, the box is metadata-only, Attempt lies
        // in 1..MaxAutomaticRounds inclusive, and the finding, method, situation and evidence
        // lists are all non-empty.
        EnsureOwnerApprovedTreatment(request);

        var response = await _client.SendCodexDryRunAsync(request, cancellationToken);
        if (response.StatusCode is < 200 or >= 300)
        {
            return new BomRepairSendResult(false, response.StatusCode, "bom_send_http_failed", request, PackageSha256: actualSha);
        }

        // A 2xx status alone is not success here; the body must also parse into a decision and an
        // action_executed flag.
        if (!TryParseDispatch(response.Body, out var decision, out var actionExecuted))
        {
            return new BomRepairSendResult(false, response.StatusCode, "bom_send_response_invalid", request, PackageSha256: actualSha);
        }

        // Both conditions are needed. Any other decision, or decision "sent" with action_executed
        // false, yields bom_send_not_executed, and the parsed values are still reported.
        var dispatched = actionExecuted && string.Equals(decision, "sent", StringComparison.Ordinal);
        return new BomRepairSendResult(
            dispatched,
            response.StatusCode,
            dispatched ? "" : "bom_send_not_executed",
            request,
            actionExecuted,
            decision,
            actualSha);
    }

    /// <summary>
    /// Unlike the treatment path, the target id comes from the caller rather than from a date, and
    /// no finding or method ids are sent.
    /// </summary>
    public async Task<BomRepairSendResult> SendOwnerApprovedRecoveryAsync(
        string targetId,
        string packagePath,
        string expectedPackageSha256,
        string roundId,
        CancellationToken cancellationToken)
    {
        var actualSha = HashPackage(packagePath);
        if (!string.Equals(actualSha, expectedPackageSha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("The recovery package changed after owner approval.");
        }

        var request = BomCodexSendRequest.CreateOwnerApprovedRecovery(targetId, packagePath, actualSha, roundId);
        // Throws unless all three approval flags are set, the box is metadata-only, and the
        // message type and control action are exactly conversation_recovery_request and
        // stop_then_continue.
        EnsureOwnerApprovedRecovery(request);

        var response = await _client.SendCodexDryRunAsync(request, cancellationToken);
        if (response.StatusCode is < 200 or >= 300)
        {
            return new BomRepairSendResult(false, response.StatusCode, "bom_recovery_send_http_failed", request, PackageSha256: actualSha);
        }

        if (!TryParseDispatch(response.Body, out var decision, out var actionExecuted))
        {
            return new BomRepairSendResult(false, response.StatusCode, "bom_recovery_send_response_invalid", request, PackageSha256: actualSha);
        }

        // Same dispatch rule as the treatment path, reported under the bom_recovery_ error codes.
        var dispatched = actionExecuted && string.Equals(decision, "sent", StringComparison.Ordinal);
        return new BomRepairSendResult(
            dispatched,
            response.StatusCode,
            dispatched ? "" : "bom_recovery_send_not_executed",
            request,
            actionExecuted,
            decision,
            actualSha);
    }

    /// <summary>
    /// Throws unless the request is a pure dry run: no execute or owner approval flag, and a
    /// metadata-only box whose message type is treatment_request.
    /// </summary>
    private static void EnsureDryRunOnly(BomCodexSendRequest request)
    {
        if (request.Execute || request.OwnerConfirmed || request.OneTimeOwnerApproved)
        {
            throw new InvalidOperationException("BoM repair sends must remain dry-run unless a guarded repair mode is added.");
        }

        if (!request.CwdBox.MetadataOnly || !string.Equals(request.CwdBox.MessageType, "treatment_request", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("BoM repair sends require the metadata-only CWd treatment box contract.");
        }
    }

    private static void EnsureOwnerApprovedTreatment(BomCodexSendRequest request)
    {
        if (!request.Execute
            || !request.OwnerConfirmed
            || !request.OneTimeOwnerApproved
            || !request.CwdBox.MetadataOnly
            || request.CwdBox.Attempt is < 1 or > TreatmentLoopLimits.MaxAutomaticRounds
            || request.CwdBox.FindingIds.Count == 0
            || request.CwdBox.RecommendedMethodIds.Count == 0
            || request.CwdBox.SituationIds.Count == 0
            || request.CwdBox.EvidenceIds.Count == 0)
        {
            throw new InvalidOperationException("Owner-approved treatment request failed the bounded safety contract.");
        }
    }

    private static void EnsureOwnerApprovedRecovery(BomCodexSendRequest request)
    {
        if (!request.Execute
            || !request.OwnerConfirmed
            || !request.OneTimeOwnerApproved
            || !request.CwdBox.MetadataOnly
            || !string.Equals(request.CwdBox.MessageType, "conversation_recovery_request", StringComparison.Ordinal)
            || !string.Equals(request.CwdBox.ControlAction, "stop_then_continue", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("Owner-approved recovery request failed the safety contract.");
        }
    }

    /// <summary>
    /// Returns the file's SHA-256 as 64 uppercase hex characters. A missing file throws
    /// FileNotFoundException rather than yielding a hash that could never match.
    /// </summary>
    private static string HashPackage(string path)
    {
        if (!File.Exists(path))
        {
            throw new FileNotFoundException("The owner-approved treatment package does not exist.", path);
        }

        using var stream = File.OpenRead(path);
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream));
    }

    private static bool TryParseDispatch(string body, out string decision, out bool actionExecuted)
    {
        // The outputs are reset first, so every false return leaves decision empty and
        // actionExecuted false.
        decision = "";
        actionExecuted = false;
        // The cap counts UTF-8 bytes, not characters: 40,000 two-byte characters make 80,000 bytes
        // and are rejected before parsing.
        if (string.IsNullOrWhiteSpace(body) || Encoding.UTF8.GetByteCount(body) > 65536)
        {
            return false;
        }

        try
        {
            using var document = JsonDocument.Parse(body);
            var root = UnwrapData(document.RootElement);
            // action_executed must be a JSON boolean; a string such as "true" fails the whole
            // parse.
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("decision", out var decisionElement)
                || decisionElement.ValueKind != JsonValueKind.String
                || !root.TryGetProperty("action_executed", out var executedElement)
                || executedElement.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            {
                return false;
            }

            decision = decisionElement.GetString() ?? "";
            actionExecuted = executedElement.GetBoolean();
            // Even with both fields present, the parse succeeds only if
            // CwdTreatmentBoxProtocol.IsValidCorrelationId accepts the decision text.
            return CwdTreatmentBoxProtocol.IsValidCorrelationId(decision);
        }
        catch (JsonException)
        {
            // Malformed JSON is reported as a failed parse rather than thrown.
            return false;
        }
    }

    private static bool IsPendingReceive(string body)
    {
        // Same 64 KiB cap as the dispatch parser.
        if (string.IsNullOrWhiteSpace(body) || Encoding.UTF8.GetByteCount(body) > CwdTreatmentBoxProtocol.MaxBodyLength)
        {
            return false;
        }

        try
        {
            using var document = JsonDocument.Parse(body);
            var root = UnwrapData(document.RootElement);
            // Counts as pending only when decision is exactly waiting_for_outbox and reason is
            // exactly codex_outbox_artifacts_not_found, both compared ordinally. Any other reply
            // keeps the parser's own error.
            return root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty("decision", out var decisionElement)
                && decisionElement.ValueKind == JsonValueKind.String
                && string.Equals(decisionElement.GetString(), "waiting_for_outbox", StringComparison.Ordinal)
                && root.TryGetProperty("reason", out var reasonElement)
                && reasonElement.ValueKind == JsonValueKind.String
                && string.Equals(reasonElement.GetString(), "codex_outbox_artifacts_not_found", StringComparison.Ordinal);
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Accepts both bare and enveloped replies: {"data":{...}} yields the inner object, while a
    /// root without data, or with a non-object data value, is returned unchanged.
    /// </summary>
    private static JsonElement UnwrapData(JsonElement root) =>
        root.ValueKind == JsonValueKind.Object
            && root.TryGetProperty("data", out var dataElement)
            && dataElement.ValueKind == JsonValueKind.Object
                ? dataElement
                : root;
}
