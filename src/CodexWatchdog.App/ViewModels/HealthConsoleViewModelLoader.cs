/*
 * The App's composition root for the widget: resolves the platform profile and the config, runs
 * the health scan over the agent home (as the CLI's check does), records it in the snapshot
 * history, and builds the HealthConsoleViewModel with the real services it hands on to the jobs.
 * The latest scan is kept so the console loader can reuse a scan taken moments before.
 */
using CodexWatchdog.Collectors;
using CodexWatchdog.Core;
using CodexWatchdog.Platform;
using CodexWatchdog.Platform.Windows;
using CodexWatchdog.Storage;

namespace CodexWatchdog.App.ViewModels;

/// <summary>One health scan and the profile, config and process source it ran with.</summary>
public sealed record HealthConsoleScan(
    CodexWatchdogPlatformProfile Profile,
    WatchdogConfig Config,
    IProcessSnapshotSource ProcessSource,
    EvidenceSnapshot Snapshot,
    string OverallStatus,
    string TargetId,
    DateTimeOffset ScannedAt);

public static class HealthConsoleViewModelLoader
{
    private static readonly object LatestScanGate = new();
    private static HealthConsoleScan? _latestScan;

    /// <summary>
    /// The widget's first state, before any scan: the loading state in the configured language,
    /// with the account, voice settings and tool center of the config. A config that can't be read
    /// gives the plain loading state; the scan that follows then lands in the load-failed state.
    /// </summary>
    public static HealthConsoleViewModel LoadInitialShellState(CodexWatchdogPlatformProfile? profile)
    {
        profile ??= CodexWatchdogPlatformResolver.Resolve();
        if (TryLoadConfig(profile.ConfigPath) is not { } config)
        {
            return HealthConsoleViewModel.CreateLoadingState();
        }

        return HealthConsoleViewModel.CreateLoadingState(
            config.Language,
            config.Account,
            profile.ConfigPath,
            config.VoiceInput,
            UiToolCenterService.CreateDefault(profile.ConfigPath));
    }

    public static WatchdogConfig? TryLoadConfig(string configPath)
    {
        try
        {
            return ConfigStore.LoadOrCreate(configPath);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            return null;
        }
    }

    public static HealthConsoleViewModel LoadDefault()
        => Build(Task.Run(() => ScanAsync()).GetAwaiter().GetResult());

    /// <summary>
    /// Runs the scan and appends it to the snapshot history, so the history page and the trend
    /// deltas see every scan the App took.
    /// </summary>
    public static async Task<HealthConsoleScan> ScanAsync(CancellationToken cancellationToken = default)
    {
        var profile = CodexWatchdogPlatformResolver.Resolve();
        var config = ConfigStore.LoadOrCreate(profile.ConfigPath);
        var processSource = PlatformProcessSnapshotSourceFactory.Create(profile);
        var options = new HealthCheckOptions(
            "quick",
            profile.CodexHomePath,
            CodexAppDataDiscovery.Discover(profile.CodexAppDataCandidates).Path,
            Environment.CurrentDirectory,
            PlatformProfile: profile);
        var result = await new HealthCheckRunner(processSource).RunAsync(options, cancellationToken);
        var targetId = BomRepairTargetPolicy.BuildTargetId(DateOnly.FromDateTime(DateTime.Now));
        SnapshotHistoryStore.Append(profile.SnapshotHistoryPath, SnapshotHistoryEntry.FromSnapshot(result.Snapshot, result.OverallStatus, targetId));
        var scan = new HealthConsoleScan(profile, config, processSource, result.Snapshot, result.OverallStatus, targetId, DateTimeOffset.Now);
        lock (LatestScanGate)
        {
            _latestScan = scan;
        }

        return scan;
    }

    /// <summary>
    /// The latest scan when it is younger than maxAge and was taken of the agent home and config
    /// the platform resolves to now, else null.
    /// </summary>
    public static HealthConsoleScan? LatestScan(TimeSpan maxAge)
    {
        var profile = CodexWatchdogPlatformResolver.Resolve();
        lock (LatestScanGate)
        {
            return _latestScan is { } scan
                && DateTimeOffset.Now - scan.ScannedAt <= maxAge
                && scan.Profile.CodexHomePath == profile.CodexHomePath
                && scan.Profile.ConfigPath == profile.ConfigPath ? scan : null;
        }
    }

    public static HealthConsoleViewModel Build(HealthConsoleScan scan)
    {
        var (profile, config, processSource, snapshot, overallStatus, targetId, scannedAt) = scan;
        var configDirectory = Path.GetDirectoryName(profile.ConfigPath) ?? Environment.CurrentDirectory;
        var repairMethodPack = RepairMethodPackCatalog.BuildDefault(null);
        var actionRunner = new SnapshotLowRiskActionRunner(
            snapshot,
            overallStatus,
            Path.Combine(configDirectory, "actions"),
            processSource,
            profile.ActionHistoryPath,
            targetId,
            profile.SnapshotHistoryPath,
            repairMethodPack);
        var history = SnapshotHistoryStore.ReadAll(profile.SnapshotHistoryPath);
        var timeZone = MonitoringDataExportBuilder.ResolveDeviceLocalTimeZone();
        var monitoringSummaries = new[] { MonitoringDataPeriod.Day, MonitoringDataPeriod.Week, MonitoringDataPeriod.Month }
            .Select(period => MonitoringDataExportBuilder.Build(history, period, scannedAt, timeZone))
            .ToArray();
        var feedbackQueuePath = Path.Combine(configDirectory, "feedback-queue.jsonl");
        var feedbackQueue = FeedbackQueueStore.ReadAll(feedbackQueuePath);
        return HealthConsoleViewModel.FromSnapshot(
            snapshot,
            overallStatus,
            config.BomLight.Enabled ? "Not checked" : "Disabled",
            targetId,
            config.BomLight.RepairChatEnabled,
            config.BomLight.BaseUrl,
            config.BomLight.Enabled,
            profile.ConfigPath,
            ActionCenterViewModelMapper.CreateDefaultRows(actionRunner, config.Account),
            new HttpUiBomRepairSender(),
            monitoringDataSummaries: monitoringSummaries,
            feedbackStatus: FeedbackStatusSummaryViewModel.FromConfig(
                config.Feedback,
                feedbackQueuePath,
                feedbackQueue.Count(entry => entry.Status == "pending"),
                feedbackQueue.Count(entry => entry.Status == "sent")),
            repairMethodPackStatus: RepairMethodPackStatusSummaryViewModel.FromManifest(
                repairMethodPack,
                config.RepairMethods,
                ProductEntitlementResolver.FromAccount(config.Account)),
            accountConfig: config.Account,
            voiceInputConfig: config.VoiceInput,
            languagePreference: config.Language,
            actionHistoryEntries: ActionHistoryStore.ReadLatest(profile.ActionHistoryPath, 50),
            toolCenterService: UiToolCenterService.CreateDefault(profile.ConfigPath),
            codexQuietPrecheck: new ProcessCodexQuietPrecheck(processSource),
            repairMethodPack: repairMethodPack,
            boundedTreatmentLoopOrchestrator: CwdExperienceServices.CreateTreatmentLoop(profile, processSource));
    }
}
