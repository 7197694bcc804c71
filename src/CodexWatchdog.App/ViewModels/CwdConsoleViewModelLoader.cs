/*
 * The App's composition root for the CWD console: the loading model in the configured language,
 * and the loaded model built from a health scan (reusing the widget's scan when it is only
 * moments old), the local history count, and the console's services.
 */
using CodexWatchdog.App.Reporting;
using CodexWatchdog.Core;
using CodexWatchdog.Platform;
using CodexWatchdog.Storage;

namespace CodexWatchdog.App.ViewModels;

public static class CwdConsoleViewModelLoader
{
    private static readonly TimeSpan ScanReuseWindow = TimeSpan.FromSeconds(30);

    public static CwdConsoleViewModel LoadInitial()
    {
        var config = HealthConsoleViewModelLoader.TryLoadConfig(CodexWatchdogPlatformResolver.Resolve().ConfigPath);
        return CwdConsoleViewModel.CreateLoading(config is null ? null : ResolveLanguage(config));
    }

    /// <summary>
    /// A scan that fails gives the load-failed model (the failure is logged); only cancellation
    /// reaches the caller.
    /// </summary>
    public static async Task<CwdConsoleViewModel> LoadDefaultAsync(CancellationToken cancellationToken = default)
    {
        HealthConsoleScan scan;
        try
        {
            scan = HealthConsoleViewModelLoader.LatestScan(ScanReuseWindow)
                ?? await Task.Run(() => HealthConsoleViewModelLoader.ScanAsync(cancellationToken), cancellationToken);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            CwdDiagnostics.Warning(nameof(CwdConsoleViewModelLoader), "Health collection for the console failed.", exception);
            return CwdConsoleViewModel.CreateLoadFailed("health_collection_failed", null);
        }

        var model = FromScan(scan);
        await CwdExperienceServices.ConfigureAsync(model, scan.Profile, scan.Config, scan.ProcessSource, cancellationToken: cancellationToken);
        return model;
    }

    /// <summary>The console model of one scan, in the config's language.</summary>
    public static CwdConsoleViewModel FromScan(HealthConsoleScan scan, string? language = null)
    {
        var historyCount = SnapshotHistoryStore.ReadAll(scan.Profile.SnapshotHistoryPath).Count;
        return CwdConsoleViewModel.FromSnapshot(scan.Snapshot, historyCount, DateTimeOffset.Now, language ?? ResolveLanguage(scan.Config));
    }

    private static string ResolveLanguage(WatchdogConfig config)
        => LocalizationPreference.Resolve(config.Language, System.Globalization.CultureInfo.CurrentUICulture);
}
