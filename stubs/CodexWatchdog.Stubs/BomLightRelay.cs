/*
 * Stand-in for the BomLight relay, the local service that hands LCwd's repair and diagnostic
 * packages to a Codex desktop conversation and brings the conversation's answers back; neither
 * the relay nor the conversation can be had here. Targets come from <data>/bomlight/targets.json
 * (target_id, target_kind, thread_id, conversation_name); each listing adds desktop_uri, a fresh
 * observed_at and, for the "CWd Diagnostics" conversation, the diagnostic box fields. Every
 * accepted send is stored in <data>/bomlight/sent/. A receive answers from the stored send of that
 * round or package, playing the conversation's part: the reply is computed from the stored
 * request's ids (and, for a diagnostic package, from whether the package file still hashes as
 * sent), so it passes LCwd's own box parsers; with no such send it answers pending.
 */
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using static CodexWatchdog.Stubs.Http;

namespace CodexWatchdog.Stubs;

public static class BomLightRelay
{
    private const string DiagnosticsConversation = "CWd Diagnostics";

    public static void Health(HttpListenerContext context, string data)
        => Json(context, 200, new JsonObject
        {
            ["status"] = "ok",
            ["service"] = "bomlight",
            ["targets"] = LoadTargets(data).Count,
            ["stored_requests"] = Directory.Exists(SentFolder(data)) ? Directory.GetFiles(SentFolder(data)).Length : 0,
        });

    public static void Targets(HttpListenerContext context, string data)
        => Json(context, 200, new JsonObject { ["targets"] = new JsonArray(LoadTargets(data).ToArray<JsonNode?>()) });

    public static void Send(HttpListenerContext context, string data, JsonObject body)
    {
        var targetId = Str(body, "target_id");
        var target = LoadTargets(data).FirstOrDefault(item => Str(item, "target_id") == targetId);
        if (target is null)
        {
            Reject(context, 404, "target_not_found");
            return;
        }

        var diagnostic = body["request"] is JsonObject;
        var (status, reason) = diagnostic ? CheckDiagnosticSend(body, target) : CheckTreatmentSend(body);
        if (reason.Length > 0)
        {
            Reject(context, status, reason);
            return;
        }

        var kind = diagnostic ? "diagnostic" : Str(body["cwd_box"], "message_type") == "treatment_request" ? "treatment" : "recovery";
        var stored = Store(SentFolder(data), kind, body);
        var executed = !diagnostic && Bool(body, "execute");
        var reply = new JsonObject
        {
            ["decision"] = executed ? "sent" : "accepted",
            ["action_executed"] = executed,
            ["target_id"] = targetId,
            ["stored_as"] = stored,
        };
        reply[diagnostic ? "package_id" : "round_id"] = diagnostic ? Str(body["request"], "package_id") : Str(body["cwd_box"], "round_id");
        Json(context, 200, reply);
    }

    public static void Receive(HttpListenerContext context, string data, JsonObject body)
    {
        var targetId = Str(body, "target_id");
        if (body["cwd_box"] is JsonObject selector)
        {
            var packageId = Str(body, "request_id");
            var sent = LatestSent(data, "diagnostic", stored =>
                Str(stored, "target_id") == targetId
                && Str(stored["request"], "package_id") == packageId
                && Str(stored["request"], "package_sha256") == Str(selector, "package_sha256")
                && Int(stored["request"], "attempt") == Int(selector, "attempt"));
            if (sent is null) Empty(context, 204);
            else Json(context, 200, new JsonObject { ["cwd_box"] = DiagnosticReceipt(sent) });
            return;
        }

        var roundId = Str(body, "round_id");
        if (!IsSafeId(targetId) || !IsSafeId(roundId))
        {
            Reject(context, 400, "target_or_round_id_invalid");
            return;
        }
        var request = LatestSent(data, "treatment", stored => Str(stored, "target_id") == targetId && Str(stored["cwd_box"], "round_id") == roundId);
        if (request is null)
        {
            Json(context, 200, new JsonObject { ["decision"] = "waiting_for_outbox", ["reason"] = "codex_outbox_artifacts_not_found" });
            return;
        }
        Json(context, 200, new JsonObject { ["cwd_box"] = TreatmentResult(request) });
    }

    private static List<JsonObject> LoadTargets(string data)
    {
        var now = DateTimeOffset.UtcNow.ToString("O");
        var targets = new List<JsonObject>();
        foreach (var item in ReadJson(Path.Combine(data, "bomlight", "targets.json"))?.AsArray() ?? [])
        {
            var target = item!.DeepClone().AsObject();
            target["desktop_uri"] = "codex://threads/" + Str(target, "thread_id");
            target["observed_at"] = now;
            if (Str(target, "conversation_name") == DiagnosticsConversation)
            {
                target["diagnostic_box_id"] = "cwd-diagnostic";
                target["metadata_only"] = true;
            }
            targets.Add(target);
        }
        return targets;
    }

    /// <summary>Checks a treatment or recovery send the way BomCodexSendRequest and BomRepairService build it.</summary>
    private static (int Status, string Reason) CheckTreatmentSend(JsonObject body)
    {
        var box = body["cwd_box"] as JsonObject;
        var messageType = Str(box, "message_type");
        var execute = Bool(body, "execute");
        if (Str(body, "package_path").Length == 0) return (400, "package_path_missing");
        if (box is null || Str(box, "protocol_version") != "cwd.box.v2" || Str(box, "box_id") != "cwd-treatment") return (400, "cwd_box_protocol_mismatch");
        if (messageType is not ("treatment_request" or "conversation_recovery_request")) return (400, "cwd_box_message_type_unknown");
        if (Str(box, "target_id") != Str(body, "target_id")) return (400, "cwd_box_target_mismatch");
        if (!IsSafeId(Str(box, "round_id"))) return (400, "cwd_box_round_id_invalid");
        if (!Bool(box, "metadata_only")) return (400, "cwd_box_metadata_only_required");
        if (new[] { "finding_ids", "recommended_method_ids", "situation_ids", "evidence_ids" }.Any(name => Ids(box, name) is null))
            return (400, "cwd_box_ids_invalid");
        if (execute != Bool(body, "owner_confirmed") || execute != Bool(body, "one_time_owner_approved")) return (403, "owner_approval_mismatch");
        if (messageType == "conversation_recovery_request" && (!execute || Str(box, "control_action") != "stop_then_continue"))
            return (400, "recovery_request_invalid");
        if (messageType == "treatment_request" && Int(box, "attempt") is < 1 or > 3) return (400, "cwd_box_attempt_out_of_bound");
        if (!execute) return (200, "");

        // An executed send must name a package that is there, and that still has the approved hash
        // when the request carries one.
        var packagePath = Str(body, "package_path");
        if (!Path.IsPathFullyQualified(packagePath) || !File.Exists(packagePath)) return (422, "package_not_found");
        var approvedSha = Str(body, "package_sha256");
        if (approvedSha.Length > 0 && !string.Equals(approvedSha, Sha256(File.ReadAllBytes(packagePath)), StringComparison.OrdinalIgnoreCase))
            return (409, "package_sha256_mismatch");
        return (200, "");
    }

    /// <summary>Checks a diagnostic send the way BomCodexDiagnosticChannel.DispatchAsync builds it.</summary>
    private static (int Status, string Reason) CheckDiagnosticSend(JsonObject body, JsonObject target)
    {
        var request = body["request"];
        var packagePath = Str(body, "diagnostic_package_path");
        var evidence = Ids(request, "evidence_ids", allowColon: true);
        if (Str(target, "diagnostic_box_id") != "cwd-diagnostic") return (400, "target_not_diagnostic");
        if (Str(body, "submit_mode") != "visible" || !Bool(body, "user_initiated") || !Bool(body, "manual_consent")) return (403, "user_consent_required");
        if (Str(request, "protocol_version") != "cwd.box.diagnostic.v1" || Str(request, "box_id") != "cwd-diagnostic"
            || Str(request, "message_type") != "diagnostic_request" || Str(request, "package_protocol_version") != "cwd.diagnostic.package.v2")
            return (400, "diagnostic_protocol_mismatch");
        if (Str(request, "target_id") != Str(body, "target_id")) return (400, "diagnostic_target_mismatch");
        if (!IsSafeId(Str(request, "package_id"), true) || !IsSafeId(Str(request, "problem_id"), true) || !IsSafeId(Str(request, "rule_version"), true)
            || Int(request, "attempt") is < 1 or > 100 || evidence is not { Count: > 0 } || !Bool(request, "metadata_only"))
            return (400, "diagnostic_request_invalid");
        if (!IsSha256(Str(request, "package_sha256")) || !IsSha256(Str(body, "diagnostic_receipt_sha256"))) return (400, "diagnostic_sha256_invalid");
        if (!Path.IsPathFullyQualified(packagePath) || !File.Exists(packagePath)) return (422, "diagnostic_package_not_found");
        if (!string.Equals(Sha256(File.ReadAllBytes(packagePath)), Str(body, "diagnostic_receipt_sha256"), StringComparison.OrdinalIgnoreCase))
            return (409, "diagnostic_package_sha256_mismatch");
        return (200, "");
    }

    /// <summary>
    /// The conversation's treatment_result for a stored request: each situation (else each
    /// finding) is reviewed, confirmed on the request's evidence when there is some; an
    /// owner-approved send reports each recommended method as done, a dry run asks for the owner.
    /// </summary>
    private static JsonObject TreatmentResult(JsonObject request)
    {
        var box = request["cwd_box"]!;
        var roundId = Str(box, "round_id");
        var findings = Ids(box, "finding_ids")!;
        var methods = Ids(box, "recommended_method_ids")!;
        var evidence = Ids(box, "evidence_ids")!;
        var situations = Ids(box, "situation_ids")!;
        if (situations.Count == 0) situations = findings.Count > 0 ? findings : ["unclassified"];
        var confirmed = evidence.Count > 0;
        var executed = Bool(request, "execute");
        var actions = new JsonArray();
        if (executed && confirmed)
        {
            foreach (var method in methods)
            {
                actions.Add(new JsonObject
                {
                    ["sequence"] = actions.Count + 1,
                    ["situation_id"] = situations[0],
                    ["action_id"] = method,
                    ["outcome"] = "completed",
                    ["evidence_refs"] = Strings(evidence),
                });
            }
        }
        var status = actions.Count > 0 ? "completed" : executed ? "partial" : "needs_owner_confirmation";
        return new JsonObject
        {
            ["protocol_version"] = "cwd.box.v2",
            ["box_id"] = "cwd-treatment",
            ["message_type"] = "treatment_result",
            ["target_id"] = Str(box, "target_id"),
            ["round_id"] = roundId,
            ["status"] = status,
            ["diagnosis_reviews"] = new JsonArray(situations.Select(situation => (JsonNode?)new JsonObject
            {
                ["situation_id"] = situation,
                ["decision"] = confirmed ? "confirmed" : "insufficient_evidence",
                ["corrected_situation_id"] = "",
                ["reason_code"] = confirmed ? "evidence_matches_situation" : "no_evidence_sent",
                ["evidence_refs"] = Strings(evidence),
            }).ToArray()),
            ["actions_taken"] = actions,
            ["reusable_lessons"] = new JsonArray(),
            ["remaining_issues"] = new JsonArray(status == "completed" ? [] : findings.Select(finding => (JsonNode?)new JsonObject
            {
                ["finding_id"] = finding,
                ["state"] = "present",
            }).ToArray()),
            ["needs_owner_confirmation"] = status == "needs_owner_confirmation",
            ["rollback_notes"] = Note(actions.Count > 0 ? $"Round {roundId} ran {string.Join(", ", methods)}; undo them in reverse order." : ""),
            ["verification_hint"] = Note(findings.Count > 0 ? "Re-scan for " + string.Join(", ", findings) : "Re-scan the whole install."),
        };
    }

    /// <summary>
    /// The conversation's diagnostic_receipt for a stored send: the package is reviewed again, and
    /// the problem is confirmed on all requested evidence only while the file still hashes as sent.
    /// </summary>
    private static JsonObject DiagnosticReceipt(JsonObject sent)
    {
        var request = sent["request"]!;
        var packagePath = Str(sent, "diagnostic_package_path");
        var intact = File.Exists(packagePath)
            && string.Equals(Sha256(File.ReadAllBytes(packagePath)), Str(sent, "diagnostic_receipt_sha256"), StringComparison.OrdinalIgnoreCase);
        return new JsonObject
        {
            ["protocol_version"] = "cwd.box.diagnostic.v1",
            ["box_id"] = "cwd-diagnostic",
            ["message_type"] = "diagnostic_receipt",
            ["package_protocol_version"] = "cwd.diagnostic.package.v2",
            ["package_id"] = Str(request, "package_id"),
            ["package_sha256"] = Str(request, "package_sha256"),
            ["target_id"] = Str(request, "target_id"),
            ["problem_id"] = Str(request, "problem_id"),
            ["rule_version"] = Str(request, "rule_version"),
            ["attempt"] = Int(request, "attempt"),
            ["decision"] = intact ? "confirmed" : "insufficient_evidence",
            ["corrected_problem_id"] = "",
            ["reason_code"] = intact ? "package_reviewed" : "package_changed_or_missing",
            ["evidence_refs"] = Strings(intact ? Ids(request, "evidence_ids", true)! : []),
            ["cause_ids"] = Strings(intact ? [Str(request, "problem_id")] : []),
            ["action_ids"] = new JsonArray(),
            ["change_attempted"] = false,
            ["backup_available"] = false,
            ["rollback_available"] = false,
            ["verification_request_ids"] = new JsonArray(),
            ["reported_result"] = intact ? "no_change_required" : "needs_more_evidence",
            ["next_step_code"] = intact ? "owner_review" : "",
            ["stop_reason_code"] = intact ? "" : "package_unavailable",
            ["needs_owner_confirmation"] = false,
            ["metadata_only"] = true,
            ["method_version"] = "cwd.big-lobster.v1",
            ["method_compliant"] = true,
            ["verification_authority"] = "unverified_codex_self_report",
        };
    }

    private static string SentFolder(string data) => Path.Combine(data, "bomlight", "sent");

    /// <summary>The newest stored send of one kind that matches.</summary>
    private static JsonObject? LatestSent(string data, string kind, Func<JsonObject, bool> matches)
    {
        if (!Directory.Exists(SentFolder(data))) return null;
        return Directory.GetFiles(SentFolder(data), $"*-{kind}.json")
            .OrderDescending(StringComparer.Ordinal)
            .Select(path => JsonNode.Parse(File.ReadAllText(path)) as JsonObject)
            .FirstOrDefault(stored => stored is not null && matches(stored));
    }

    /// <summary>An id list of at most 32 distinct safe ids (a missing list is empty); null when invalid.</summary>
    private static List<string>? Ids(JsonNode? node, string name, bool allowColon = false)
    {
        if (node?[name] is null) return [];
        if (node[name] is not JsonArray array || array.Count > 32) return null;
        var ids = array.Select(item => item is JsonValue value && value.TryGetValue<string>(out var text) ? text : "").ToList();
        return ids.All(id => IsSafeId(id, allowColon)) && ids.Distinct(StringComparer.Ordinal).Count() == ids.Count ? ids : null;
    }

    /// <summary>1 to 128 ASCII letters, digits, '-', '.', '_' (and ':' for diagnostic ids).</summary>
    private static bool IsSafeId(string value, bool allowColon = false)
        => value.Length is > 0 and <= 128 && value.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_' || (allowColon && c == ':'));

    private static bool IsSha256(string value) => value.Length == 64 && value.All(Uri.IsHexDigit);

    private static string Note(string text) => text.Length <= 512 ? text : text[..512];

    private static void Reject(HttpListenerContext context, int status, string reason)
        => Json(context, status, new JsonObject { ["decision"] = "rejected", ["reason"] = reason });
}
