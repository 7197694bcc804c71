/*
 * Checks a diagnostic target against the transport and, once it is accepted, posts a diagnostic
 * package reference and polls for a receipt. ResolveTargetAsync accepts a target only if every
 * field matches fixed expected values and its observed time is recent. DispatchAsync and
 * ReceiveAsync take that target back and re-run the same checks through IsTrustedTargetAndRequest,
 * so a target older than ten minutes must be resolved again. JSON bodies may be wrapped in an
 * ok/data envelope, and malformed JSON becomes a reason code rather than an exception.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;
using CodexWatchdog.Core;

namespace CodexWatchdog.Integrations.BomLight;

public sealed class BomCodexDiagnosticChannel : ICodexDiagnosticChannel
{
    /// <summary>
    /// These paths go to the transport as given: targets is fetched with GET, while send and
    /// receive are posted as JSON.
    /// </summary>
    public const string TargetsPath = "/api/services/codex/targets";
    public const string SendPath = "/api/services/codex/send";
    public const string ReceivePath = "/api/services/codex/receive";

    private readonly IBomLightTransport _transport;
    private readonly TimeProvider _timeProvider;

    /// <summary>
    /// A null time provider falls back to the system clock, and a fixed clock can be passed in to
    /// drive the freshness window.
    /// </summary>
    public BomCodexDiagnosticChannel(IBomLightTransport transport, TimeProvider? timeProvider = null)
    {
        _transport = transport ?? throw new ArgumentNullException(nameof(transport));
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    public async Task<CodexDiagnosticRouteResolution> ResolveTargetAsync(string targetId, CancellationToken cancellationToken)
    {
        // The id is checked before any request, so an invalid id never reaches the transport.
        if (!CodexDiagnosticPackageFactory.IsSafeId(targetId))
        {
            return Unavailable("cwd_diagnostic_target_id_invalid");
        }

        var response = await _transport.GetAsync(TargetsPath, cancellationToken);
        if (response.StatusCode is < 200 or >= 300)
        {
            return Unavailable("cwd_diagnostic_targets_unreachable");
        }

        // The size limit is counted in UTF-8 bytes rather than chars, so 65536 bytes is the
        // largest body that is parsed.
        if (string.IsNullOrWhiteSpace(response.Body) || Encoding.UTF8.GetByteCount(response.Body) > 65536)
        {
            return Unavailable("cwd_diagnostic_targets_invalid");
        }

        try
        {
            using var document = JsonDocument.Parse(response.Body);
            if (!TryUnwrap(document.RootElement, out var data) || !TryFindTarget(data, targetId, out var targetElement))
            {
                return Unavailable("cwd_diagnostic_target_missing");
            }

            // The entry's own target_id is compared again because TryFindTarget can match an
            // object-shaped list by property key alone.
            if (!TryGetString(targetElement, "target_id", out var rawTargetId) || !string.Equals(rawTargetId, targetId, StringComparison.Ordinal))
            {
                return Unavailable("cwd_diagnostic_target_id_mismatch");
            }

            if (!TryGetString(targetElement, "target_kind", out var targetKind) || !string.Equals(targetKind, "chatgpt_desktop_win", StringComparison.Ordinal))
            {
                return Unavailable("cwd_diagnostic_target_kind_invalid");
            }

            // Format "D" accepts only the 36-character hyphenated form, so the URI built from it
            // below has one exact shape.
            if (!TryGetString(targetElement, "thread_id", out var threadId) || !Guid.TryParseExact(threadId, "D", out _))
            {
                return Unavailable("cwd_diagnostic_target_thread_invalid");
            }

            if (!TryGetString(targetElement, "conversation_name", out var conversationName) || !string.Equals(conversationName, "CWd Diagnostics", StringComparison.Ordinal))
            {
                return Unavailable("cwd_diagnostic_target_name_invalid");
            }

            // Only this comparison ignores case, so a URI whose scheme or hex digits are in a
            // different case still matches.
            if (!TryGetString(targetElement, "desktop_uri", out var desktopUri) || !string.Equals(desktopUri, $"codex://threads/{threadId}", StringComparison.OrdinalIgnoreCase))
            {
                return Unavailable("cwd_diagnostic_target_uri_mismatch");
            }

            if (!TryGetString(targetElement, "diagnostic_box_id", out var diagnosticBoxId) || !string.Equals(diagnosticBoxId, "cwd-diagnostic", StringComparison.Ordinal))
            {
                return Unavailable("cwd_diagnostic_target_box_mismatch");
            }

            if (!TryGetBoolean(targetElement, "metadata_only", out var metadataOnly) || !metadataOnly)
            {
                return Unavailable("cwd_diagnostic_target_privacy_invalid");
            }

            if (!TryGetString(targetElement, "observed_at", out var observedAt) || !DateTimeOffset.TryParse(observedAt, out var observed))
            {
                return Unavailable("cwd_diagnostic_target_time_invalid");
            }

            var now = _timeProvider.GetUtcNow();
            // For example, with now at 12:00:00, an observed time of 11:50:30 is 9.5 minutes old
            // and passes, while 12:00:06 is 6 seconds ahead, over the 5-second tolerance, and is
            // rejected.
            if (observed > now + FutureTolerance || now - observed > MaximumTargetAge)
            {
                return Unavailable("cwd_diagnostic_target_stale");
            }

            // On success the reason is an empty string and the returned target keeps the parsed
            // DateTimeOffset.
            return new CodexDiagnosticRouteResolution(true, "", new CodexDiagnosticRouteTarget(
                rawTargetId, targetKind, threadId, conversationName, desktopUri, diagnosticBoxId, observed, metadataOnly));
        }
        catch (JsonException)
        {
            return Unavailable("cwd_diagnostic_targets_invalid");
        }
    }

    public async Task<CodexDiagnosticDispatchResult> DispatchAsync(
        CodexDiagnosticRouteTarget target,
        CodexDiagnosticArtifact artifact,
        CwdDiagnosticBoxRequest request,
        bool userInitiated,
        CancellationToken cancellationToken)
    {
        if (!userInitiated)
        {
            // A status of 0 marks a result rejected locally before any request was sent.
            return new CodexDiagnosticDispatchResult(false, false, 0, "cwd_diagnostic_user_confirmation_required");
        }

        // The metadata checks run first, so the package file is opened and hashed only when the
        // ids and hashes already agree.
        if (!IsValidCorrelation(target, artifact, request) || !await ArtifactMatchesAsync(artifact, cancellationToken))
        {
            return new CodexDiagnosticDispatchResult(false, false, 0, "cwd_diagnostic_dispatch_invalid");
        }

        // Only the package path and its hash are sent, with the consent and visibility flags fixed
        // to these values.
        var envelope = new
        {
            target_id = target.TargetId,
            diagnostic_package_path = artifact.PackagePath,
            diagnostic_receipt_sha256 = artifact.ArtifactSha256,
            submit_mode = "visible",
            user_initiated = true,
            manual_consent = true,
            inline_text_disabled = true,
            request
        };
        var payload = JsonSerializer.Serialize(envelope, WatchdogJson.Options);
        var response = await _transport.PostJsonAsync(SendPath, payload, cancellationToken);
        var accepted = response.StatusCode is >= 200 and < 300;
        // Any 2xx status counts as accepted, and every other status keeps its code alongside the
        // failure reason.
        return new CodexDiagnosticDispatchResult(accepted, false, response.StatusCode, accepted ? "" : "cwd_diagnostic_send_http_failed");
    }

    public async Task<CodexDiagnosticReceiveResult> ReceiveAsync(
        CodexDiagnosticRouteTarget target,
        CwdDiagnosticBoxRequest request,
        CancellationToken cancellationToken)
    {
        if (!IsTrustedTargetAndRequest(target, request))
        {
            return new CodexDiagnosticReceiveResult(false, 0, "cwd_diagnostic_receive_invalid", "");
        }

        // The selector is cloned so that it no longer depends on selectorDocument while it is
        // serialized into the payload.
        using var selectorDocument = JsonDocument.Parse(CwdDiagnosticBoxProtocol.SerializeReceiptSelector(request));
        var selector = selectorDocument.RootElement.GetProperty("cwd_box").Clone();
        var payload = JsonSerializer.Serialize(new
        {
            target_id = target.TargetId,
            request_id = request.PackageId,
            include_remediation = false,
            cwd_box = selector
        }, WatchdogJson.Options);
        var response = await _transport.PostJsonAsync(ReceivePath, payload, cancellationToken);
        if (response.StatusCode is < 200 or >= 300)
        {
            return new CodexDiagnosticReceiveResult(false, response.StatusCode, "cwd_diagnostic_receive_http_failed", "");
        }

        // A 204, a blank body or the exact waiting reply all mean the receipt is not ready yet,
        // and they share one pending reason.
        if (response.StatusCode == (int)HttpStatusCode.NoContent || string.IsNullOrWhiteSpace(response.Body) || IsPendingResponse(response.Body))
        {
            return new CodexDiagnosticReceiveResult(true, response.StatusCode, "cwd_diagnostic_receipt_pending", "");
        }

        // Any other 2xx body is returned unparsed with an empty reason, and parsing it is left to
        // the caller.
        return new CodexDiagnosticReceiveResult(false, response.StatusCode, "", response.Body);
    }

    private static bool IsPendingResponse(string body)
    {
        if (Encoding.UTF8.GetByteCount(body) > CwdDiagnosticBoxProtocol.MaxBodyLength)
        {
            return false;
        }

        try
        {
            using var document = JsonDocument.Parse(body);
            if (!TryUnwrap(document.RootElement, out var data))
            {
                return false;
            }

            // The reply must have exactly these two properties, so one extra field such as
            // "detail" makes it a non-pending body.
            var names = data.EnumerateObject().Select(property => property.Name).ToArray();
            return names.Length == 2 &&
                   names.Contains("decision", StringComparer.Ordinal) &&
                   names.Contains("reason", StringComparer.Ordinal) &&
                   TryGetString(data, "decision", out var decision) &&
                   string.Equals(decision, "waiting_for_outbox", StringComparison.Ordinal) &&
                   TryGetString(data, "reason", out var reason) &&
                   string.Equals(reason, "codex_outbox_artifacts_not_found", StringComparison.Ordinal);
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Both hashes must be 64 hex characters and the path must be fully qualified, so
    /// "C:\pkg\a.zip" passes and "pkg\a.zip" fails.
    /// </summary>
    private bool IsValidCorrelation(CodexDiagnosticRouteTarget target, CodexDiagnosticArtifact artifact, CwdDiagnosticBoxRequest request)
        => IsTrustedTargetAndRequest(target, request) &&
           string.Equals(artifact.PackageId, request.PackageId, StringComparison.Ordinal) &&
           string.Equals(artifact.PackageSha256, request.PackageSha256, StringComparison.Ordinal) &&
           IsSha256(artifact.PackageSha256) &&
           IsSha256(artifact.ArtifactSha256) &&
           Path.IsPathFullyQualified(artifact.PackagePath);

    /// <summary>
    /// These are the same conditions ResolveTargetAsync applies, checked again against the current
    /// clock at the time of each call.
    /// </summary>
    private bool IsTrustedTargetAndRequest(CodexDiagnosticRouteTarget target, CwdDiagnosticBoxRequest request)
    {
        var now = _timeProvider.GetUtcNow();
        return CodexDiagnosticPackageFactory.IsSafeId(target.TargetId) &&
               string.Equals(target.TargetId, request.TargetId, StringComparison.Ordinal) &&
               string.Equals(target.TargetKind, "chatgpt_desktop_win", StringComparison.Ordinal) &&
               Guid.TryParseExact(target.ThreadId, "D", out _) &&
               string.Equals(target.ConversationName, "CWd Diagnostics", StringComparison.Ordinal) &&
               string.Equals(target.DesktopUri, $"codex://threads/{target.ThreadId}", StringComparison.OrdinalIgnoreCase) &&
               string.Equals(target.DiagnosticBoxId, "cwd-diagnostic", StringComparison.Ordinal) &&
               target.MetadataOnly &&
               target.ObservedAt <= now + FutureTolerance &&
               now - target.ObservedAt <= MaximumTargetAge &&
               IsValidRequest(request);
    }

    private static async Task<bool> ArtifactMatchesAsync(CodexDiagnosticArtifact artifact, CancellationToken cancellationToken)
    {
        try
        {
            await using var stream = File.OpenRead(artifact.PackagePath);
            // Convert.ToHexString gives uppercase hex and the comparison is ordinal, so the
            // expected hash matches only in uppercase.
            var hash = Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken));
            return string.Equals(hash, artifact.ArtifactSha256, StringComparison.Ordinal);
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// SerializeRequest is used only for its validation, and its output is discarded; only
    /// ArgumentException is turned into false.
    /// </summary>
    private static bool IsValidRequest(CwdDiagnosticBoxRequest request)
    {
        try
        {
            _ = CwdDiagnosticBoxProtocol.SerializeRequest(request);
            return true;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    private static bool TryUnwrap(JsonElement root, out JsonElement data)
    {
        data = default;
        if (root.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        var names = root.EnumerateObject().Select(property => property.Name).ToArray();
        // Only an object whose two properties are exactly ok and data is treated as an envelope,
        // which then needs ok to be true and data to be an object. Any other object, such as
        // {"ok":true,"data":{},"x":1}, is returned whole as the data.
        if (names.Length == 2 && names.Contains("ok", StringComparer.Ordinal) && names.Contains("data", StringComparer.Ordinal))
        {
            return root.TryGetProperty("ok", out var ok) &&
                   ok.ValueKind == JsonValueKind.True &&
                   root.TryGetProperty("data", out data) &&
                   data.ValueKind == JsonValueKind.Object;
        }

        data = root;
        return true;
    }

    private static bool TryFindTarget(JsonElement root, string targetId, out JsonElement target)
    {
        target = default;
        if (!root.TryGetProperty("targets", out var targets))
        {
            return false;
        }

        // The list may be an object keyed by target id or an array of entries; in an array the
        // first entry with a matching target_id is used.
        if (targets.ValueKind == JsonValueKind.Object && targets.TryGetProperty(targetId, out target))
        {
            return true;
        }

        if (targets.ValueKind != JsonValueKind.Array)
        {
            return false;
        }

        foreach (var item in targets.EnumerateArray())
        {
            if (TryGetString(item, "target_id", out var rawTargetId) && string.Equals(rawTargetId, targetId, StringComparison.Ordinal))
            {
                target = item;
                return true;
            }
        }

        return false;
    }

    private static bool TryGetString(JsonElement element, string name, out string value)
    {
        value = "";
        if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(name, out var property) || property.ValueKind != JsonValueKind.String)
        {
            return false;
        }

        value = property.GetString() ?? "";
        // A value must be 1 to 256 characters with no control characters, so an empty string, a
        // string of 257 characters or a string with a newline all fail.
        return value.Length is > 0 and <= 256 && !value.Any(char.IsControl);
    }

    private static bool TryGetBoolean(JsonElement element, string name, out bool value)
    {
        value = false;
        // Only true JSON booleans are accepted, so the string "true" fails.
        if (!element.TryGetProperty(name, out var property) || property.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
        {
            return false;
        }

        value = property.GetBoolean();
        return true;
    }

    private static bool IsSha256(string value)
        => value.Length == 64 && value.All(Uri.IsHexDigit);

    private static CodexDiagnosticRouteResolution Unavailable(string reason)
        => new(false, reason, null);

    /// <summary>
    /// These limits are shared by ResolveTargetAsync and IsTrustedTargetAndRequest, so changing one
    /// value changes both checks.
    /// </summary>
    private static readonly TimeSpan MaximumTargetAge = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan FutureTolerance = TimeSpan.FromSeconds(5);
}
