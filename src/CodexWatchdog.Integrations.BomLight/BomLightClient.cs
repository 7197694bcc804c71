/*
 * Talks to the coordination service through an injected transport over fixed API paths: it runs a
 * health probe, has two readers of the targets listing, and posts JSON in two ways. Both target
 * readers fetch the same listing, strip an optional "data" wrapper, and find one target by id.
 * They then turn non-2xx replies and JSON parse errors into result records with reason codes. The
 * status reader only classifies the target kind. The metadata reader checks size, id, kind, thread
 * GUID, name and URI in that order and stops at the first failure. The posters serialize with the
 * shared watchdog options and return the raw response.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CodexWatchdog.Core;

namespace CodexWatchdog.Integrations.BomLight;

public sealed class BomLightClient
{
    public const string HealthPath = "/api/health";
    public const string CodexTargetsPath = "/api/services/codex/targets";
    public const string CodexSendPath = "/api/services/codex/send";
    public const string CodexReceivePath = "/api/services/codex/receive";

    /// <summary>
    /// Every request goes through this transport, and the client keeps no other state, so nothing
    /// carries over between calls.
    /// </summary>
    private readonly IBomLightTransport _transport;

    public BomLightClient(IBomLightTransport transport)
    {
        _transport = transport;
    }

    public async Task<BomLightHealthResult> CheckHealthAsync(CancellationToken cancellationToken = default)
    {
        var response = await _transport.GetAsync(HealthPath, cancellationToken);
        // Reachable only for 2xx codes, so 204 gives true and 301 or 503 give false; the body is
        // passed through unparsed.
        return new BomLightHealthResult(response.StatusCode is >= 200 and < 300, response.StatusCode, response.Body);
    }

    public async Task<BomCodexTargetStatus> GetChatGptDesktopTargetStatusAsync(string targetId, CancellationToken cancellationToken)
    {
        var response = await _transport.GetAsync(CodexTargetsPath, cancellationToken);
        // A non-2xx reply is reported before any parsing, and its body is ignored.
        if (response.StatusCode is < 200 or >= 300)
        {
            return new BomCodexTargetStatus(
                Reachable: false,
                HasDesktopTarget: false,
                HasOnlyVsCodeTargets: false,
                TargetId: targetId,
                Reason: "bom_light_unreachable");
        }

        try
        {
            using var document = JsonDocument.Parse(response.Body);
            // Targets may sit at the root or under an object-valued "data" property, so
            // {"data":{"targets":[...]}} and {"targets":[...]} both resolve.
            if (!TryGetTarget(UnwrapData(document.RootElement), targetId, out var target))
            {
                return new BomCodexTargetStatus(
                    Reachable: true,
                    HasDesktopTarget: false,
                    HasOnlyVsCodeTargets: false,
                    TargetId: targetId,
                    Reason: "chatgpt_desktop_repair_target_missing");
            }

            var targetKind = GetOptionalString(target, "target_kind");
            // Here the kind is compared ignoring case, while the metadata reader below requires an
            // exact ordinal match.
            if (string.Equals(targetKind, "chatgpt_desktop_win", StringComparison.OrdinalIgnoreCase))
            {
                return new BomCodexTargetStatus(
                    Reachable: true,
                    HasDesktopTarget: true,
                    HasOnlyVsCodeTargets: false,
                    TargetId: targetId,
                    Reason: "");
            }

            // Any other kind, including a missing one read as "", is not ready; the fallback flag
            // is set only when the kind is codex_vscode.
            return new BomCodexTargetStatus(
                Reachable: true,
                HasDesktopTarget: false,
                HasOnlyVsCodeTargets: string.Equals(
                    targetKind,
                    "codex_vscode",
                    StringComparison.OrdinalIgnoreCase),
                TargetId: targetId,
                Reason: "chatgpt_desktop_repair_route_not_configured");
        }
        catch (JsonException)
        {
            // Only parse failures are mapped here; a reply that is not JSON still counts as the
            // service being reachable.
            return new BomCodexTargetStatus(
                Reachable: true,
                HasDesktopTarget: false,
                HasOnlyVsCodeTargets: false,
                TargetId: targetId,
                Reason: "bom_light_targets_invalid");
        }
    }

    public async Task<ChatGptDesktopTargetMetadataResult> GetChatGptDesktopTargetMetadataAsync(string targetId, CancellationToken cancellationToken)
    {
        // The id is checked first, so an invalid id never causes a request.
        if (!CwdTreatmentBoxProtocol.IsValidCorrelationId(targetId))
        {
            return new ChatGptDesktopTargetMetadataResult(
                Available: false,
                Reason: "chatgpt_desktop_target_id_invalid",
                Target: null);
        }

        var response = await _transport.GetAsync(CodexTargetsPath, cancellationToken);
        if (response.StatusCode is < 200 or >= 300)
        {
            return new ChatGptDesktopTargetMetadataResult(
                Available: false,
                Reason: "bom_light_unreachable",
                Target: null);
        }

        // The limit counts UTF-8 bytes, not characters: 30,000 three-byte characters make 90,000
        // bytes and are rejected. A blank body is reported as invalid instead of being parsed.
        if (string.IsNullOrWhiteSpace(response.Body) || Encoding.UTF8.GetByteCount(response.Body) > 65536)
        {
            return new ChatGptDesktopTargetMetadataResult(
                Available: false,
                Reason: "bom_light_targets_invalid",
                Target: null);
        }

        try
        {
            using var document = JsonDocument.Parse(response.Body);
            if (!TryGetTarget(UnwrapData(document.RootElement), targetId, out var element))
            {
                return new ChatGptDesktopTargetMetadataResult(
                    Available: false,
                    Reason: "chatgpt_desktop_repair_target_missing",
                    Target: null);
            }

            // GetOptionalString turns missing or non-string fields into "", so none of the checks
            // below ever see null.
            var parsedTargetId = GetOptionalString(element, "target_id");
            var targetKind = GetOptionalString(element, "target_kind");
            var threadId = GetOptionalString(element, "thread_id");
            var conversationName = GetOptionalString(element, "conversation_name");
            var desktopUri = GetOptionalString(element, "desktop_uri");

            // An exact match is needed here because TryGetTarget matches array entries ignoring
            // case; an entry "ABC" found for a request of "abc" is rejected here.
            if (!string.Equals(parsedTargetId, targetId, StringComparison.Ordinal))
            {
                return new ChatGptDesktopTargetMetadataResult(
                    Available: false,
                    Reason: "chatgpt_desktop_target_id_mismatch",
                    Target: null);
            }

            if (!string.Equals(targetKind, "chatgpt_desktop_win", StringComparison.Ordinal))
            {
                return new ChatGptDesktopTargetMetadataResult(
                    Available: false,
                    Reason: "chatgpt_desktop_target_kind_invalid",
                    Target: null);
            }

            // The "D" format needs 32 hex digits in 8-4-4-4-12 groups with hyphens and no braces;
            // the empty string fails.
            if (!Guid.TryParseExact(threadId, "D", out _))
            {
                return new ChatGptDesktopTargetMetadataResult(
                    Available: false,
                    Reason: "chatgpt_desktop_thread_id_invalid",
                    Target: null);
            }

            // The length counts UTF-16 code units in the range 1 to 128, and any control
            // character, such as a tab or newline, fails the check.
            if (conversationName.Length is < 1 or > 128
                || conversationName.Any(char.IsControl))
            {
                return new ChatGptDesktopTargetMetadataResult(
                    Available: false,
                    Reason: "chatgpt_desktop_conversation_name_invalid",
                    Target: null);
            }

            // threadId has already passed as a GUID, and the comparison ignores case, so a URI
            // with uppercase hex still matches.
            var expectedUri = "codex://threads/" + threadId;
            if (!string.Equals(desktopUri, expectedUri, StringComparison.OrdinalIgnoreCase))
            {
                return new ChatGptDesktopTargetMetadataResult(
                    Available: false,
                    Reason: "chatgpt_desktop_target_uri_mismatch",
                    Target: null);
            }

            return new ChatGptDesktopTargetMetadataResult(
                Available: true,
                Reason: "",
                Target: new ChatGptDesktopTargetMetadata(
                    TargetId: parsedTargetId,
                    TargetKind: targetKind,
                    ThreadId: threadId,
                    ConversationName: conversationName,
                    DesktopUri: desktopUri));
        }
        catch (JsonException)
        {
            return new ChatGptDesktopTargetMetadataResult(
                Available: false,
                Reason: "bom_light_targets_invalid",
                Target: null);
        }
    }

    public Task<BomLightHttpResponse> SendCodexDryRunAsync(BomCodexSendRequest request, CancellationToken cancellationToken)
    {
        // The response comes back unchanged and its status is not checked here, so callers must
        // look at StatusCode themselves.
        var body = JsonSerializer.Serialize(request, WatchdogJson.Options);
        return _transport.PostJsonAsync(CodexSendPath, body, cancellationToken);
    }

    public Task<BomLightHttpResponse> ReceiveCodexAsync(BomCodexReceiveRequest request, CancellationToken cancellationToken)
    {
        var body = JsonSerializer.Serialize(request, WatchdogJson.Options);
        // This works like the send path, but posts a receive request to the receive endpoint.
        return _transport.PostJsonAsync(CodexReceivePath, body, cancellationToken);
    }

    /// <summary>
    /// An object-shaped "targets" is looked up first by exact property name. Failing that, an array
    /// is scanned and the first entry whose target_id matches ignoring case wins. Any other shape,
    /// or no "targets" property, gives false.
    /// </summary>
    private static bool TryGetTarget(JsonElement root, string targetId, out JsonElement target)
    {
        target = default;
        if (!root.TryGetProperty("targets", out var targets))
        {
            return false;
        }

        // If "targets" is an object without the key, control falls through, and the array check
        // below then returns false.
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
            if (string.Equals(GetOptionalString(item, "target_id"), targetId, StringComparison.OrdinalIgnoreCase))
            {
                target = item;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Gives "" for a non-object element, a missing property, or a value that is not a string, such
    /// as a number or JSON null. Callers can therefore compare results without null checks.
    /// </summary>
    private static string GetOptionalString(JsonElement element, string propertyName)
    {
        if (element.ValueKind != JsonValueKind.Object
            || !element.TryGetProperty(propertyName, out var value)
            || value.ValueKind != JsonValueKind.String)
        {
            return "";
        }

        return value.GetString() ?? "";
    }

    private static JsonElement UnwrapData(JsonElement root)
    {
        // Unwraps only when "data" is itself an object. For {"data":[...]} the root is returned,
        // and the lookup of "targets" then runs against the root.
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Object)
        {
            return root;
        }

        return data;
    }
}

public sealed record BomLightHealthResult(
    bool Reachable,
    int StatusCode,
    string Body);

public sealed record BomLightHttpResponse(
    int StatusCode,
    string Body);

public sealed record BomRepairReceiveResult(
    bool Received,
    int StatusCode,
    string Reason,
    CwdTreatmentBoxResult? Result,
    BomCodexReceiveRequest Request);

/// <summary>
/// The last three fields default to false and empty strings, so they can be left out when a send
/// result is built.
/// </summary>
public sealed record BomRepairSendResult(
    bool Accepted,
    int StatusCode,
    string Reason,
    BomCodexSendRequest Request,
    bool ActionExecuted = false,
    string Decision = "",
    string PackageSha256 = "");
