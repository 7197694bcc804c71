using System.Text.Json;
using CodexWatchdog.Collectors;
using CodexWatchdog.Core;
using CodexWatchdog.Platform;
using CodexWatchdog.Platform.Windows;
using Microsoft.Data.Sqlite;

namespace CodexWatchdog.Tests;

public sealed class CollectorsTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("cwd-collectors-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public async Task HealthScanOfAnAgentHomeReportsStatusFindingsAndTokenTotals()
    {
        var home = Path.Combine(_root, "home");
        Write(Path.Combine(home, "config.toml"), """
            model = "gpt-5"
            model_provider = "openai"
            [model_providers.azure]
            env_key = "CWD_TEST_UNSET_KEY"
            [mcp_servers.docs]
            command = "/usr/bin/node"
            args = ["server.js", "--token", "sk-secret-arg"]
            env = { API_TOKEN = "sk-secret-env" }
            [mcp_servers.broken]
            args = ["x"]
            [projects."/work/a"]
            trust_level = "trusted"
            """);
        var now = DateTimeOffset.UtcNow.AddMinutes(-10);
        Write(Path.Combine(home, "sessions", "2026", "rollout-a.jsonl"),
            Meta("openai", now), TokenCount(now, 1000, 1000), TokenCount(now, 1500, 500));
        Write(Path.Combine(home, "sessions", "2026", "rollout-b.jsonl"),
            Meta("retired", now), "{not json", TokenCount(now, 700, 700));
        CreateStateDatabase(Path.Combine(home, "state_5.sqlite"), "openai", "retired");
        var appData = Path.Combine(_root, "appdata");
        Write(Path.Combine(appData, "logs", "main.log"), "[error] thread/resume failed", "possible cybersecurity risk detected");

        var result = await Scan(home, appData,
            new ProcessSnapshot(50, 999, "codex", "/usr/bin/codex", "codex app-server --listen stdio://", 1024, null));

        Assert.Equal("WARN", result.OverallStatus);
        Assert.Equal(HealthStatus.Warning, result.Snapshot.OverallStatus);
        var findings = result.Snapshot.Findings.ToDictionary(finding => finding.FindingId, finding => finding.Severity);
        Assert.Equal(FindingSeverity.Critical, findings["F_SESSION_PROVIDER_INDEX_DRIFT"]);
        Assert.Equal(FindingSeverity.Warning, findings["F_ORPHAN_APP_SERVER"]);
        Assert.Equal(FindingSeverity.Warning, findings["F_CYBERSECURITY_POLICY_PAUSE"]);
        Assert.Equal(3, findings.Count);
        Assert.Equal(ProblemAdjudicationState.Observed, result.Snapshot.HealthSummary.ProblemState);
        Assert.Superset(
            new HashSet<string> { "MCP_COMMAND_MISSING", "SESSION_JSON_ERRORS", "LOG_ERRORS" },
            result.Snapshot.HealthSummary.ReasonCodes.ToHashSet());
        Assert.Equal(2200, result.Snapshot.SessionLedger.Sum(session => session.TotalUsage.TotalTokens));
        Assert.Equal(2200, result.Snapshot.TokenTrend.LastHourUsage.TotalTokens);
        Assert.Equal(3, result.Snapshot.TokenLedger.Length);
        Assert.Contains(result.Snapshot.RepairSuggestions, suggestion => suggestion.SuggestionId == "R_REPAIR_SESSION_PROVIDER_INDEX");

        var configuration = result.Snapshot.CodexConfiguration;
        Assert.Equal(["docs", "broken"], configuration.McpServerNames);
        Assert.Equal(new SafeMcpServerStatus("docs", true, "node", 3, true), configuration.McpServers[0]);
        Assert.Equal(1, configuration.TrustedProjectCount);
        Assert.Equal([new SafeEnvironmentVariableStatus("CWD_TEST_UNSET_KEY", false)], configuration.EnvironmentVariables);
        Assert.DoesNotContain("sk-secret", JsonSerializer.Serialize(result.Snapshot, WatchdogJson.Options));
    }

    [Fact]
    public async Task CleanHomeIsOkOnlyWhenTheDesktopHostIsVerified()
    {
        var home = Path.Combine(_root, "home");
        Directory.CreateDirectory(home);
        var packaged = new ProcessSnapshot(
            7, 1, "Codex", @"C:\Program Files\WindowsApps\OpenAI.Codex_1.0.0.0_x64__2p2nqsd0c76g0\Codex.exe", "Codex.exe", 1, null);

        Assert.Equal("OK", (await Scan(home, Path.Combine(_root, "none"), packaged)).OverallStatus);
        Assert.Equal("UNKNOWN", (await Scan(home, Path.Combine(_root, "none"))).OverallStatus);
    }

    [Fact]
    public async Task EvaluatorsRaiseTheirFindingsPastTheirThresholds()
    {
        const long MiB = 1024 * 1024;
        CodexHomeEvidence Home(long bytes) => new(_root, true, false, false, 1, bytes, bytes, "", DateTimeOffset.Now);
        Assert.Empty(SessionPressureEvaluator.Evaluate(Home(150 * MiB)));
        Assert.Equal(FindingSeverity.Warning, SessionPressureEvaluator.Evaluate(Home(151 * MiB)).Single().Severity);
        Assert.Equal(FindingSeverity.Critical, SessionPressureEvaluator.Evaluate(Home(500 * MiB)).Single().Severity);

        var appData = Path.Combine(_root, "appdata");
        using (var cache = File.Create(Path.Combine(Directory.CreateDirectory(Path.Combine(appData, "GPUCache")).FullName, "data_1")))
        {
            cache.SetLength(501 * MiB);
        }

        var storage = await new AppDataStorageCollector(appData).CollectAsync(CancellationToken.None);
        Assert.Equal("F_CACHE_PRESSURE", StorageHygieneEvaluator.Evaluate(storage.Evidence).Single().FindingId);

        var resume = new CodexSessionResumeEvidence(_root, true, true, 1, [new("openai", 1)], 3, [new("openai", 3)], []);
        var configuration = await new CodexConfigurationCollector(_root).CollectAsync(CancellationToken.None);
        Assert.Empty(SessionResumeEvaluator.Evaluate(resume, configuration.Evidence, null));
        Write(Path.Combine(_root, "config.toml"), "model_provider = \"openai\"");
        configuration = await new CodexConfigurationCollector(_root).CollectAsync(CancellationToken.None);
        Assert.Equal("F_SESSION_VISIBILITY_INDEX_GAP", SessionResumeEvaluator.Evaluate(resume, configuration.Evidence, null).Single().FindingId);

        var wsl = await new PlatformEnvironmentCollector(CodexWatchdogPlatformResolver.Resolve(new PlatformProbeInput(
            PlatformOsKind.Linux, _root, "", "", new Dictionary<string, string> { ["WSL_DISTRO_NAME"] = "Ubuntu" }))).CollectAsync(CancellationToken.None);
        Assert.Equal("F_WSL_HOST_MONITOR_REQUIRED", PlatformEnvironmentEvaluator.Evaluate(wsl.Evidence).Single().FindingId);
        Assert.Empty(PlatformEnvironmentEvaluator.Evaluate(wsl.Evidence, WslHostBridgeEvidence.NotWsl with { State = "bridge_readonly" }));
    }

    [Fact]
    public async Task CachedLedgerReusesItsCacheAndRefreshReadsOnFromWhereItStopped()
    {
        var sessions = Path.Combine(_root, "sessions");
        var rollout = Path.Combine(sessions, "rollout-a.jsonl");
        var cachePath = Path.Combine(_root, "cache", "performance-token-cache.json");
        var now = DateTimeOffset.UtcNow;
        Write(rollout, Meta("openai", now), TokenCount(now, 1000, 1000));
        CachedCodexSessionLedgerCollector Collector() =>
            new(sessions, cachePath, maxRecentSessions: 10, deviceLocalTimeZone: TimeZoneInfo.Utc);

        Assert.Empty((await Collector().CollectCachedAsync()).Evidence.Sessions);
        Assert.Equal(1000, (await Collector().RefreshAsync()).Evidence.AggregateTotalUsage.TotalTokens);

        // A total with no last-turn usage: its delta can only come from the cached running total.
        // It is written in two parts, and a refresh between them leaves the half line for later.
        var line = TokenCount(now, 1600, null);
        File.AppendAllText(rollout, line[..25]);
        Assert.Equal(1000, (await Collector().RefreshAsync()).Evidence.AggregateTotalUsage.TotalTokens);
        File.AppendAllText(rollout, line[25..] + "\n");
        Assert.Equal(1000, (await Collector().CollectCachedAsync()).Evidence.AggregateTotalUsage.TotalTokens);
        var refreshed = (await Collector().RefreshAsync()).Evidence;
        Assert.Equal(1600, refreshed.AggregateTotalUsage.TotalTokens);
        Assert.Equal([1000L, 600L], refreshed.TokenEvents.Select(entry => entry.DeltaUsage.TotalTokens));
        Assert.Equal(1600, refreshed.TokenTrend.CurrentDay.Usage!.TotalTokens);

        File.Delete(rollout);
        Assert.Equal(1600, (await Collector().CollectCachedAsync()).Evidence.AggregateTotalUsage.TotalTokens);
        Assert.Empty((await Collector().RefreshAsync()).Evidence.Sessions);
    }

    [Fact]
    public async Task LinuxDesktopProfileListsProcessesThroughPs()
    {
        var source = PlatformProcessSnapshotSourceFactory.Create(CodexWatchdogPlatformResolver.Resolve(new PlatformProbeInput(
            PlatformOsKind.Linux, _root, "", "", new Dictionary<string, string>())));

        Assert.IsType<UnixProcessSnapshotSource>(source);
        var self = Assert.Single(await source.ListAsync(CancellationToken.None), process => process.ProcessId == Environment.ProcessId);
        Assert.True(self.WorkingSetBytes > 0);
        Assert.NotNull(self.ParentProcessId);
    }

    private Task<HealthCheckResult> Scan(string home, string appData, params ProcessSnapshot[] processes)
    {
        var profile = CodexWatchdogPlatformResolver.Resolve(new PlatformProbeInput(
            PlatformOsKind.Linux, _root, "", "", new Dictionary<string, string> { ["CODEX_HOME"] = home }));
        return new HealthCheckRunner(new ListedProcesses(processes)).RunAsync(
            new HealthCheckOptions("quick", home, appData, Directory.CreateDirectory(Path.Combine(_root, "project")).FullName, profile),
            CancellationToken.None);
    }

    private static void Write(string path, params string[] lines)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllLines(path, lines);
    }

    private static string Meta(string provider, DateTimeOffset at) => JsonSerializer.Serialize(new
    {
        timestamp = at.ToString("O"),
        type = "session_meta",
        payload = new { id = "s", timestamp = at.ToString("O"), model_provider = provider }
    });

    private static string TokenCount(DateTimeOffset at, long total, long? last) => JsonSerializer.Serialize(new
    {
        timestamp = at.ToString("O"),
        type = "event_msg",
        payload = new
        {
            type = "token_count",
            info = new Dictionary<string, object>
            {
                ["total_token_usage"] = new { input_tokens = total, total_tokens = total },
                [last is null ? "rate_limits" : "last_token_usage"] = new { input_tokens = last, total_tokens = last }
            }
        }
    });

    private static void CreateStateDatabase(string path, params string[] providers)
    {
        using var connection = new SqliteConnection($"Data Source={path};Pooling=False");
        connection.Open();
        using var create = connection.CreateCommand();
        create.CommandText = "CREATE TABLE threads (id TEXT PRIMARY KEY, model_provider TEXT)";
        create.ExecuteNonQuery();
        foreach (var provider in providers)
        {
            using var insert = connection.CreateCommand();
            insert.CommandText = "INSERT INTO threads (id, model_provider) VALUES ($id, $provider)";
            insert.Parameters.AddWithValue("$id", Guid.NewGuid().ToString());
            insert.Parameters.AddWithValue("$provider", provider);
            insert.ExecuteNonQuery();
        }
    }

    private sealed class ListedProcesses(IReadOnlyList<ProcessSnapshot> processes) : IProcessSnapshotSource
    {
        public Task<IReadOnlyList<ProcessSnapshot>> ListAsync(CancellationToken cancellationToken) => Task.FromResult(processes);
    }
}
