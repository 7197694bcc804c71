using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using CodexWatchdog.App.ViewModels;
using CodexWatchdog.App.Views;
using CodexWatchdog.Core;
using CodexWatchdog.Platform;
using CodexWatchdog.Storage;

[assembly: AvaloniaTestApplication(typeof(CodexWatchdog.Tests.AppShellTestApp))]

namespace CodexWatchdog.Tests;

public static class AppShellTestApp
{
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<CodexWatchdog.App.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

[CollectionDefinition("App shell", DisableParallelization = true)]
public sealed class AppShellCollection;

/// <summary>
/// The App as it starts: a made-up agent home and program folders pointed at through the
/// environment the platform resolver reads, and a listener on 127.0.0.1 for the feedback
/// endpoint and the update feed.
/// </summary>
[Collection("App shell")]
public sealed class AppShellTests : IDisposable
{
    private static readonly string[] Variables = ["CODEX_HOME", "XDG_CONFIG_HOME", "XDG_DATA_HOME"];
    private readonly string _root = Directory.CreateTempSubdirectory("cwd-app-").FullName;
    private readonly Dictionary<string, string?> _saved = Variables.ToDictionary(name => name, Environment.GetEnvironmentVariable);
    private readonly LocalServer _server;
    private readonly ConcurrentQueue<JsonObject> _posted = new();
    private readonly Dictionary<string, byte[]> _served = [];
    private readonly string _baseUrl;
    private readonly string _rollout;

    public AppShellTests()
    {
        Environment.SetEnvironmentVariable("CODEX_HOME", Path.Combine(_root, "agent"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(_root, "config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(_root, "data"));
        _rollout = Path.Combine(_root, "agent", "sessions", "2026", "rollout-a.jsonl");
        Directory.CreateDirectory(Path.GetDirectoryName(_rollout)!);
        File.WriteAllLines(_rollout, [Meta(), TokenCount(12_000, 12_000), TokenCount(45_000, 33_000)]);
        // The agent's desktop log under the program folders holds one warning the scan reports.
        Directory.CreateDirectory(Path.Combine(_root, "config", "Codex", "logs"));
        File.WriteAllText(Path.Combine(_root, "config", "Codex", "logs", "main.log"), "possible cybersecurity risk detected\n");
        Directory.CreateDirectory(Path.Combine(_root, "data"));

        _server = new LocalServer(ServeAsync);
        _baseUrl = _server.Url;
    }

    private static string ConfigPath => CodexWatchdogPlatformResolver.Resolve().ConfigPath;

    public void Dispose()
    {
        _server.Dispose();
        foreach (var (name, value) in _saved) Environment.SetEnvironmentVariable(name, value);
        Directory.Delete(_root, recursive: true);
    }

    [AvaloniaFact]
    public async Task StartUpShowsTheScanStatusAndTokenCountersSendsTheHeartbeatAndExits()
    {
        ConfigStore.Save(ConfigPath, WatchdogConfig.CreateDefault() with { Feedback = new FeedbackConfig { EndpointUrl = _baseUrl + "api/feedback" } });
        var window = new MainWindow();
        Assert.Equal("UNKNOWN", ((HealthConsoleViewModel)(window.DataContext = HealthConsoleViewModelLoader.LoadInitialShellState(null))).OverallStatus);

        window.Show();
        var model = await Until(() => window.DataContext as HealthConsoleViewModel is { SnapshotId: not "loading" } loaded ? loaded : null);

        Assert.Equal("WARN", model.OverallStatus);
        Assert.Equal(1, model.FindingCount);
        Assert.Equal("45K", model.WidgetDailyTokenText);
        Assert.Equal(45_000, model.TokenLedger.Usage.TotalTokens);
        var heartbeat = await Until(() => _posted.FirstOrDefault(body => body.ContainsKey("device_name")));
        Assert.Equal(ConfigStore.LoadOrCreate(ConfigPath).Feedback.AnonymousInstallId, (string?)heartbeat["anonymous_install_id"]);
        // With LCpt neither installed nor enabled, the cooperative exit lets the program end.
        Assert.True(await window.LcptHost.TryExitAsync(CancellationToken.None));
        window.CooperativeExitConfirmed = true;
        window.Close();
    }

    [AvaloniaFact]
    public async Task LoadFailureLandsInTheLoadFailedStateAndIsReportedWhereTheConfigSaysSo()
    {
        ConfigStore.Save(ConfigPath, WatchdogConfig.CreateDefault() with { Feedback = new FeedbackConfig { EndpointUrl = _baseUrl + "api/feedback" } });
        // The snapshot history can't be written: the scan fails after collecting.
        Directory.CreateDirectory(CodexWatchdogPlatformResolver.Resolve().SnapshotHistoryPath);
        var window = new MainWindow();
        window.Show();

        var model = await Until(() => window.DataContext as HealthConsoleViewModel is { SnapshotId: "load-failed" } failed ? failed : null);
        Assert.Equal("UNKNOWN", model.OverallStatus);
        var report = await Until(() => _posted.FirstOrDefault(body => body.ContainsKey("report_id")));
        Assert.Equal("AppException", (string?)report["kind"]);
        Assert.Equal("CRITICAL", (string?)report["status"]);

        ConfigStore.Save(ConfigPath, WatchdogConfig.CreateDefault() with { Feedback = new FeedbackConfig { Enabled = false, EndpointUrl = _baseUrl + "api/feedback" } });
        Assert.False((await DeviceHeartbeatReporter.TrySendDefaultAsync(ConfigPath)).Accepted);
        Assert.DoesNotContain(_posted, body => body.ContainsKey("device_name"));
        window.CooperativeExitConfirmed = true;
        window.Close();
    }

    [AvaloniaFact]
    public async Task ConsolePagesShowTheScanAndRefreshRescans()
    {
        var console = await CwdConsoleViewModelLoader.LoadDefaultAsync();
        Assert.Equal("45K", console.TodayTokenText);
        Assert.Equal(1, console.HistoryCount);
        console.SelectPage(CwdPrimaryPage.History);
        Assert.True(console.IsHistoryVisible);

        File.AppendAllLines(_rollout, [TokenCount(60_000, 15_000)]);
        await console.RefreshAsync();

        Assert.Equal("60K", console.TodayTokenText);
        Assert.Equal(2, console.HistoryCount);
        Assert.True(console.IsHistoryVisible);
    }

    [AvaloniaFact]
    public async Task PerformanceBoardLoadsEachRangeRefreshesAndExports()
    {
        var board = PerformanceBoardViewModel.CreateDefault("en");
        // The first load reads the token cache and refreshes it in the background.
        await Until(async () => { await board.RefreshAsync(CancellationToken.None); return board.Board.TokenEventCount > 0 ? board : null; });
        // Opened again, the board reads the filled cache straight away.
        Assert.Equal(45_000, PerformanceBoardViewModel.CreateDefault("en").Board.TokenUsage.TotalTokens);

        foreach (var range in new[] { PerformanceBoardRange.Today, PerformanceBoardRange.NaturalMonth, PerformanceBoardRange.Last30Days })
        {
            await board.SelectRangeAsync(range, CancellationToken.None);
            Assert.Equal(range, board.Board.Range);
            Assert.Equal(45_000, board.Board.TokenUsage.TotalTokens);
        }

        await board.ExportAsync(CancellationToken.None);
        var exported = JsonNode.Parse(File.ReadAllText(board.ExportStatusText))!;
        Assert.Equal("Last30Days", (string?)exported["range"]);
        Assert.StartsWith(Path.Combine(_root, "data", "CodexWatchdog", "exports"), board.ExportStatusText);
    }

    [AvaloniaFact]
    public async Task UpgradeCenterFindsTheNewerVersionPreparesItAndTellsNoUpdateFromAnUnreachableFeed()
    {
        var package = Encoding.UTF8.GetBytes("lcwd 9.1.0 package");
        _served["files/lcwd-9.1.0-linux.zip"] = package;
        _served["updates.json"] = Manifest("9.1.0", package);
        _served["current.json"] = Manifest(ProductInfo.Version, package);
        var model = HealthConsoleViewModelLoader.LoadInitialShellState(null);

        var upgrade = UpgradeCenterWithFeed(model, _baseUrl + "updates.json");
        await upgrade.RunPrimaryUpdateActionAsync(CancellationToken.None);
        Assert.Equal("Update available", upgrade.StatusText);
        Assert.Equal("v9.1.0", upgrade.LatestVersionText);
        await upgrade.RunPrimaryUpdateActionAsync(CancellationToken.None);
        Assert.StartsWith("Prepared", upgrade.StatusText);
        var prepared = Directory.GetFiles(Path.Combine(Path.GetDirectoryName(ConfigPath)!, "updates"), "*.zip", SearchOption.AllDirectories).Single();
        Assert.Equal(package, File.ReadAllBytes(prepared));

        var current = UpgradeCenterWithFeed(model, _baseUrl + "current.json");
        await current.RunPrimaryUpdateActionAsync(CancellationToken.None);
        Assert.Equal("Up to date", current.StatusText);

        var unreachable = UpgradeCenterWithFeed(model, "http://127.0.0.1:1/updates.json");
        await unreachable.RunPrimaryUpdateActionAsync(CancellationToken.None);
        Assert.StartsWith("Check failed", unreachable.StatusText);
    }

    private static UpgradeCenterViewModel UpgradeCenterWithFeed(HealthConsoleViewModel model, string feedUrl)
    {
        ConfigStore.Save(ConfigPath, WatchdogConfig.CreateDefault() with { Language = "en", Update = new UpdateConfig { FeedUrl = feedUrl } });
        return UpgradeCenterViewModel.FromHealthConsole(model);
    }

    private byte[] Manifest(string version, byte[] package) => JsonSerializer.SerializeToUtf8Bytes(new UpdateManifest
    {
        LatestVersion = version,
        ReleaseNotes = "Served by the test feed.",
        Assets =
        [
            new UpdateAsset
            {
                Platform = "linux",
                Url = _baseUrl + "files/lcwd-9.1.0-linux.zip",
                Sha256 = Convert.ToHexString(SHA256.HashData(package)).ToLowerInvariant(),
                SizeBytes = package.Length
            }
        ]
    }, WatchdogJson.Options);

    private async Task ServeAsync(HttpListenerContext context)
    {
        var path = context.Request.Url!.AbsolutePath.TrimStart('/');
        if (context.Request.HttpMethod == "POST")
        {
            using var reader = new StreamReader(context.Request.InputStream);
            _posted.Enqueue(JsonNode.Parse(await reader.ReadToEndAsync())!.AsObject());
        }
        else if (_served.TryGetValue(path, out var body))
        {
            await context.Response.OutputStream.WriteAsync(body);
        }
        else
        {
            context.Response.StatusCode = 404;
        }
    }

    private static async Task<T> Until<T>(Func<T?> read) where T : class
        => await Until(() => Task.FromResult(read()));

    private static async Task<T> Until<T>(Func<Task<T?>> read) where T : class
    {
        for (var attempt = 0; attempt < 200; attempt++)
        {
            if (await read() is { } value) return value;
            await Task.Delay(50);
        }
        throw new TimeoutException("The App did not reach the expected state.");
    }

    private static string Meta() => JsonSerializer.Serialize(new
    {
        timestamp = DateTimeOffset.UtcNow.AddMinutes(-5).ToString("O"),
        type = "session_meta",
        payload = new { id = "s1", timestamp = DateTimeOffset.UtcNow.AddMinutes(-5).ToString("O"), model_provider = "openai" }
    });

    private static string TokenCount(long total, long last) => JsonSerializer.Serialize(new
    {
        timestamp = DateTimeOffset.UtcNow.AddMinutes(-1).ToString("O"),
        type = "event_msg",
        payload = new
        {
            type = "token_count",
            info = new
            {
                total_token_usage = new { input_tokens = total * 8 / 10, output_tokens = total * 2 / 10, total_tokens = total },
                last_token_usage = new { input_tokens = last, total_tokens = last }
            }
        }
    });
}
