using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using CodexWatchdog.Core;
using CodexWatchdog.Storage;
using CliProgram = CodexWatchdog.Cli.Program;

namespace CodexWatchdog.Tests;

/// <summary>Each command run through Program.Invoke on Linux paths under one temp folder.</summary>
public sealed class CliTests : IDisposable
{
    private static readonly Dictionary<string, int> ExitCodes = new() { ["OK"] = 0, ["WARN"] = 1, ["CRITICAL"] = 3, ["UNKNOWN"] = 4 };
    private readonly string _dir = Directory.CreateTempSubdirectory("cwd-cli-").FullName;

    public CliTests()
    {
        var sessions = Directory.CreateDirectory(PathOf("codex/sessions/2026/06/11")).FullName;
        Directory.CreateDirectory(PathOf("appdata"));
        Directory.CreateDirectory(PathOf("proj"));
        File.WriteAllLines(Path.Combine(sessions, "rollout-s1.jsonl"),
        [
            """{"timestamp":"2026-06-11T10:00:00Z","type":"session_meta","payload":{"id":"s1","model":"m1"}}""",
            TokenLine(total: 110, last: 110)
        ]);
    }

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private string PathOf(string name) => Path.Combine(_dir, name);

    private static string TokenLine(long total, long last) => new JsonObject
    {
        ["timestamp"] = "2026-06-11T10:01:00Z",
        ["type"] = "event_msg",
        ["payload"] = new JsonObject
        {
            ["type"] = "token_count",
            ["info"] = new JsonObject
            {
                ["total_token_usage"] = new JsonObject { ["input_tokens"] = total, ["total_tokens"] = total },
                ["last_token_usage"] = new JsonObject { ["input_tokens"] = last, ["total_tokens"] = last }
            }
        }
    }.ToJsonString();

    /// <summary>Runs one command with the Linux profile and this test's config, codex home, project and queue.</summary>
    private (int Code, string Out, string Err) Run(params string[] args)
    {
        using var output = new StringWriter();
        using var error = new StringWriter();
        var code = CliProgram.Invoke(
            [.. args, "--platform", "linux", "--config", PathOf("config.json"), "--codex-home", PathOf("codex"),
             "--codex-appdata", PathOf("appdata"), "--project", PathOf("proj"), "--queue", PathOf("queue.jsonl")],
            output,
            error);
        return (code, output.ToString(), error.ToString());
    }

    private static JsonNode Json(string text) => JsonNode.Parse(text)!;

    private static byte[] Utf8(JsonNode node) => Encoding.UTF8.GetBytes(node.ToJsonString());

    [Fact]
    public void VersionCommandsPrintTheProductVersionAndNoCommandPrintsUsage()
    {
        using var output = new StringWriter();
        Assert.Equal(0, CliProgram.Invoke(["--version"], output, TextWriter.Null));
        Assert.Equal($"LCwd {ProductInfo.Version}", output.ToString().Trim());
        var (code, json, _) = Run("version-info", "--json");
        Assert.Equal((0, ProductInfo.Version), (code, (string?)Json(json)["current_version"]));
        Assert.Equal(10, Run().Code);
    }

    [Fact]
    public void SettingsSaveTheirSectionAndRefuseAMissingFlagOrANegativeInterval()
    {
        Assert.Equal(10, Run("settings", "bom-repair-chat").Code);
        Assert.Equal(10, Run("settings", "updates", "--enabled", "true", "--check-interval-hours", "-1").Code);
        Assert.Equal(0, Run("settings", "bom-repair-chat", "--enabled", "true").Code);
        Assert.Equal(0, Run("settings", "updates", "--enabled", "true", "--feed", "http://127.0.0.1:1/u.json").Code);
        Assert.Equal(0, Run("settings", "feedback", "--enabled", "false", "--endpoint", "http://127.0.0.1:1/f").Code);
        var (code, output, _) = Run("settings", "test-account", "--enabled", "true", "--email", "a@b.example", "--plan", "PRO");
        Assert.Equal((0, "pro"), (code, (string?)Json(output)["plan"]));

        var config = ConfigStore.LoadOrCreate(PathOf("config.json"));
        Assert.True(config.BomLight.Enabled && config.BomLight.RepairChatEnabled && config.Update.Enabled);
        Assert.Equal(("http://127.0.0.1:1/u.json", 24), (config.Update.FeedUrl, config.Update.CheckIntervalHours));
        Assert.Equal((false, "http://127.0.0.1:1/f"), (config.Feedback.Enabled, config.Feedback.EndpointUrl));
        Assert.Equal(("a@b.example", true), (config.Account.Email, config.Account.SignedIn));
    }

    [Fact]
    public void HostBridgeAnswersEachRequestOnceThroughTheGate()
    {
        var bridge = PathOf("bridge");
        var status = Run("host-bridge-status", "--out", bridge, "--date", "2026-06-11", "--json");
        Assert.Equal(0, status.Code);
        Assert.Equal("CWd-20260611", (string?)Json(status.Out)["status"]!["target_id"]);
        Assert.True(File.Exists((string?)Json(status.Out)["status_path"]));

        Assert.Equal(10, Run("wsl-bridge-request", "--bridge-dir", bridge, "--tool-id", "A_CODEGRAPH_STATUS").Code);
        var ready = Run("wsl-bridge-request", "--bridge-dir", bridge, "--tool-id", "A_CODEGRAPH_STATUS", "--owner-approved", "true").Out.Trim();
        var blocked = Run("wsl-bridge-request", "--bridge-dir", bridge, "--tool-id", "rm_rf", "--owner-approved", "true").Out.Trim();
        var processed = Json(Run("host-bridge-process", "--bridge-dir", bridge, "--json").Out);
        var decisions = processed["responses"]!.AsArray().ToDictionary(item => (string)item!["request_id"]!, item => (string?)item!["decision"]);
        Assert.Equal(("Ready", "Blocked"), (decisions[ready], decisions[blocked]));
        Assert.Equal(0, (int)Json(Run("host-bridge-process", "--bridge-dir", bridge, "--json").Out)["processed_count"]!);
    }

    [Fact]
    public void CheckWatchHistoryExportAndReportShareOneHealthStatus()
    {
        var check = Run("check", "--json");
        var status = (string)Json(check.Out)["overall_status"]!;
        Assert.Equal(ExitCodes[status], check.Code);
        Assert.Equal(110, (long)Json(check.Out)["token_summary"]!["total_tokens"]!);

        var history = PathOf("history.jsonl");
        Assert.Equal(check.Code, Run("watch", "--iterations", "2", "--interval-seconds", "0", "--history", history).Code);
        var latest = Run("history-latest", "--history", history, "--json");
        Assert.Equal((check.Code, status), (latest.Code, (string?)Json(latest.Out)["overall_status"]));
        Assert.Equal(4, Run("history-latest", "--history", PathOf("none.jsonl")).Code);

        var export = Run("export-data", "--history", history, "--out", PathOf("out/day.md"), "--format", "md", "--json");
        Assert.Equal((0, 2), (export.Code, (int)Json(export.Out)["entry_count"]!));
        Assert.True(File.Exists(PathOf("out/day.md")));

        Assert.Equal(check.Code, Run("report", "--out", PathOf("out/report.md")).Code);
        Assert.Contains($"Overall Status: {status}", File.ReadAllText(PathOf("out/report.md")));
    }

    [Fact]
    public async Task TokenLiveMetersOnlyTokensWrittenDuringItsWindow()
    {
        var rollout = PathOf("codex/sessions/2026/06/11/rollout-s1.jsonl");
        var run = Task.Run(() => Run("token-live", "--sessions", PathOf("codex/sessions"), "--duration-ms", "3000", "--json"));
        await Task.Delay(1000);
        File.AppendAllLines(rollout, [TokenLine(total: 330, last: 220)]);

        var (code, output, _) = await run;
        Assert.Equal((0, 1, 220), (code, (int)Json(output)["entry_count"]!, (long)Json(output)["total_tokens"]!));
    }

    [Fact]
    public void UpdateCheckIgnoreAndPrepareFollowTheFeed()
    {
        var package = "lcwd 0.4.0 package"u8.ToArray();
        var manifest = new JsonObject
        {
            ["latest_version"] = "0.4.0",
            ["assets"] = new JsonArray(new JsonObject
            {
                ["platform"] = "linux",
                ["url"] = "lcwd-0.4.0-linux.zip",
                ["sha256"] = Convert.ToHexStringLower(SHA256.HashData(package)),
                ["size_bytes"] = package.Length
            })
        };
        using var feed = new Listener((path, _) => path == "/manifest.json" ? (200, Utf8(manifest)) : (200, package));
        string[] check = ["update-check", "--feed", feed.Url + "manifest.json", "--current-version", "0.3.5", "--json"];
        var available = Run(check);
        Assert.Equal((0, "UpdateAvailable"), (available.Code, (string?)Json(available.Out)["decision"]));

        string[] prepare = ["update-prepare", "--feed", feed.Url + "manifest.json", "--current-version", "0.3.5", "--out", PathOf("updates")];
        Assert.Equal(10, Run(prepare).Code);
        var prepared = Run([.. prepare, "--owner-confirmed", "true"]);
        Assert.Equal(0, prepared.Code);
        Assert.Equal(package, File.ReadAllBytes((string)Json(prepared.Out)["package"]!["package_path"]!));

        Assert.Equal(0, Run("update-ignore", "--version", "0.4.0").Code);
        Assert.Equal("Ignored", (string?)Json(Run(check).Out)["decision"]);
    }

    [Fact]
    public void MethodUpdateApplyInstallsANewerPackOnce()
    {
        var pack = new JsonObject
        {
            ["latest_version"] = "2026.07.01.0",
            ["summary"] = "pack",
            ["methods"] = new JsonArray(new JsonObject { ["method_id"] = "M_X", ["title"] = "x" })
        };
        using var feed = new Listener((_, _) => (200, Utf8(pack)));
        var check = Run("method-update-check", "--feed", feed.Url);
        Assert.Equal((0, "UpdateAvailable"), (check.Code, (string?)Json(check.Out)["result"]!["decision"]));

        Assert.Equal(4, Run("method-update-apply").Code);
        var apply = Run("method-update-apply", "--feed", feed.Url, "--cache", PathOf("methods.json"));
        Assert.Equal((0, true), (apply.Code, (bool)Json(apply.Out)["applied"]!));
        Assert.Equal("2026.07.01.0", RepairMethodPackStore.LoadOrDefault(PathOf("methods.json")).LatestVersion);
        var again = Run("method-update-apply", "--feed", feed.Url);
        Assert.Equal((0, "NoUpdate"), (again.Code, (string?)Json(again.Out)["result"]!["decision"]));
    }

    [Fact]
    public void ReleaseManifestNeedsTheOwnerAndFeedsTheUpdateCheck()
    {
        File.WriteAllBytes(PathOf("pkg.zip"), [1, 2, 3]);
        string[] release = ["release-manifest", "--version", "0.4.1", "--package", PathOf("pkg.zip"), "--out", PathOf("rel/updates.json"), "--ledger", PathOf("rel/ledger.jsonl")];
        Assert.Equal(10, Run(release).Code);
        Assert.Equal(0, Run([.. release, "--owner-confirmed", "true"]).Code);

        var check = Json(Run("update-check", "--feed", PathOf("rel/updates.json"), "--current-version", "0.3.5", "--json").Out);
        Assert.Equal(("UpdateAvailable", "0.4.1"), ((string?)check["decision"], (string?)check["latest_version"]));
    }

    [Fact]
    public void FeedbackReportsAreQueuedThenSentToTheEndpoint()
    {
        File.WriteAllText(PathOf("runbook.md"), "Codex error: the app server exited in /home/ada/project");
        Assert.Equal(0, Run("feedback-enqueue", "--kind", "bug", "--message", "widget froze").Code);
        var codex = Json(Run("codex-error-report-enqueue", "--runbook", PathOf("runbook.md")).Out);
        Assert.Equal(("CodexIssue", 2), ((string?)codex["kind"], (int)codex["pending_count"]!));

        using var endpoint = new Listener((_, _) => (200, "{}"u8.ToArray()));
        var send = Run("feedback-send", "--endpoint", endpoint.Url + "api/feedback");
        Assert.Equal((0, 2), (send.Code, (int)Json(send.Out)["sent"]!));
        Assert.Equal(["Bug", "CodexIssue"], endpoint.Requests.Select(request => (string?)Json(request.Body)["kind"]));
        var status = Json(Run("feedback-status").Out);
        Assert.Equal((0, 2), ((int)status["pending_count"]!, (int)status["sent_count"]!));
    }

    [Fact]
    public void PlanAndPackCommandsWriteTheirFiles()
    {
        var startup = Json(Run("startup-plan", "--out", PathOf("units"), "--json").Out);
        Assert.Equal("SystemdUser", (string?)startup["startup_kind"]);
        Assert.Contains("\"watch\"", File.ReadAllText((string)startup["service_path"]!));
        Assert.Contains("Unit=CodexWatchdogMonitor.service", File.ReadAllText((string)startup["timer_path"]!));
        foreach (var named in new[] { "cw.timer", "cw.service" })
        {
            Assert.Equal(0, Run("startup-plan", "--out", PathOf("named/" + named)).Code);
            Assert.Contains("Unit=cw.service", File.ReadAllText(PathOf("named/cw.timer")));
            Assert.Contains("\"watch\"", File.ReadAllText(PathOf("named/cw.service")));
        }

        Assert.Equal(0, Run("probe-plan", "--out", PathOf("probes")).Code);
        Assert.Equal(2, Directory.GetFiles(PathOf("probes")).Length);
        Assert.Equal(10, Run("project-pack", "--project", PathOf("missing"), "--out", PathOf("pack.md")).Code);
        Assert.Equal(0, Run("project-pack", "--out", PathOf("pack.md")).Code);
        Assert.True(File.Exists(PathOf("pack.md")));
        Assert.Equal(0, Run("repair-package", "--out", PathOf("repair.md"), "--date", "2026-06-11").Code);
        Assert.Contains("CWd-20260611", File.ReadAllText(PathOf("repair.md")));
    }

    [Fact]
    public void ActionsPassTheGateBeforeAnythingRuns()
    {
        File.WriteAllText(PathOf("requests.json"),
            """{"tool_requests":[{"tool_id":"A_EXPORT_FORENSIC_REPORT","reason":"r"},{"tool_id":"A_KILL_ORPHAN_APP_SERVER","reason":"r"},{"tool_id":"rm_rf","reason":"r"}]}""");
        var plan = Json(Run("action-plan", "--requests", PathOf("requests.json")).Out);
        Assert.Equal(["Ready", "NeedsConfirmation", "Blocked"], plan["items"]!.AsArray().Select(item => (string?)item!["decision"]));

        Assert.Equal(10, Run("action-run", "--tool-id", "rm_rf", "--out", PathOf("denied.md")).Code);
        Assert.False(File.Exists(PathOf("denied.md")));
        var run = Run("action-run", "--tool-id", "A_EXPORT_FORENSIC_REPORT", "--out", PathOf("forensic.md"), "--history", PathOf("actions.jsonl"));
        Assert.Equal(0, run.Code);
        Assert.True(File.Exists(PathOf("forensic.md")));
        var entry = Assert.Single(ActionHistoryStore.ReadLatest(PathOf("actions.jsonl"), 5));
        Assert.Equal(("A_EXPORT_FORENSIC_REPORT", true, PathOf("forensic.md")), (entry.ToolId, entry.Executed, entry.OutputPath));
        var guarded = Run("action-run", "--tool-id", "A_KILL_ORPHAN_APP_SERVER");
        Assert.Equal((10, ""), (guarded.Code, guarded.Out));
        Assert.Contains("owner confirmation", guarded.Err);
        var orphan = Json(Run("action-run", "--tool-id", "A_KILL_ORPHAN_APP_SERVER", "--dry-run").Out);
        Assert.Equal(("DryRunOnly", false), ((string?)orphan["decision"], (bool)orphan["executed"]!));
    }

    [Fact]
    public void BomCommandsPlanSendAndReceiveThroughTheRelay()
    {
        File.WriteAllText(PathOf("repair.md"), "# package");
        var plan = Json(Run("bom-plan", "--package", PathOf("repair.md"), "--date", "2026-06-11").Out);
        Assert.Equal("CWd-20260611", (string?)plan["request"]!["target_id"]);
        Assert.Equal("CWd-20260611", (string?)Json(Run("bom-bootstrap", "--date", "2026-06-11").Out)["target_id"]);

        using var relay = new Listener((path, body) => path switch
        {
            "/api/services/codex/receive" => (200, Utf8(new JsonObject { ["cwd_box"] = Json($$"""
                {"protocol_version":"cwd.box.v2","box_id":"cwd-treatment","message_type":"treatment_result",
                 "target_id":"{{Json(body)["target_id"]}}","round_id":"{{Json(body)["round_id"]}}","status":"partial",
                 "diagnosis_reviews":[{"situation_id":"s1","decision":"insufficient_evidence","corrected_situation_id":"","reason_code":"r1","evidence_refs":[]}],
                 "actions_taken":[],"reusable_lessons":[],"remaining_issues":[],"needs_owner_confirmation":false,"rollback_notes":"","verification_hint":""}
                """) })),
            _ => (200, "{}"u8.ToArray())
        });
        string[] send = ["bom-send", "--package", PathOf("repair.md"), "--date", "2026-06-11", "--base-url", relay.Url];
        Assert.Equal(10, Run(send).Code);
        Assert.Equal(10, Run([.. send, "--dry-run"]).Code);
        Assert.Empty(relay.Requests);
        Run("settings", "bom-repair-chat", "--enabled", "true");
        Assert.Equal(0, Run([.. send, "--dry-run"]).Code);
        Assert.Equal("CWd-20260611", (string?)Json(Assert.Single(relay.Requests).Body)["cwd_box"]!["target_id"]);

        var receive = Run("bom-receive", "--date", "2026-06-11", "--round-id", "001", "--base-url", relay.Url, "--out", PathOf("result.json"));
        Assert.Equal((0, "partial"), (receive.Code, (string?)Json(File.ReadAllText(PathOf("result.json")))["status"]));
        Assert.Equal(0, Run("bom-health", "--base-url", relay.Url).Code);
    }

    /// <summary>A server on 127.0.0.1 for one test: answers each request from its path and body, and keeps both.</summary>
    private sealed class Listener : IDisposable
    {
        private readonly LocalServer _server;
        public readonly ConcurrentQueue<(string Path, string Body)> Requests = new();
        public string Url => _server.Url;

        public Listener(Func<string, string, (int Status, byte[] Body)> answer) => _server = new LocalServer(async context =>
        {
            var path = context.Request.Url!.AbsolutePath;
            var body = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
            Requests.Enqueue((path, body));
            var (status, reply) = answer(path, body);
            context.Response.StatusCode = status;
            await context.Response.OutputStream.WriteAsync(reply);
        });

        public void Dispose() => _server.Dispose();
    }
}
