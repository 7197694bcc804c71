/*
 * Backs an update screen. Construction goes through the factory methods, which fill in defaults, a
 * feed and a prepared-package folder, then seed an idle progress state and the display state from
 * an initial check result. The owner's commands call an async check, which stores a fresh result,
 * or an async prepare, which downloads, verifies, stages and may launch an installer. Both async
 * paths bracket their work with BeginOperation/EndOperation, which own the shared cancellation
 * source and the busy flag that gates the commands. Each step pushes texts and step states through
 * ApplyProgressState. Each property setter raises PropertyChanged, plus events for the values
 * derived from it.
 */
using System.ComponentModel;
using System.Globalization;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using CodexWatchdog.Core;
using CodexWatchdog.Platform;
using CodexWatchdog.Storage;

namespace CodexWatchdog.App.ViewModels;

/// <summary>
/// Binding source for the upgrade center. Its shared mutable state is the current check result, the
/// feed, the config and the prepared package, and the async commands rewrite that state as they
/// complete.
/// </summary>
public sealed class UpgradeCenterViewModel : INotifyPropertyChanged
{
    private const string DefaultWindowsUpdateFeed = "https://updates.example/updates-windows.json";
    private readonly ProductVersionManifest _versionManifest;
    private readonly IUpgradeCenterUpdateService _updateService;
    private readonly IUpgradePackageLauncher _packageLauncher;
    private readonly string _languagePreference;
    /// <summary>
    /// Latest check result. PrepareCurrentUpdateAsync treats a null Asset here as "not checked yet"
    /// and runs a check first.
    /// </summary>
    private UpdateCheckResult _result;
    /// <summary>
    /// Replaced after each successful check by the copy that forced Enabled and the feed, so later
    /// checks reuse it.
    /// </summary>
    private UpdateConfig _updateConfig;
    private string _feedSource;
    /// <summary>
    /// Folder where packages are staged. After a prepare it becomes the directory that actually
    /// holds the package file.
    /// </summary>
    private string _preparedPath;
    private string _platform;
    /// <summary>
    /// Null until a prepare succeeds. Its presence alone enables ApplyAfterRestartCommand, even
    /// after a later check.
    /// </summary>
    private PreparedUpdatePackage? _preparedPackage;
    private string _currentVersionText = "";
    private string _latestVersionText = "";
    private string _channelText = "";
    private string _statusText = "";
    private string _releaseNotesText = "";
    private bool _primaryUpdateActionIsInstall;
    private IReadOnlyList<UpgradeCenterRowViewModel> _releaseGateRows = [];
    private IReadOnlyList<UpgradeCenterRowViewModel> _versionLedgerRows = [];
    private bool _prepareUpdateEnabled;
    private bool _applyAfterRestartEnabled;
    private bool _operationInProgress;
    private int _progressPercent;
    private string _progressStageText = "";
    private string _progressDetailText = "";
    private string _progressChunkText = "";
    private string _progressSpeedText = "";
    private string _progressEtaText = "";
    private string _progressRecentEventText = "";
    private IReadOnlyList<UpgradeCenterProgressStepViewModel> _progressSteps = [];
    /// <summary>
    /// Last stage passed to ApplyProgressState. The cancel and failure handlers in
    /// PrepareCurrentUpdateAsync report against it.
    /// </summary>
    private UpgradeProgressStage _progressStage;
    /// <summary>
    /// Non-null only between BeginOperation and EndOperation. CancelCurrentOperation cancels
    /// through it.
    /// </summary>
    private CancellationTokenSource? _operationCancellation;

    private UpgradeCenterViewModel(
        UpdateCheckResult result,
        ProductVersionManifest versionManifest,
        string feedSource,
        string preparedPath,
        string languagePreference,
        UpdateConfig updateConfig,
        string platform,
        IUpgradeCenterUpdateService updateService,
        IUpgradePackageLauncher packageLauncher)
    {
        _result = result;
        _versionManifest = versionManifest;
        _feedSource = feedSource;
        _preparedPath = preparedPath;
        _languagePreference = languagePreference;
        _updateConfig = updateConfig;
        // A blank platform falls back to "windows", which is also the only key that gets a default
        // feed.
        _platform = string.IsNullOrWhiteSpace(platform) ? "windows" : platform;
        _updateService = updateService;
        _packageLauncher = packageLauncher;
        // UI language is resolved once here, so every text in this instance stays in that
        // language.
        Ui = AppUiText.For(LocalizationPreference.Resolve(languagePreference, CultureInfo.CurrentUICulture));
        // With notify false, the setters still raise their own events, but no handler can be
        // attached yet at this point in construction.
        ApplyProgressState(
            UpgradeProgressStage.Check,
            0,
            Ui.Language == "zh" ? "空闲" : "Idle",
            Ui.Language == "zh" ? "等待用户检查或安装更新。" : "Waiting for the owner to check or install an update.",
            "",
            "",
            "",
            notify: false);
        // Runs before the command properties are assigned. RaiseCommandStatesChanged copes with
        // that because the `as` casts yield null and the `?.` calls are skipped.
        ApplyDisplayState(result, preparedPath, notify: false);
        IgnoreThisVersionCommand = new RelayCommand(() => { }, () => true);
        RemindLaterCommand = new RelayCommand(() => { }, () => true);
        // Commands pass CancellationToken.None, so an operation started from the UI can only be
        // stopped through CancelUpdateCommand and the linked source.
        PrepareUpdateCommand = new AsyncRelayCommand(
            () => PrepareCurrentUpdateAsync(CancellationToken.None),
            () => PrepareUpdateEnabled && !OperationInProgress);
        // Unlike the prepare and primary commands, this one is not blocked while an operation is
        // running.
        ApplyAfterRestartCommand = new RelayCommand(OpenPreparedPackage, () => ApplyAfterRestartEnabled);
        PrimaryUpdateActionCommand = new AsyncRelayCommand(
            () => RunPrimaryUpdateActionAsync(CancellationToken.None),
            () => !OperationInProgress);
        CancelUpdateCommand = new RelayCommand(CancelCurrentOperation, () => OperationInProgress);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public AppUiText Ui { get; }

    public string TitleText => Ui.UpgradeCenterTitle;
    public string CurrentVersionText { get => _currentVersionText; private set => SetProperty(ref _currentVersionText, value); }
    public string LatestVersionText { get => _latestVersionText; private set => SetProperty(ref _latestVersionText, value); }
    public string ChannelText { get => _channelText; private set => SetProperty(ref _channelText, value); }
    /// <summary>
    /// OwnerActionText mirrors this value, so a change here also raises OwnerActionText.
    /// </summary>
    public string StatusText
    {
        get => _statusText;
        private set
        {
            if (SetProperty(ref _statusText, value))
            {
                OnPropertyChanged(nameof(OwnerActionText));
            }
        }
    }
    public string OwnerActionText => StatusText;
    public string PrimaryUpdateActionText => PrimaryUpdateActionIsInstall ? Ui.InstallUpdate : Ui.CheckForUpdates;
    public string ReleaseNotesText { get => _releaseNotesText; private set => SetProperty(ref _releaseNotesText, value); }
    /// <summary>
    /// The setter copies into a new array. That makes every assignment a new reference, so
    /// SetProperty always raises the event, and later changes to the caller's list do not leak into
    /// the view.
    /// </summary>
    public IReadOnlyList<UpgradeCenterRowViewModel> ReleaseGateRows
    {
        get => _releaseGateRows;
        private set => SetProperty(ref _releaseGateRows, value.ToArray().AsReadOnly());
    }

    public IReadOnlyList<UpgradeCenterRowViewModel> VersionLedgerRows
    {
        get => _versionLedgerRows;
        private set => SetProperty(ref _versionLedgerRows, value.ToArray().AsReadOnly());
    }

    /// <summary>
    /// Enabling feeds the CanExecute of PrepareUpdateCommand, so any change re-queries all command
    /// states.
    /// </summary>
    public bool PrepareUpdateEnabled
    {
        get => _prepareUpdateEnabled;
        private set
        {
            if (SetProperty(ref _prepareUpdateEnabled, value))
            {
                RaiseCommandStatesChanged();
            }
        }
    }

    /// <summary>
    /// Chooses whether the primary button prepares or checks. Its label is derived, so the label
    /// event is raised with it.
    /// </summary>
    public bool PrimaryUpdateActionIsInstall
    {
        get => _primaryUpdateActionIsInstall;
        private set
        {
            if (SetProperty(ref _primaryUpdateActionIsInstall, value))
            {
                OnPropertyChanged(nameof(PrimaryUpdateActionText));
            }
        }
    }
    public bool ApplyAfterRestartEnabled
    {
        get => _applyAfterRestartEnabled;
        private set
        {
            if (SetProperty(ref _applyAfterRestartEnabled, value))
            {
                RaiseCommandStatesChanged();
            }
        }
    }
    /// <summary>
    /// This is the busy flag read by the CanExecute of the prepare, primary and cancel commands.
    /// Flipping it refreshes all of them and the status label.
    /// </summary>
    public bool OperationInProgress
    {
        get => _operationInProgress;
        private set
        {
            if (SetProperty(ref _operationInProgress, value))
            {
                RaiseCommandStatesChanged();
                OnPropertyChanged(nameof(OperationStatusText));
            }
        }
    }

    public string OperationStatusText => OperationInProgress
        ? Ui.Language == "zh" ? "进行中" : "In progress"
        : Ui.Language == "zh" ? "待命" : "Idle";

    /// <summary>
    /// The value is clamped before the comparison. For example, 120 is stored as 100, and setting
    /// 100 again raises nothing.
    /// </summary>
    public int ProgressPercent
    {
        get => _progressPercent;
        private set
        {
            if (SetProperty(ref _progressPercent, Math.Clamp(value, 0, 100)))
            {
                OnPropertyChanged(nameof(ProgressPercentText));
            }
        }
    }

    public string ProgressPercentText => $"{ProgressPercent}%";

    public string ProgressStageText
    {
        get => _progressStageText;
        private set => SetProperty(ref _progressStageText, value);
    }

    public string ProgressDetailText
    {
        get => _progressDetailText;
        private set => SetProperty(ref _progressDetailText, value);
    }

    public string ProgressChunkText
    {
        get => _progressChunkText;
        private set => SetProperty(ref _progressChunkText, value);
    }

    public string ProgressSpeedText
    {
        get => _progressSpeedText;
        private set => SetProperty(ref _progressSpeedText, value);
    }

    public string ProgressEtaText
    {
        get => _progressEtaText;
        private set => SetProperty(ref _progressEtaText, value);
    }

    public string ProgressRecentEventText
    {
        get => _progressRecentEventText;
        private set => SetProperty(ref _progressRecentEventText, value);
    }

    public IReadOnlyList<UpgradeCenterProgressStepViewModel> ProgressSteps
    {
        get => _progressSteps;
        private set => SetProperty(ref _progressSteps, value.ToArray().AsReadOnly());
    }

    public ICommand IgnoreThisVersionCommand { get; }
    public ICommand RemindLaterCommand { get; }
    public ICommand PrepareUpdateCommand { get; }
    public ICommand ApplyAfterRestartCommand { get; }
    public ICommand PrimaryUpdateActionCommand { get; }
    public ICommand CancelUpdateCommand { get; }

    /// <summary>
    /// Builds a screen that reports updates as disabled, with the current version as both current
    /// and latest. It uses the Windows default feed and an empty prepared path.
    /// </summary>
    public static UpgradeCenterViewModel CreateDefault()
    {
        var result = new UpdateCheckResult
        {
            Decision = UpdateDecision.Disabled,
            CurrentVersion = ProductInfo.Version,
            LatestVersion = ProductInfo.Version,
            Reason = "Update checks are disabled.",
        };
        return FromUpdateResult(result, ProductInfo.Manifest, DefaultWindowsUpdateFeed, "", "auto", platform: "windows");
    }

    /// <summary>
    /// Reconstructs a check result from the health console's stored status. That result carries no
    /// Asset, so the first prepare triggers a fresh check.
    /// </summary>
    public static UpgradeCenterViewModel FromHealthConsole(HealthConsoleViewModel model)
    {
        if (model is null)
        {
            return CreateDefault();
        }

        // The detected platform decides the default feed. Kinds not listed map to "windows".
        var platform = UpdatePlatformKey(CodexWatchdogPlatformResolver.Resolve());
        var config = LoadConfigOrDefault(model.ConfigPath);
        // A configured feed URL wins. Otherwise only Windows gets the built-in feed, and other
        // platforms get an empty string.
        var feedSource = string.IsNullOrWhiteSpace(config.Update.FeedUrl) ? DefaultFeedSource(platform) : config.Update.FeedUrl;
        var latestVersion = string.IsNullOrWhiteSpace(model.UpdateStatus.LatestVersion)
            ? ProductInfo.Version
            : model.UpdateStatus.LatestVersion;
        // UpdateAvailable is derived from the parsed decision. If the status text does not parse,
        // Decision becomes Disabled.
        var result = new UpdateCheckResult
        {
            Decision = Enum.TryParse<UpdateDecision>(model.UpdateStatus.Decision, out var decision) ? decision : UpdateDecision.Disabled,
            UpdateAvailable = decision == UpdateDecision.UpdateAvailable,
            CurrentVersion = ProductInfo.Version,
            LatestVersion = latestVersion,
            ReleaseNotes = model.UpdateStatus.Detail,
            Reason = model.UpdateStatus.StatusText,
        };

        return FromUpdateResult(
            result,
            ProductInfo.Manifest,
            feedSource,
            BuildPreparedDirectory(model.ConfigPath, latestVersion),
            model.LanguagePreference,
            config.Update with { FeedUrl = feedSource },
            platform);
    }

    /// <summary>
    /// Common entry point. Result and manifest must not be null. Missing config, service and
    /// launcher get defaults, so tests can inject the two services.
    /// </summary>
    public static UpgradeCenterViewModel FromUpdateResult(
        UpdateCheckResult result,
        ProductVersionManifest versionManifest,
        string feedSource,
        string preparedPath,
        string languagePreference = "auto",
        UpdateConfig? updateConfig = null,
        string platform = "windows",
        IUpgradeCenterUpdateService? updateService = null,
        IUpgradePackageLauncher? packageLauncher = null)
    {
        ArgumentNullException.ThrowIfNull(result);
        ArgumentNullException.ThrowIfNull(versionManifest);

        // Without an explicit config, the default config's update section is copied with this
        // feed. `with` binds tighter than `??`, so it applies only to the default.
        var resolvedUpdateConfig = updateConfig ?? WatchdogConfig.CreateDefault().Update with { FeedUrl = feedSource };

        return new UpgradeCenterViewModel(
            result,
            versionManifest,
            feedSource,
            preparedPath,
            languagePreference,
            resolvedUpdateConfig,
            platform,
            updateService ?? new DefaultUpgradeCenterUpdateService(),
            packageLauncher ?? new DefaultUpgradePackageLauncher());
    }

    /// <summary>
    /// Refreshes _result from the feed. If no feed can be resolved, it reports NoFeedConfigured
    /// without marking an operation as running.
    /// </summary>
    public async Task CheckForUpdatesAsync(CancellationToken cancellationToken)
    {
        // Example: on "linux" with an empty stored feed, DefaultFeedSource returns "" and the
        // method takes the early return below.
        var feed = string.IsNullOrWhiteSpace(_feedSource) ? DefaultFeedSource(_platform) : _feedSource;
        if (string.IsNullOrWhiteSpace(feed))
        {
            ApplyDisplayState(
                new UpdateCheckResult
                {
                    Decision = UpdateDecision.NoFeedConfigured,
                    CurrentVersion = ProductInfo.Version,
                    Reason = "No update feed is configured.",
                },
                _preparedPath,
                notify: true);
            ApplyProgressState(
                UpgradeProgressStage.Check,
                100,
                StageLabel(UpgradeProgressStage.Check, Ui),
                Ui.Language == "zh" ? "没有配置更新 feed。" : "No update feed is configured.",
                "00/00",
                "",
                Ui.Language == "zh" ? "最近：检查停止，缺少 feed。" : "Recent: check stopped; feed is missing.");
            return;
        }

        try
        {
            // The linked source lets both the caller's token and CancelUpdateCommand stop the
            // check. The using disposes the source when the try block exits.
            using var operation = BeginOperation(cancellationToken);
            StatusText = Ui.Language == "zh" ? "正在检查更新..." : "Checking for updates...";
            ApplyProgressState(
                UpgradeProgressStage.Check,
                12,
                StageLabel(UpgradeProgressStage.Check, Ui),
                Ui.Language == "zh" ? "正在读取更新 feed..." : "Reading update feed...",
                "01/05",
                Ui.Language == "zh" ? "网络中" : "network",
                Ui.Language == "zh" ? "最近：开始检查更新。" : "Recent: update check started.");
            // An owner-triggered check forces Enabled to true, so it runs even when automatic
            // checks are turned off in the config.
            var explicitConfig = _updateConfig with { Enabled = true, FeedUrl = feed };
            var result = await _updateService
                .CheckAsync(explicitConfig, ProductInfo.Version, _platform, explicitFeed: true, operation.Token)
                .ConfigureAwait(true);
            // Feed and config are committed only after the service returned, so a failed or
            // canceled check leaves them unchanged.
            _feedSource = feed;
            _updateConfig = explicitConfig;
            ApplyDisplayState(result, _preparedPath, notify: true);
            ApplyProgressState(
                UpgradeProgressStage.Check,
                100,
                StageLabel(UpgradeProgressStage.Check, Ui),
                ResolveCheckProgressDetail(result, Ui),
                BuildChunkText(result.Asset, currentStep: 1, totalSteps: 1),
                Ui.Language == "zh" ? "已完成" : "done",
                Ui.Language == "zh" ? "最近：" + ResolveStatusText(result, Ui) + "。" : "Recent: " + ResolveStatusText(result, Ui) + ".",
                result.Asset);
        }
        catch (OperationCanceledException)
        {
            // Cancellation keeps the current percent and chunk text, leaving the progress view
            // frozen where it stopped.
            StatusText = Ui.Language == "zh" ? "检查已取消" : "Check canceled";
            ApplyProgressState(
                UpgradeProgressStage.Check,
                ProgressPercent,
                StageLabel(UpgradeProgressStage.Check, Ui),
                StatusText,
                ProgressChunkText,
                "",
                Ui.Language == "zh" ? "最近：用户取消检查。" : "Recent: owner canceled check.");
        }
        catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException or IOException)
        {
            StatusText = Ui.Language == "zh" ? "检查失败: " + ex.Message : "Check failed: " + ex.Message;
            ApplyProgressState(
                UpgradeProgressStage.Check,
                100,
                StageLabel(UpgradeProgressStage.Check, Ui),
                StatusText,
                "00/00",
                "",
                Ui.Language == "zh" ? "最近：检查失败。" : "Recent: check failed.");
        }
        finally
        {
            EndOperation();
        }
    }

    /// <summary>
    /// The primary button's single handler. PrimaryUpdateActionIsInstall, set from the last
    /// result's UpdateAvailable, decides between preparing and checking.
    /// </summary>
    public async Task RunPrimaryUpdateActionAsync(CancellationToken cancellationToken)
    {
        if (PrimaryUpdateActionIsInstall)
        {
            await PrepareCurrentUpdateAsync(cancellationToken).ConfigureAwait(true);
            return;
        }

        await CheckForUpdatesAsync(cancellationToken).ConfigureAwait(true);
    }

    /// <summary>
    /// Downloads and verifies the asset of the current result, stages it, and opens it when
    /// verified.
    /// </summary>
    public async Task PrepareCurrentUpdateAsync(CancellationToken cancellationToken)
    {
        // A result without an asset, such as one built by FromHealthConsole, is refreshed first.
        // That check runs and ends its own operation before this one begins.
        if (_result.Asset is null)
        {
            await CheckForUpdatesAsync(cancellationToken).ConfigureAwait(true);
        }

        // This guard also covers a check that failed or was canceled, since those leave _result
        // without an update or asset.
        if (!_result.UpdateAvailable || _result.Asset is null)
        {
            StatusText = Ui.Language == "zh" ? "没有可准备的更新包" : "No update package to prepare";
            return;
        }

        try
        {
            // The busy flag is raised only after the guard, so the "nothing to prepare" path never
            // disables the commands.
            using var operation = BeginOperation(cancellationToken);
            StatusText = Ui.Language == "zh" ? "正在准备更新包..." : "Preparing update package...";
            var outputDirectory = string.IsNullOrWhiteSpace(_preparedPath)
                ? BuildPreparedDirectory("", _result.LatestVersion)
                : _preparedPath;
            // Percent values 34, 68, 84 and 100 are fixed milestones. They are not measured
            // download progress.
            ApplyProgressState(
                UpgradeProgressStage.Download,
                34,
                StageLabel(UpgradeProgressStage.Download, Ui),
                Ui.Language == "zh" ? "正在下载或复制安装包..." : "Downloading or copying installer...",
                BuildChunkText(_result.Asset, currentStep: 2, totalSteps: 5),
                Ui.Language == "zh" ? "估算中" : "estimating",
                Ui.Language == "zh" ? "最近：安装包准备开始。" : "Recent: package preparation started.",
                _result.Asset);
            var prepared = await _updateService
                .PrepareAsync(_result.Asset, _result.LatestVersion, outputDirectory, operation.Token)
                .ConfigureAwait(true);
            ApplyProgressState(
                UpgradeProgressStage.Verify,
                68,
                StageLabel(UpgradeProgressStage.Verify, Ui),
                prepared.Verified
                    ? Ui.Language == "zh" ? "SHA-256 校验通过。" : "SHA-256 verification passed."
                    : Ui.Language == "zh" ? "校验结果需要人工确认。" : "Verification needs owner review.",
                BuildChunkText(_result.Asset, currentStep: 4, totalSteps: 5),
                Ui.Language == "zh" ? "校验完成" : "verified",
                Ui.Language == "zh" ? "最近：安装包已校验。" : "Recent: package verified.",
                _result.Asset);
            _preparedPackage = prepared;
            // The directory of the real package path replaces the planned folder, so the ledger
            // shows where the file landed.
            _preparedPath = Path.GetDirectoryName(prepared.PackagePath) ?? outputDirectory;
            ApplyProgressState(
                UpgradeProgressStage.Prepare,
                84,
                StageLabel(UpgradeProgressStage.Prepare, Ui),
                Ui.Language == "zh" ? "写入候选包元数据并准备打开安装器。" : "Writing candidate metadata and preparing installer launch.",
                BuildChunkText(_result.Asset, currentStep: 5, totalSteps: 5),
                Ui.Language == "zh" ? "本地" : "local",
                Ui.Language == "zh" ? "最近：候选包已暂存。" : "Recent: candidate package staged.",
                _result.Asset);
            // The && short-circuits, so an unverified package is never handed to the launcher. It
            // is still staged and reported as "open manually".
            var launched = prepared.Verified && _packageLauncher.Open(prepared.PackagePath);
            // Apply is enabled whether or not the launch worked, because the package is staged
            // either way.
            ApplyAfterRestartEnabled = true;
            PrepareUpdateEnabled = false;
            // Rebuilds the ledger so its prepared-path row picks up the updated _preparedPath.
            RefreshVersionLedger();
            StatusText = launched
                ? Ui.Language == "zh" ? "已准备并打开安装器" : "Prepared and opened installer"
                : Ui.Language == "zh" ? "已准备，请手动打开安装包" : "Prepared. Open package manually";
            ApplyProgressState(
                UpgradeProgressStage.Install,
                100,
                StageLabel(UpgradeProgressStage.Install, Ui),
                StatusText,
                BuildChunkText(_result.Asset, currentStep: 5, totalSteps: 5),
                Ui.Language == "zh" ? "完成" : "done",
                launched
                    ? Ui.Language == "zh" ? "最近：安装器已打开。" : "Recent: installer opened."
                    : Ui.Language == "zh" ? "最近：安装包已准备，请手动打开。" : "Recent: package prepared; open manually.",
                _result.Asset);
        }
        catch (OperationCanceledException)
        {
            StatusText = Ui.Language == "zh" ? "准备已取消" : "Prepare canceled";
            // Uses the last applied stage, so a cancel during the download reports Download rather
            // than Check.
            ApplyProgressState(
                _progressStage,
                ProgressPercent,
                StageLabel(_progressStage, Ui),
                StatusText,
                ProgressChunkText,
                "",
                Ui.Language == "zh" ? "最近：用户取消准备。" : "Recent: owner canceled prepare.",
                _result.Asset);
        }
        catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException or IOException)
        {
            StatusText = Ui.Language == "zh" ? "准备失败: " + ex.Message : "Prepare failed: " + ex.Message;
            // Failure pins the percent at 100 but keeps the failing stage, so the step list still
            // marks that stage as current.
            ApplyProgressState(
                _progressStage,
                100,
                StageLabel(_progressStage, Ui),
                StatusText,
                ProgressChunkText,
                "",
                Ui.Language == "zh" ? "最近：准备失败。" : "Recent: prepare failed.",
                _result.Asset);
        }
        finally
        {
            EndOperation();
        }
    }

    /// <summary>
    /// Handler of ApplyAfterRestartCommand. It opens whatever package the last prepare staged, and
    /// reports only whether the launcher succeeded.
    /// </summary>
    private void OpenPreparedPackage()
    {
        if (_preparedPackage is null || string.IsNullOrWhiteSpace(_preparedPackage.PackagePath))
        {
            StatusText = Ui.Language == "zh" ? "尚未准备更新包" : "No prepared package yet";
            return;
        }

        var launched = _packageLauncher.Open(_preparedPackage.PackagePath);
        StatusText = launched
            ? Ui.Language == "zh" ? "已打开安装器" : "Installer opened"
            : Ui.Language == "zh" ? "无法打开安装器" : "Could not open installer";
    }

    /// <summary>
    /// Rebuilds only the ledger rows from the current fields. Unlike ApplyDisplayState, it leaves
    /// the status and gate rows untouched.
    /// </summary>
    private void RefreshVersionLedger()
    {
        VersionLedgerRows = BuildVersionLedgerRows(_result, _versionManifest, _feedSource, _preparedPath, Ui);
    }

    /// <summary>
    /// Disposes any earlier source first, so only one cancellation source is live at a time.
    /// Setting the busy flag refreshes every command's CanExecute.
    /// </summary>
    private CancellationTokenSource BeginOperation(CancellationToken cancellationToken)
    {
        _operationCancellation?.Dispose();
        _operationCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        OperationInProgress = true;
        return _operationCancellation;
    }

    /// <summary>
    /// Clearing the field makes later cancel requests do nothing until the next BeginOperation.
    /// </summary>
    private void EndOperation()
    {
        OperationInProgress = false;
        _operationCancellation?.Dispose();
        _operationCancellation = null;
    }

    /// <summary>
    /// Only requests cancellation. The running method's catch block then writes the final canceled
    /// status and progress.
    /// </summary>
    private void CancelCurrentOperation()
    {
        if (!OperationInProgress)
        {
            return;
        }

        _operationCancellation?.Cancel();
        StatusText = Ui.Language == "zh" ? "正在取消..." : "Canceling...";
        ProgressRecentEventText = Ui.Language == "zh" ? "最近：已请求取消。" : "Recent: cancellation requested.";
    }

    /// <summary>
    /// Central writer for every progress field. Callers pass display texts, and this method derives
    /// the ETA text and the step list from the stage and percent.
    /// </summary>
    private void ApplyProgressState(
        UpgradeProgressStage stage,
        int percent,
        string stageText,
        string detailText,
        string chunkText,
        string speedText,
        string recentEventText,
        UpdateAsset? asset = null,
        bool notify = true)
    {
        _progressStage = stage;
        ProgressPercent = percent;
        ProgressStageText = stageText;
        ProgressDetailText = detailText;
        // A blank chunk text is rebuilt with zero steps. That gives "00/00" without a sized asset,
        // or the full chunk count with one, since BuildChunkText clamps the step to the last
        // chunk.
        ProgressChunkText = string.IsNullOrWhiteSpace(chunkText) ? BuildChunkText(asset, 0, 0) : chunkText;
        ProgressSpeedText = speedText;
        ProgressEtaText = ResolveEtaText(stage, percent, Ui);
        ProgressRecentEventText = recentEventText;
        // Every step shows as done only when Install reaches 100. Other stages at 100, such as a
        // finished check, still show their stage as current.
        ProgressSteps = BuildProgressSteps(stage, percent >= 100 && stage == UpgradeProgressStage.Install, Ui);
        if (notify)
        {
            // ProgressPercentText is raised again even when the percent did not change, so the
            // bound text refreshes after each progress update.
            OnPropertyChanged(nameof(ProgressPercentText));
        }
    }

    /// <summary>
    /// Commands are only raised if they implement ICanRaiseCanExecuteChanged. During construction
    /// they are still null and are skipped.
    /// </summary>
    private void RaiseCommandStatesChanged()
    {
        (PrepareUpdateCommand as ICanRaiseCanExecuteChanged)?.RaiseCanExecuteChanged();
        (ApplyAfterRestartCommand as ICanRaiseCanExecuteChanged)?.RaiseCanExecuteChanged();
        (PrimaryUpdateActionCommand as ICanRaiseCanExecuteChanged)?.RaiseCanExecuteChanged();
        (CancelUpdateCommand as ICanRaiseCanExecuteChanged)?.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Stores the result first, so later methods read the same result the screen shows, and then
    /// rebuilds every result-dependent field.
    /// </summary>
    private void ApplyDisplayState(UpdateCheckResult result, string preparedPath, bool notify)
    {
        _result = result;
        var latestVersion = string.IsNullOrWhiteSpace(result.LatestVersion) ? result.CurrentVersion : result.LatestVersion;
        // Release notes fall back to the result's reason, then to a fixed message, so the notes
        // area is never blank.
        var releaseNotes = string.IsNullOrWhiteSpace(result.ReleaseNotes) ? result.Reason : result.ReleaseNotes;
        if (string.IsNullOrWhiteSpace(releaseNotes))
        {
            releaseNotes = Ui.Language == "zh" ? "尚未加载发布说明。" : "No release notes loaded.";
        }

        CurrentVersionText = VersionText(result.CurrentVersion);
        LatestVersionText = VersionText(latestVersion);
        ChannelText = ResolveChannelText(_versionManifest, Ui);
        StatusText = ResolveStatusText(result, Ui);
        ReleaseNotesText = releaseNotes;
        PrimaryUpdateActionIsInstall = result.UpdateAvailable;
        PrepareUpdateEnabled = result.UpdateAvailable;
        // Depends on the staged package, not on the result, so a prepared package stays applicable
        // after a new check.
        ApplyAfterRestartEnabled = _preparedPackage is not null;
        ReleaseGateRows = BuildReleaseGateRows(result, Ui);
        VersionLedgerRows = BuildVersionLedgerRows(result, _versionManifest, _feedSource, preparedPath, Ui);
        // The two derived texts are raised explicitly because their source setters do not fire
        // when the value is unchanged.
        if (notify)
        {
            OnPropertyChanged(nameof(OwnerActionText));
            OnPropertyChanged(nameof(PrimaryUpdateActionText));
        }
    }

    /// <summary>
    /// Produces five rows in a fixed order.
    /// </summary>
    private static IReadOnlyList<UpgradeCenterRowViewModel> BuildReleaseGateRows(UpdateCheckResult result, AppUiText ui)
    {
        var hasAsset = result.Asset is not null;
        // Only checks that the feed supplied a hash string. The verification done by PrepareAsync
        // is not reflected here.
        var hasSha = !string.IsNullOrWhiteSpace(result.Asset?.Sha256);
        return
        [
            new UpgradeCenterRowViewModel(
                ui.Language == "zh" ? "Manifest 已加载" : "Manifest loaded",
                hasAsset || result.Decision != UpdateDecision.InvalidManifest ? "OK" : "WARN",
                hasAsset ? ui.Language == "zh" ? "就绪": "Ready" : result.Decision.ToString()),
            new UpgradeCenterRowViewModel(
                ui.Language == "zh" ? "SHA-256 已校验" : "SHA-256 verified",
                hasSha ? "OK" : "WARN",
                hasSha ? ui.Language == "zh" ? "哈希存在" : "Hash present" : ui.Language == "zh" ? "缺少包哈希": "No package hash"),
            new UpgradeCenterRowViewModel(
                ui.Language == "zh" ? "需要主人确认" : "Owner confirmation required",
                "WARN",
                ui.Language == "zh" ? "准备/应用前必须确认": "Required before prepare/apply"),
            new UpgradeCenterRowViewModel(
                ui.Language == "zh" ? "已规划备份" : "Backup planned",
                "OK",
                ui.Language == "zh" ? "重启应用前必须创建备份": "Restart apply must create backup"),
            new UpgradeCenterRowViewModel(
                ui.Language == "zh" ? "可回滚" : "Rollback available",
                "OK",
                ui.Language == "zh" ? "需要回滚元数据": "Rollback metadata required"),
        ];
    }

    /// <summary>
    /// Five label/value rows with an empty status column. The candidate gets build 0, so it is
    /// shown without a "+build" suffix.
    /// </summary>
    private static IReadOnlyList<UpgradeCenterRowViewModel> BuildVersionLedgerRows(
        UpdateCheckResult result,
        ProductVersionManifest versionManifest,
        string feedSource,
        string preparedPath,
        AppUiText ui)
    {
        var latestVersion = string.IsNullOrWhiteSpace(result.LatestVersion) ? result.CurrentVersion : result.LatestVersion;
        return
        [
            new UpgradeCenterRowViewModel(ui.Language == "zh" ? "当前构建" : "Current build", "", VersionWithBuild(result.CurrentVersion, versionManifest.Build)),
            new UpgradeCenterRowViewModel(ui.Language == "zh" ? "候选构建" : "Candidate build", "", VersionWithBuild(latestVersion, 0)),
            new UpgradeCenterRowViewModel(ui.Language == "zh" ? "Feed 来源" : "Feed source", "", string.IsNullOrWhiteSpace(feedSource) ? ui.Language == "zh" ? "未配置": "Not configured" : feedSource),
            new UpgradeCenterRowViewModel(ui.Language == "zh" ? "包哈希" : "Package hash", "", string.IsNullOrWhiteSpace(result.Asset?.Sha256) ? ui.Language == "zh" ? "未准备": "Not prepared" : result.Asset.Sha256),
            new UpgradeCenterRowViewModel(ui.Language == "zh" ? "准备路径" : "Prepared path", "", string.IsNullOrWhiteSpace(preparedPath) ? ui.Language == "zh" ? "未准备": "Not prepared" : preparedPath),
        ];
    }

    /// <summary>
    /// A blank path, or a load that throws InvalidOperationException or IOException, yields the
    /// default config. Other exceptions propagate.
    /// </summary>
    private static WatchdogConfig LoadConfigOrDefault(string? configPath)
    {
        if (string.IsNullOrWhiteSpace(configPath))
        {
            return WatchdogConfig.CreateDefault();
        }

        try
        {
            return ConfigStore.LoadOrCreate(configPath);
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException)
        {
            return WatchdogConfig.CreateDefault();
        }
    }
    /// <summary>
    /// Platform keys other than "windows", compared case-insensitively, get an empty feed, which
    /// CheckForUpdatesAsync reports as no feed configured.
    /// </summary>
    private static string DefaultFeedSource(string platform)
    {
        return string.Equals(platform, "windows", StringComparison.OrdinalIgnoreCase)
            ? DefaultWindowsUpdateFeed
            : "";
    }

    private static string BuildPreparedDirectory(string? configPath, string version)
    {
        var root = string.IsNullOrWhiteSpace(configPath)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CodexWatchdog")
            : Path.GetDirectoryName(configPath);
        // Path.GetDirectoryName can return null or empty for a bare file name or a root path. That
        // case falls back to local application data.
        if (string.IsNullOrWhiteSpace(root))
        {
            root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CodexWatchdog");
        }

        return Path.Combine(root, "updates", SanitizePathSegment(string.IsNullOrWhiteSpace(version) ? ProductInfo.Version : version));
    }

    /// <summary>
    /// Each character that is invalid in a file name becomes '_', so a version string can be used
    /// as a single folder name. For example, "1.2/beta" gives "1.2_beta".
    /// </summary>
    private static string SanitizePathSegment(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        return new string(value.Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray());
    }

    private static string UpdatePlatformKey(CodexWatchdogPlatformProfile platformProfile) => platformProfile.Kind switch
    {
        CodexWatchdogPlatformKind.Macos => "macos",
        CodexWatchdogPlatformKind.Linux => "linux",
        CodexWatchdogPlatformKind.Wsl => "wsl",
        _ => "windows",
    };

    /// <summary>
    /// Returns one entry per stage, numbered 1 to 5, each marked Done, Current or Pending relative
    /// to the current stage.
    /// </summary>
    private static IReadOnlyList<UpgradeCenterProgressStepViewModel> BuildProgressSteps(
        UpgradeProgressStage current,
        bool completed,
        AppUiText ui)
    {
        var stages = new[]
        {
            UpgradeProgressStage.Check,
            UpgradeProgressStage.Download,
            UpgradeProgressStage.Verify,
            UpgradeProgressStage.Prepare,
            UpgradeProgressStage.Install,
        };
        return stages.Select((stage, index) =>
        {
            // Comparing enum values means a stage counts as done when its numeric value is below
            // the current one. Completed marks all of them done.
            var state = completed || stage < current
                ? "Done"
                : stage == current ? "Current" : "Pending";
            return new UpgradeCenterProgressStepViewModel(index + 1, StageLabel(stage, ui), state);
        }).ToArray();
    }

    /// <summary>
    /// Unknown stages are labeled as Check.
    /// </summary>
    private static string StageLabel(UpgradeProgressStage stage, AppUiText ui)
    {
        var zh = ui.Language == "zh";
        return stage switch
        {
            UpgradeProgressStage.Check => zh ? "检查" : "Check",
            UpgradeProgressStage.Download => zh ? "下载" : "Download",
            UpgradeProgressStage.Verify => zh ? "校验" : "Verify",
            UpgradeProgressStage.Prepare => zh ? "准备" : "Prepare",
            UpgradeProgressStage.Install => zh ? "安装" : "Install",
            _ => zh ? "检查" : "Check",
        };
    }

    /// <summary>
    /// Without a positive size, returns a zero-padded step counter. For example, (2, 5) gives
    /// "02/05" and zero total steps gives "00/00".
    /// </summary>
    private static string BuildChunkText(UpdateAsset? asset, int currentStep, int totalSteps)
    {
        if (asset is null || asset.SizeBytes <= 0)
        {
            return totalSteps > 0 ? $"{Math.Clamp(currentStep, 1, totalSteps):00}/{totalSteps:00}" : "00/00";
        }

        const double minimumChunkBytes = 25.0 * 1024 * 1024;
        // The asset is split into 25 MiB chunks. For example, a 60 MiB asset has ceil(60/25) = 3
        // chunks.
        var totalChunks = Math.Max(1, (int)Math.Ceiling(asset.SizeBytes / minimumChunkBytes));
        var denominator = Math.Max(1, totalSteps);
        // The step is scaled onto the chunk count and rounded up. With 3 chunks, step 2 of 5 gives
        // ceil(1.2) = 2, so the text is "02/03 · 60 MB".
        var numerator = Math.Clamp((int)Math.Ceiling(totalChunks * Math.Clamp(currentStep, 1, denominator) / (double)denominator), 1, totalChunks);
        return $"{numerator:00}/{totalChunks:00} · {FormatBytes(asset.SizeBytes)}";
    }

    /// <summary>
    /// Uses binary units with at most one decimal, picking the largest unit the value reaches. For
    /// example, 1536 gives "1.5 KB" and 512 gives "512 B".
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        const double kb = 1024;
        const double mb = 1024 * 1024;
        const double gb = 1024 * 1024 * 1024;
        return bytes switch
        {
            >= (long)gb => $"{bytes / gb:0.#} GB",
            >= (long)mb => $"{bytes / mb:0.#} MB",
            >= (long)kb => $"{bytes / kb:0.#} KB",
            _ => $"{bytes:N0} B",
        };
    }

    /// <summary>
    /// Estimates are fixed texts per stage. They are not computed from the transfer rate, and any
    /// percent of 100 or more reads as complete.
    /// </summary>
    private static string ResolveEtaText(UpgradeProgressStage stage, int percent, AppUiText ui)
    {
        if (percent >= 100)
        {
            return ui.Language == "zh" ? "已完成" : "complete";
        }

        return stage switch
        {
            UpgradeProgressStage.Download => ui.Language == "zh" ? "约 1-3 分钟" : "about 1-3 min",
            UpgradeProgressStage.Verify => ui.Language == "zh" ? "约 30 秒" : "about 30 sec",
            UpgradeProgressStage.Prepare => ui.Language == "zh" ? "约 1 分钟" : "about 1 min",
            UpgradeProgressStage.Install => ui.Language == "zh" ? "等待安装器" : "waiting for installer",
            _ => ui.Language == "zh" ? "约 10 秒" : "about 10 sec",
        };
    }

    /// <summary>
    /// A blank version shows as "v0.0.0". A "v" is added unless the string already starts with v or
    /// V.
    /// </summary>
    private static string VersionText(string version)
    {
        if (string.IsNullOrWhiteSpace(version))
        {
            return "v0.0.0";
        }

        return version.StartsWith("v", StringComparison.OrdinalIgnoreCase) ? version : "v" + version;
    }

    /// <summary>
    /// A positive build is appended after a plus sign. For example, "1.2.0" with build 37 gives
    /// "v1.2.0+37".
    /// </summary>
    private static string VersionWithBuild(string version, int build)
    {
        if (build <= 0)
        {
            return VersionText(version);
        }

        var display = VersionText(version);
        return display + "+" + build.ToString();
    }

    /// <summary>
    /// A "candidate" status overrides the channel. Otherwise the channel, then the status, is
    /// title-cased, for example "beta" becomes "Beta", and an empty value shows as Stable.
    /// </summary>
    private static string ResolveChannelText(ProductVersionManifest manifest, AppUiText ui)
    {
        if (string.Equals(manifest.Status, "candidate", StringComparison.OrdinalIgnoreCase))
        {
            return ui.Language == "zh" ? "候选版" : "Candidate";
        }

        var raw = string.IsNullOrWhiteSpace(manifest.Channel) ? manifest.Status : manifest.Channel;
        return string.IsNullOrWhiteSpace(raw) ? (ui.Language == "zh" ? "稳定版" : "Stable") : CultureInfo.InvariantCulture.TextInfo.ToTitleCase(raw);
    }

    /// <summary>
    /// Decisions without their own text show the result's reason, or a generic "complete" message
    /// when the reason is blank.
    /// </summary>
    private static string ResolveCheckProgressDetail(UpdateCheckResult result, AppUiText ui)
    {
        var zh = ui.Language == "zh";
        return result.Decision switch
        {
            UpdateDecision.UpdateAvailable => zh ? "发现可安装候选版本。" : "Installable candidate found.",
            UpdateDecision.LocalCandidateNewer => zh ? "本机候选版高于公开更新源。" : "Local candidate is newer than the public feed.",
            UpdateDecision.NoUpdate => zh ? "没有发现新的候选版本。" : "No newer candidate found.",
            _ => string.IsNullOrWhiteSpace(result.Reason) ? zh ? "检查完成。" : "Check complete." : result.Reason,
        };
    }

    /// <summary>
    /// Decisions not listed fall back to the enum member's name.
    /// </summary>
    private static string ResolveStatusText(UpdateCheckResult result, AppUiText ui)
    {
        var zh = ui.Language == "zh";
        return result.Decision switch
        {
            UpdateDecision.UpdateAvailable => zh ? "有可用更新" : "Update available",
            UpdateDecision.NoUpdate => zh ? "已是最新" : "Up to date",
            UpdateDecision.LocalCandidateNewer => zh ? "本机候选版" : "Local candidate",
            UpdateDecision.Ignored => zh ? "已忽略" : "Ignored",
            UpdateDecision.NoFeedConfigured => zh ? "未配置 Feed" : "No feed",
            UpdateDecision.UnsupportedPlatform => zh ? "无平台包" : "No package",
            UpdateDecision.InvalidManifest => zh ? "Manifest 错误" : "Manifest error",
            UpdateDecision.Disabled => zh ? "已关闭" : "Disabled",
            _ => result.Decision.ToString(),
        };
    }

    /// <summary>
    /// Returns whether the value changed, which the setters use to raise events for derived
    /// properties only on a real change.
    /// </summary>
    private bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
