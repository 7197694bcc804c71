/*
 * Supplies the default update check, package preparation and package launch services used by the
 * upgrade center, plus a progress-step record for display and an async command for the view. The
 * update service reads the configured feed's manifest and hands it to UpdatePlanner, which decides
 * the outcome; preparation is delegated unchanged to UpdatePackagePreparer. The launcher opens a
 * prepared package through the shell.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;
using System.Windows.Input;
using CodexWatchdog.Collectors;
using CodexWatchdog.Core;
using CodexWatchdog.Storage;

namespace CodexWatchdog.App.ViewModels;

public sealed class DefaultUpgradeCenterUpdateService : IUpgradeCenterUpdateService
{
    public async Task<UpdateCheckResult> CheckAsync(
        UpdateConfig config,
        string currentVersion,
        string platform,
        bool explicitFeed,
        CancellationToken cancellationToken)
    {
        // Without a feed there is nothing to read, so the check reports NoFeedConfigured instead of
        // failing on the request.
        if (string.IsNullOrWhiteSpace(config.FeedUrl))
        {
            return new UpdateCheckResult
            {
                Decision = UpdateDecision.NoFeedConfigured,
                CurrentVersion = currentVersion,
                Reason = "No update feed is configured.",
            };
        }

        var manifest = await UpdateFeedClient.ReadManifestAsync(
            config.FeedUrl,
            cancellationToken).ConfigureAwait(false);
        // The manifest is read only when a feed is set, and the planner receives the caller's
        // explicitFeed flag unchanged.
        return UpdatePlanner.Evaluate(config, manifest, currentVersion, platform, explicitFeed);
    }

    public Task<PreparedUpdatePackage> PrepareAsync(
        UpdateAsset asset,
        string version,
        string outputDirectory,
        CancellationToken cancellationToken)
        => UpdatePackagePreparer.PrepareAsync(asset, version, outputDirectory, cancellationToken);
}

public sealed class DefaultUpgradePackageLauncher : IUpgradePackageLauncher
{
    public bool Open(string packagePath)
    {
        if (string.IsNullOrWhiteSpace(packagePath) || !File.Exists(packagePath))
        {
            return false;
        }

        try
        {
            // Shell execution opens the file with whatever handler the system associates with it;
            // a Win32Exception from the start turns into false, while other exceptions still
            // propagate.
            Process.Start(new ProcessStartInfo(packagePath) { UseShellExecute = true });
            return true;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return false;
        }
    }
}

public sealed record UpgradeCenterProgressStepViewModel(
    int Number,
    string Label,
    string State)
{
    public string NumberText => Number.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Any state other than Done or Current, including an unknown string, shows as waiting.
    /// </summary>
    public string StateBrush => State switch
    {
        "Done" => "#087443",
        "Current" => "#D18A00",
        _ => "#98A2B3",
    };

    public string StateText => State switch
    {
        "Done" => "OK",
        "Current" => "NOW",
        _ => "WAIT",
    };
}

internal sealed class AsyncRelayCommand : ICommand, ICanRaiseCanExecuteChanged
{
    private readonly Func<Task> _execute;
    private readonly Func<bool> _canExecute;
    /// <summary>
    /// Set while _execute runs so CanExecute reports false, which blocks a second start of the same
    /// command until the first finishes.
    /// </summary>
    private bool _running;

    public AsyncRelayCommand(Func<Task> execute, Func<bool> canExecute)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    public void RaiseCanExecuteChanged()
        => CanExecuteChanged?.Invoke(this, EventArgs.Empty);

    public bool CanExecute(object? parameter) => !_running && _canExecute();

    public async void Execute(object? parameter)
    {
        if (!CanExecute(parameter))
        {
            return;
        }

        try
        {
            _running = true;
            RaiseCanExecuteChanged();
            // ConfigureAwait(true) resumes on the captured context, so the finally block and the
            // event raise run on the context where the command started.
            await _execute().ConfigureAwait(true);
        }
        finally
        {
            // The finally block clears the flag even if _execute throws, so the command can run
            // again; the exception then leaves this async void method.
            _running = false;
            RaiseCanExecuteChanged();
        }
    }
}
