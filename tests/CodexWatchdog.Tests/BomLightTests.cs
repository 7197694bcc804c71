using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using CodexWatchdog.Core;
using CodexWatchdog.Integrations.BomLight;

namespace CodexWatchdog.Tests;

public class BomLightTests
{
    private static readonly DateOnly Day = new(2026, 7, 17);

    [Fact]
    public async Task DryRunSendThenReceiveReadsBackTheSentRound()
    {
        using var relay = new Relay();
        var service = relay.Service();

        var sent = await service.SendDryRunAsync("/tmp/repair-package.md", Day, "r1", ["F-1"], ["M-1"], default);
        Assert.True(sent.Accepted, sent.Reason);
        var received = await service.ReceiveAsync(Day, "r1");

        Assert.True(received.Received, received.Reason);
        Assert.Equal("CWd-20260717", received.Result!.TargetId);
        Assert.Equal("r1", received.Result.RoundId);
        Assert.Equal("F-1", received.Result.DiagnosisReviews.Single().SituationId);
    }

    [Fact]
    public async Task ReceiveIsPendingBeforeASendAndRejectsAnotherRoundsBox()
    {
        using var relay = new Relay();
        var service = relay.Service();

        var pending = await service.ReceiveAsync(Day, "r1");
        Assert.False(pending.Received);
        Assert.Equal("cwd_box_result_pending", pending.Reason);

        await service.SendDryRunAsync("/tmp/repair-package.md", Day, "r1", ["F-1"], ["M-1"], default);
        var stale = await service.ReceiveAsync(Day, "r2");
        Assert.False(stale.Received);
        Assert.Equal("cwd_box_round_mismatch", stale.Reason);
        Assert.Null(stale.Result);
    }

    [Fact]
    public async Task OwnerApprovedSendsGoOutOnlyForTheApprovedPackage()
    {
        using var relay = new Relay();
        var service = relay.Service();
        var package = Path.GetTempFileName();
        File.WriteAllText(package, "# repair package");
        var sha = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(package))).ToLowerInvariant();
        var context = new CwdTreatmentBoxContext(1, "baseline", "", "", []) { SituationIds = ["S-1"], EvidenceIds = ["E-1"] };

        var treatment = await service.SendOwnerApprovedTreatmentAsync(package, sha, Day, "r1", ["F-1"], ["M-1"], context, default);
        var recovery = await service.SendOwnerApprovedRecoveryAsync("CWd-20260717", package, sha, "r2", default);
        Assert.True(treatment.Accepted, treatment.Reason);
        Assert.Equal("sent", treatment.Decision);
        Assert.True(recovery.Accepted, recovery.Reason);

        File.AppendAllText(package, "edited after approval");
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            service.SendOwnerApprovedTreatmentAsync(package, sha, Day, "r3", ["F-1"], ["M-1"], context, default));
        Assert.Equal(2, relay.Sends);
        File.Delete(package);
    }

    /// <summary>
    /// A relay on a free 127.0.0.1 port: it keeps each target's latest sent box and answers a
    /// receive with a treatment_result built from it, whatever round was asked for.
    /// </summary>
    private sealed class Relay : IDisposable
    {
        private readonly LocalServer _server;
        private readonly Dictionary<string, JsonNode> _outbox = new(StringComparer.Ordinal);
        public int Sends;

        public Relay() => _server = new LocalServer(ServeAsync);

        public BomRepairService Service() =>
            new(new BomLightClient(new HttpBomLightTransport(new HttpClient { BaseAddress = new Uri(_server.Url) })));

        public void Dispose() => _server.Dispose();

        private async Task ServeAsync(HttpListenerContext context)
        {
            var request = JsonNode.Parse(await new StreamReader(context.Request.InputStream).ReadToEndAsync())!;
            var (status, reply) = context.Request.Url!.AbsolutePath switch
            {
                BomLightClient.CodexSendPath => Send(request),
                BomLightClient.CodexReceivePath => Receive(request),
                _ => (404, new JsonObject()),
            };
            context.Response.StatusCode = status;
            await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(reply.ToJsonString()));
        }

        private (int, JsonObject) Send(JsonNode request)
        {
            var targetId = (string?)request["target_id"];
            var box = request["cwd_box"];
            if (targetId is null || (string?)request["package_path"] is null || (string?)box?["target_id"] != targetId)
            {
                return (400, new JsonObject { ["reason"] = "send_request_invalid" });
            }

            Sends++;
            _outbox[targetId] = box!.DeepClone();
            var execute = (bool)request["execute"]! && (bool)request["owner_confirmed"]! && (bool)request["one_time_owner_approved"]!;
            return (200, new JsonObject { ["decision"] = execute ? "sent" : "dry_run", ["action_executed"] = execute });
        }

        private (int, JsonObject) Receive(JsonNode request)
        {
            if (!_outbox.TryGetValue((string)request["target_id"]!, out var sent))
            {
                return (200, new JsonObject { ["decision"] = "waiting_for_outbox", ["reason"] = "codex_outbox_artifacts_not_found" });
            }

            var reviews = new JsonArray(sent["finding_ids"]!.AsArray().Select(id => (JsonNode)new JsonObject
            {
                ["situation_id"] = (string)id!, ["decision"] = "confirmed", ["corrected_situation_id"] = "",
                ["reason_code"] = "relay_echo", ["evidence_refs"] = new JsonArray((string)id!),
            }).ToArray());
            return (200, new JsonObject
            {
                ["cwd_box"] = new JsonObject
                {
                    ["protocol_version"] = sent["protocol_version"]!.DeepClone(), ["box_id"] = sent["box_id"]!.DeepClone(),
                    ["message_type"] = "treatment_result", ["target_id"] = sent["target_id"]!.DeepClone(),
                    ["round_id"] = sent["round_id"]!.DeepClone(), ["status"] = "completed", ["diagnosis_reviews"] = reviews,
                    ["actions_taken"] = new JsonArray(), ["reusable_lessons"] = new JsonArray(), ["remaining_issues"] = new JsonArray(),
                    ["needs_owner_confirmation"] = false, ["rollback_notes"] = "", ["verification_hint"] = "",
                },
            });
        }
    }
}
