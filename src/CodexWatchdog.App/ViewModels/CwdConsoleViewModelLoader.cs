/*
 * The App's composition root for the CWD console: the loading model in the configured language,
 * and the loaded model built from a health scan (reusing the widget's scan when it is only
 * moments old), the local history count, and the console's services.
 */
using CodexWatchdog.Core;
using CodexWatchdog.Platform;
using CodexWatchdog.Storage;

namespace CodexWatchdog.App.ViewModels;

public static class CwdConsoleViewModelLoader
{
    private static readonly TimeSpan ScanReuseWindow = TimeSpan.FromSeconds(30);

    public static CwdConsoleViewModel LoadInitial()
    {
        var profile = CodexWatchdogPlatformResolver.Resolve();
        return CwdConsoleViewModel.CreateLoading(ResolveLanguage(ConfigStore.LoadOrCreate(profile.ConfigPath)));
    }

    public static async Task<CwdConsoleViewModel> LoadDefaultAsync(CancellationToken cancellationToken = default)
    {
        var scan = HealthConsoleViewModelLoader.LatestScan(ScanReuseWindow)
            ?? await HealthConsoleViewModelLoader.ScanAsync(cancellationToken);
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
