using CodexWatchdog.Core;
using CodexWatchdog.Platform;

namespace CodexWatchdog.Tests;

public class CoreRulesTests
{
    [Fact]
    public void PlatformResolverComputesEachOsDefaults()
    {
        var linux = CodexWatchdogPlatformResolver.Resolve(new PlatformProbeInput(
            PlatformOsKind.Linux, "/home/ada", "", "", new Dictionary<string, string>()));
        Assert.Equal(CodexWatchdogPlatformKind.LinuxDesktop, linux.Kind);
        Assert.False(linux.IsWsl);
        Assert.Equal(Path.Combine("/home/ada", ".codex", "sessions"), linux.CodexSessionsPath);
        Assert.Equal(Path.Combine("/home/ada", ".config", "CodexWatchdog", "config.json"), linux.ConfigPath);

        var wsl = CodexWatchdogPlatformResolver.Resolve(new PlatformProbeInput(
            PlatformOsKind.Linux, "/home/ada", "", "",
            new Dictionary<string, string> { ["WSL_DISTRO_NAME"] = "Ubuntu", ["CODEX_HOME"] = "/data/codex" }));
        Assert.Equal(CodexWatchdogPlatformKind.WslHostBridge, wsl.Kind);
        Assert.True(wsl.IsWsl);
        Assert.False(wsl.SupportsRepairExecution);
        Assert.Equal(Path.Combine("/data/codex", "sessions"), wsl.CodexSessionsPath);

        var windows = CodexWatchdogPlatformResolver.Resolve(new PlatformProbeInput(
            PlatformOsKind.Windows, "C:/Users/ada", "C:/Users/ada/AppData/Roaming", "C:/Users/ada/AppData/Local",
            new Dictionary<string, string>()));
        Assert.Equal(CodexWatchdogPlatformKind.Windows, windows.Kind);
        Assert.True(windows.SupportsCodexDesktopHost);
        Assert.Equal(Path.Combine("C:/Users/ada/AppData/Roaming", "CodexWatchdog", "config.json"), windows.ConfigPath);
        Assert.Equal(3, windows.CodexAppDataCandidates.Count);
    }

    [Fact]
    public void ToolGateBlocksUnknownToolsAndKeepsGuardedActionsToDryRuns()
    {
        var plan = ToolRequestGate.CreatePlan(
        [
            new ToolRequest("A_DELETE_EVERYTHING", "unknown"),
            new ToolRequest("A_KILL_ORPHAN_APP_SERVER", "guarded", Approved: true, DryRunOnly: true),
            new ToolRequest("a_export_daily_data", "export"),
            new ToolRequest("A_CSD_HEALTH", "status"),
        ]);

        Assert.Equal(ToolActionDecision.Blocked, plan.Items[0].Decision);
        Assert.Equal(ToolActionDecision.DryRunOnly, plan.Items[1].Decision);
        Assert.True(plan.Items[1].DryRunRequired);
        Assert.True(plan.Items[1].RequiresUserConfirmation);
        Assert.Equal(ToolActionDecision.Ready, plan.Items[2].Decision);
        Assert.False(plan.Items[2].CanAutoRun);
        Assert.True(plan.Items[3].CanAutoRun);
    }

    [Fact]
    public void UpdatePlannerWalksItsRulesInOrder()
    {
        var config = new UpdateConfig { Enabled = true, FeedUrl = "http://127.0.0.1/feed.json", IgnoredVersions = ["0.9.1"] };
        UpdateManifest Manifest(string version) => new()
        {
            LatestVersion = version,
            Assets = [new UpdateAsset { Platform = "linux", Url = "http://127.0.0.1/p.zip" }]
        };

        Assert.Equal(UpdateDecision.Disabled, UpdatePlanner.Evaluate(config with { Enabled = false }, Manifest("1.0"), "0.9", "linux").Decision);
        Assert.Equal(UpdateDecision.UpdateAvailable, UpdatePlanner.Evaluate(config with { Enabled = false }, Manifest("1.0"), "0.9", "linux", explicitFeed: true).Decision);
        Assert.Equal(UpdateDecision.InvalidManifest, UpdatePlanner.Evaluate(config, Manifest("next"), "0.9", "linux").Decision);
        Assert.Equal(UpdateDecision.LocalCandidateNewer, UpdatePlanner.Evaluate(config, Manifest("0.8"), "0.9", "linux").Decision);
        Assert.Equal(UpdateDecision.NoUpdate, UpdatePlanner.Evaluate(config, Manifest("v0.9"), "0.9", "linux").Decision);
        Assert.Equal(UpdateDecision.Ignored, UpdatePlanner.Evaluate(config, Manifest("0.9.1"), "0.9", "linux").Decision);
        Assert.Equal(UpdateDecision.UnsupportedPlatform, UpdatePlanner.Evaluate(config, Manifest("1.0"), "0.9", "macos").Decision);
        var available = UpdatePlanner.Evaluate(config, Manifest("1.0"), "0.9", "LINUX");
        Assert.True(available.UpdateAvailable);
        Assert.Equal("http://127.0.0.1/p.zip", available.Asset!.Url);
    }

    [Fact]
    public void TreatmentBoxParseAcceptsAWellFormedResultAndRejectsAMalformedOne()
    {
        const string box = """
            {"cwd_box":{"protocol_version":"cwd.box.v2","box_id":"cwd-treatment","message_type":"treatment_result",
            "target_id":"CWd-20261218","round_id":"001","status":"%STATUS%","diagnosis_reviews":[{"situation_id":"situation.session_pressure","decision":"confirmed","corrected_situation_id":"","reason_code":"pressure_seen","evidence_refs":["ev.sessions.bytes"]}],"actions_taken":[],
            "reusable_lessons":[],"remaining_issues":[],"needs_owner_confirmation":false,"rollback_notes":"","verification_hint":""}}
            """;

        Assert.True(CwdTreatmentBoxProtocol.TryParseResult(box.Replace("%STATUS%", "completed"), "CWd-20261218", "001", out var result, out _));
        Assert.Equal("completed", result!.Status);
        Assert.False(CwdTreatmentBoxProtocol.TryParseResult(box.Replace("%STATUS%", "done"), "CWd-20261218", "001", out _, out var reason));
        Assert.Equal("cwd_box_status_invalid", reason);
        Assert.False(CwdTreatmentBoxProtocol.TryParseResult(box.Replace("%STATUS%", "completed"), "CWd-20261218", "002", out _, out reason));
        Assert.Equal("cwd_box_round_mismatch", reason);
        Assert.False(CwdTreatmentBoxProtocol.TryParseResult("{\"cwd_box\":", "CWd-20261218", "001", out _, out reason));
        Assert.Equal("cwd_box_json_invalid", reason);
    }
}
