/*
 * Code-behind for the small frameless widget window. It loads the health view model into
 * DataContext on a background thread and polls local session files for live token use and the
 * token trend, also off the UI thread. It also drives the voice-input hotkey with its recording
 * countdown ring, the optimise flow with its consent dialog and result notice, and the LCpt status
 * marker. The console, upgrade-center and performance-board windows are each held in one nullable
 * field that is cleared by the window's Closed event, so later opens either reuse the window or
 * create a new one. Timers start in the constructor or in OnOpened and stop in OnClosed. Load,
 * trend and board failures are appended to log files under local application data, and health-load
 * failures can also be queued as feedback reports.
 */
using CodexWatchdog.Storage;
using CodexWatchdog.App.ViewModels;
using CodexWatchdog.Collectors;
using CodexWatchdog.App.Integrations;
using CodexWatchdog.App.VoiceInput;
using CodexWatchdog.Core;
using CodexWatchdog.Platform;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using System.ComponentModel;
using System.Net.Http;

namespace CodexWatchdog.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Path geometries that SetOptimizeButtonVisual swaps into OptimizeIcon: the default one while
    /// idle or running, the completed one during the short feedback pause after an optimise run.
    /// </summary>
    private const string OptimizeDefaultIconData = "M13 2L4 14H10L8 22L20 9H13L15 2H13Z";
    private const string OptimizeCompletedIconData = "M20.285 6.709L9.5 17.494L3.715 11.709L5.129 10.295L9.5 14.666L18.871 5.295L20.285 6.709Z";
    /// <summary>
    /// Background and border brushes for the optimise button's idle, in-flight and completed
    /// states.
    /// </summary>
    private static readonly IBrush OptimizeDefaultBrush = SolidColorBrush.Parse("#0B6B7A");
    private static readonly IBrush OptimizeRunningBrush = SolidColorBrush.Parse("#164A54");
    private static readonly IBrush OptimizeCompletedBrush = SolidColorBrush.Parse("#16785F");

    /// <summary>
    /// Each child window is a single instance: the field is set when the window is created and
    /// reset to null in its Closed handler, so null means the next open must build a new window.
    /// </summary>
    private CwdConsoleWindow? _consoleWindow;
    private UpgradeCenterWindow? _upgradeCenterWindow;
    private PerformanceBoardWindow? _performanceBoardWindow;
    private Window? _optimizeResultWindow;
    /// <summary>
    /// Dispatcher timers tick on the UI thread; their intervals and handlers are set in the
    /// constructor, and only the monitoring timers start there.
    /// </summary>
    private readonly DispatcherTimer _liveTokenTimer = new();
    private readonly DispatcherTimer _tokenTrendRefreshTimer = new();
    private readonly DispatcherTimer _foregroundWindowTimer = new();
    private readonly DispatcherTimer _voiceInputAutoStopTimer = new();
    private readonly DispatcherTimer _voiceInputCountdownTimer = new();
    private readonly VoiceInputController _voiceInputController = VoiceInputServices.CreateDefaultController();
    private readonly WindowsGlobalHotkeyListener _voiceInputHotkeyListener = new();
    private readonly DispatcherTimer _lcptStatusTimer = new();
    /// <summary>
    /// Created lazily inside the Task.Run helpers and reused on every later poll.
    /// </summary>
    private CodexWatchdog.Collectors.LiveTokenMeter? _liveTokenMeter;
    private CodexWatchdog.Collectors.CachedCodexSessionLedgerCollector? _tokenTrendCollector;
    /// <summary>
    /// Ensures StartAsync runs exactly once, before the first PollAsync.
    /// </summary>
    private bool _liveTokenMeterStarted;
    /// <summary>
    /// Re-entrancy gates: a tick or refresh that arrives while the previous poll or trend refresh
    /// is still awaiting returns at once instead of overlapping it.
    /// </summary>
    private bool _liveTokenPollInFlight;
    private bool _tokenTrendRefreshInFlight;
    /// <summary>
    /// Held for the whole optimise click, including the consent dialog and the 900 ms feedback
    /// pause, so repeated clicks during that time are ignored.
    /// </summary>
    private bool _optimizeClickInFlight;
    /// <summary>
    /// The model whose PropertyChanged is currently subscribed; it is kept so the handler can be
    /// removed when DataContext changes or the window closes.
    /// </summary>
    private HealthConsoleViewModel? _voiceInputModel;
    private bool _voiceInputClickInFlight;
    private CancellationTokenSource? _voiceInputCancellation;
    /// <summary>
    /// Start time of the current recording; null means no countdown ring is drawn.
    /// </summary>
    private DateTimeOffset? _voiceInputRecordingStartedAt;
    /// <summary>
    /// Replaced by RefreshCwdExperienceAsync and by the console's ModelChanged event, and handed to
    /// the console window whenever it is opened or synced.
    /// </summary>
    private CwdConsoleViewModel _cwdExperienceModel;
    /// <summary>
    /// When false, the constructor returns right after the LCpt wiring, so no token, foreground or
    /// voice timers exist, and OnOpened skips the health load.
    /// </summary>
    private readonly bool _monitoringEnabled;
    /// <summary>
    /// Ensures the LCpt host is initialised and its status timer started only on the first OnOpened
    /// call.
    /// </summary>
    private bool _lcptInitialized;
    /// <summary>
    /// Length of one recording in seconds: the auto-stop timer fires after this long, and the
    /// countdown ring treats it as the full circle.
    /// </summary>
    private const double VoiceInputCountdownSeconds = 58;

    public LcptHostViewModel LcptHost { get; }

    /// <summary>
    /// While false, OnClosing cancels a close and hides the widget instead; once it is set to true,
    /// a close goes through.
    /// </summary>
    public bool CooperativeExitConfirmed { get; set; }

    /// <summary>
    /// Forwarded to the console window when one is open; with no console it completes immediately.
    /// </summary>
    public Task QuiesceLcptPanelAsync(CancellationToken ct) =>
        _consoleWindow?.QuiesceLcptPanelAsync(ct) ?? Task.CompletedTask;

    public void ResumeLcptPanel() => _consoleWindow?.ResumeLcptPanel();

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        // User-chosen closing is cooperative; Program/OS shutdown passes through.
        if (!CooperativeExitConfirmed) { e.Cancel = true; Hide(); }
        // Hiding keeps the widget's timers and child windows alive, because OnClosed only runs for
        // a close that was not cancelled.
        base.OnClosing(e);
    }

    /// <summary>
    /// Builds the default host with delegates that read and write Lcpt.Enabled straight from the
    /// config file on each call, so every read reflects the file as it is now.
    /// </summary>
    private static LcptHostViewModel CreateLcptHost()
    {
        var configPath = CodexWatchdogPlatformResolver.Resolve().ConfigPath;
        return new LcptHostViewModel(new LcptHostTransport(),
            readEnabled: () => ConfigStore.LoadOrCreate(configPath).Lcpt.Enabled,
            saveEnabled: enabled =>
            {
                // The config is reloaded just before saving, and the record copy keeps all other
                // sections; only Lcpt is replaced, by a new LcptConfig built from Enabled alone.
                var c = ConfigStore.LoadOrCreate(configPath);
                ConfigStore.Save(configPath, c with { Lcpt = new LcptConfig { Enabled = enabled } });
            });
    }

    /// <summary>
    /// Called from the constructor, on DataContext changes and on every host PropertyChanged. With
    /// the host enabled and a status text of "Ready", the tooltip, automation name and help text
    /// all become "&lt;OpenSettings text&gt; · Ready"; with the host disabled they are the bare
    /// settings label.
    /// </summary>
    private void UpdateLcptMarker()
    {
        LcptStatusMarker.IsVisible = LcptHost.MarkerVisible;
        LcptStatusMarker.Fill = LcptHost.MarkerBrush;
        // Falls back to "Settings" when DataContext is not a loaded HealthConsoleViewModel.
        var baseTip = (DataContext as HealthConsoleViewModel)?.Ui.OpenSettings ?? "Settings";
        var tip = LcptHost.Enabled ? baseTip + " · " + LcptHost.StatusText : baseTip;
        ToolTip.SetTip(SettingsButton, tip);
        Avalonia.Automation.AutomationProperties.SetName(SettingsButton, tip);
        Avalonia.Automation.AutomationProperties.SetHelpText(SettingsButton, tip);
    }

    /// <summary>
    /// Creates the widget with its own config-backed LCpt host and with monitoring enabled.
    /// </summary>
    public MainWindow() : this(null, true) { }

    public MainWindow(LcptHostViewModel? host, bool enableMonitoring)
    {
        _monitoringEnabled = enableMonitoring;
        LcptHost = host ?? CreateLcptHost();
        // With monitoring off, the console model starts in a loading state with language "zh"
        // instead of loading initial data.
        _cwdExperienceModel = enableMonitoring
            ? CwdConsoleViewModelLoader.LoadInitial()
            : CwdConsoleViewModel.CreateLoading("zh");
        // InitializeComponent must run before any named control such as TopmostIcon or
        // LcptStatusMarker is touched below.
        InitializeComponent();
        Topmost = true;
        UpdateTopmostIcon();

        // Bundles are downloaded into a staging folder under the app's own local data directory
        // and installed into a separate folder under local application data.
        var baseDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var installDir = Path.Combine(baseDir, "GarveNia", "LCpt");
        var stagingDir = Path.Combine(baseDir, "CodexWatchdog", "downloads", "lcpt");
        Func<LcptRelease> releaseProvider = () => LcptInstallWorkflow.ApprovedPanelRelease;
        // Install confirmation goes through the console window; with no console open, the
        // confirmation resolves to false.
        var installWorkflow = new LcptInstallWorkflow(
            releaseProvider,
            (release, _) => _consoleWindow?.ConfirmLcptInstallAsync(release) ?? Task.FromResult(false),
            new LcptBundleDownloader(),
            new LcptBundleInstaller(installDir),
            stagingDir);
        LcptHost.InstallRequested = installWorkflow.InstallAsync;
        // Inline configuration requests open the console on the Lcpt page and complete at once.
        LcptHost.InlineConfigRequested = () =>
        {
            OpenPrimaryPage(CwdPrimaryPage.Lcopilot);
            return Task.CompletedTask;
        };
        LcptHost.PropertyChanged += OnLcptStateChanged;
        // The status refresh runs every 60 seconds, but the timer is started only in OnOpened,
        // after InitializeAsync finishes.
        _lcptStatusTimer.Interval = TimeSpan.FromSeconds(60);
        _lcptStatusTimer.Tick += async (_, _) => await LcptHost.RefreshAsync(CancellationToken.None);
        UpdateLcptMarker();
        if (!enableMonitoring) return;

        // Live token usage is polled every 2 seconds; a tick that overlaps a running poll is
        // dropped by _liveTokenPollInFlight.
        _liveTokenTimer.Interval = TimeSpan.FromSeconds(2);
        _liveTokenTimer.Tick += async (_, _) => await PollLiveTokenMeterAsync();
        _liveTokenTimer.Start();
        _tokenTrendRefreshTimer.Interval = TimeSpan.FromMinutes(1);
        _tokenTrendRefreshTimer.Tick += async (_, _) => await RefreshForegroundTokenTrendAsync();
        _tokenTrendRefreshTimer.Start();
        // The foreground window is sampled every 500 ms, so a target outside this process is
        // already known when a voice result is ready.
        _foregroundWindowTimer.Interval = TimeSpan.FromMilliseconds(500);
        _foregroundWindowTimer.Tick += (_, _) => RememberVoiceInputTargetWindow();
        _foregroundWindowTimer.Start();
        // The auto-stop and countdown timers are only configured here;
        // StartVoiceInputAutoStopTimer starts them together. An auto-stop tick runs the voice flow
        // with stoppingRecording set to true.
        _voiceInputAutoStopTimer.Interval = TimeSpan.FromSeconds(VoiceInputCountdownSeconds);
        _voiceInputAutoStopTimer.Tick += async (_, _) => await ExecuteVoiceInputAsync(stoppingRecording: true);
        // Redrawing every 250 ms makes the ring shrink in small steps.
        _voiceInputCountdownTimer.Interval = TimeSpan.FromMilliseconds(250);
        _voiceInputCountdownTimer.Tick += (_, _) => UpdateVoiceInputCountdownRing();
        // The first poll runs at once, so the token count does not wait for the first 2-second
        // tick.
        _ = PollLiveTokenMeterAsync();
    }

    /// <summary>
    /// Stops every timer, unsubscribes from the LCpt host and the voice model, disposes the hotkey
    /// listener and closes the console, notice and performance board windows before the base close.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        _lcptStatusTimer.Stop();
        LcptHost.PropertyChanged -= OnLcptStateChanged;
        _liveTokenTimer.Stop();
        _tokenTrendRefreshTimer.Stop();
        _foregroundWindowTimer.Stop();
        _voiceInputAutoStopTimer.Stop();
        _voiceInputCountdownTimer.Stop();
        DetachVoiceInputModel();
        _voiceInputHotkeyListener.Dispose();
        _consoleWindow?.Close();
        _optimizeResultWindow?.Close();
        _performanceBoardWindow?.Close();
        base.OnClosed(e);
    }

    /// <summary>
    /// Runs on every DataContext assignment, including the load-failed state. A context that is not
    /// a HealthConsoleViewModel detaches voice input, and the LCpt language then falls back to
    /// "en".
    /// </summary>
    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        AttachVoiceInputModel();
        LcptHost.Language = (DataContext as HealthConsoleViewModel)?.ResolvedLanguage ?? "en";
        _consoleWindow?.AttachIntegrations(DataContext as HealthConsoleViewModel, LcptHost);
        UpdateLcptMarker();
    }

    /// <summary>
    /// The health load finishes before LCpt initialisation starts, and the status timer starts only
    /// after InitializeAsync completes.
    /// </summary>
    protected override async void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        if (_monitoringEnabled) await RefreshFromDefaultHealthAsync();
        if (_lcptInitialized) return;
        _lcptInitialized = true;
        await LcptHost.InitializeAsync(CancellationToken.None);
        _lcptStatusTimer.Start();
    }

    private void OnLcptStateChanged(object? sender, PropertyChangedEventArgs e) => UpdateLcptMarker();

    /// <summary>
    /// Lets the frameless widget be dragged. Presses on a button, or inside one, are left to that
    /// button; any other left press starts a window move.
    /// </summary>
    private void OnWindowPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (e.Source is Button || (e.Source as Avalonia.Visual)?.FindAncestorOfType<Button>() is not null)
        {
            return;
        }

        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            BeginMoveDrag(e);
        }
    }

    private async void OnRefreshClicked(object? sender, RoutedEventArgs e)
    {
        await RefreshFromDefaultHealthAsync();
    }

    /// <summary>
    /// Loads the health model on the thread pool and installs it as DataContext; on any failure it
    /// records the error and shows a load-failed state. It then refreshes the console model, syncs
    /// open child windows and re-applies the hotkey, in that order, and finally starts the token
    /// poll, trend refresh and heartbeat without awaiting them.
    /// </summary>
    private async Task RefreshFromDefaultHealthAsync()
    {
        try
        {
            // Keep health collection I/O off the Avalonia UI thread.
            var loadedModel = await Task.Run(() => HealthConsoleViewModelLoader.LoadDefault());
            // Setting DataContext runs OnDataContextChanged, which re-attaches voice input and
            // updates the LCpt language before the steps below.
            DataContext = loadedModel;
        }
        catch (Exception exception)
        {
            RecordDefaultHealthLoadError(exception);
            DataContext = HealthConsoleViewModel.CreateLoadFailedState();
        }

        // Awaited so that SyncOpenChildWindowDataContexts hands the fresh console model to an open
        // console.
        await RefreshCwdExperienceAsync();
        SyncOpenChildWindowDataContexts();
        ConfigureVoiceInputHotkey();
        // The token poll and trend refresh each catch their own errors and skip the work when one
        // is already running.
        _ = PollLiveTokenMeterAsync();
        _ = RefreshForegroundTokenTrendAsync();
        _ = TrySendDeviceHeartbeatAsync();
    }

    private void OnOpenConsoleClicked(object? sender, RoutedEventArgs e)
    {
        OpenConsoleWindow(BackendConsolePanel.Console);
    }

    /// <summary>
    /// Only left presses open the board; right and middle presses are ignored. A second open only
    /// activates the existing board and moves it next to the widget.
    /// </summary>
    private void OnOpenPerformanceBoardClicked(object? sender, PointerPressedEventArgs e)
    {
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            return;
        }

        e.Handled = true;
        OpenPerformanceBoardWindow();
    }

    private void OnOpenPerformanceBoardButtonClicked(object? sender, RoutedEventArgs e)
    {
        OpenPerformanceBoardWindow();
    }

    private static void RememberVoiceInputTargetWindow()
    {
        // Remember only an external foreground HWND. LCwd must never paste into
        // itself when the global hotkey happens to make LCwd foreground.
        WindowsVoiceInputForegroundTracker.RememberCurrentForegroundWindow(Environment.ProcessId);
    }

    private async void OnVoiceInputClicked(object? sender, RoutedEventArgs e)
    {
        await ExecuteVoiceInputAsync(stoppingRecording: false);
    }

    /// <summary>
    /// A right press opens the console on its settings page and focuses the voice settings; left
    /// presses go on to the Click handler.
    /// </summary>
    private void OnVoiceInputPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (!e.GetCurrentPoint(this).Properties.IsRightButtonPressed)
        {
            return;
        }

        e.Handled = true;
        OpenConsoleWindow(BackendConsolePanel.Settings);
        _consoleWindow?.FocusVoiceSettings();
    }

    /// <summary>
    /// Stopping both timers first restarts them from zero, so auto-stop fires a full 58 s after
    /// this call. The ring is drawn immediately rather than on the first 250 ms tick.
    /// </summary>
    private void StartVoiceInputAutoStopTimer()
    {
        _voiceInputAutoStopTimer.Stop();
        _voiceInputCountdownTimer.Stop();
        _voiceInputRecordingStartedAt = DateTimeOffset.Now;
        VoiceInputCountdownArc.IsVisible = true;
        UpdateVoiceInputCountdownRing();
        _voiceInputAutoStopTimer.Start();
        _voiceInputCountdownTimer.Start();
    }

    /// <summary>
    /// Clears the start time and the arc geometry so no stale ring stays on the button after
    /// recording ends.
    /// </summary>
    private void StopVoiceInputAutoStopTimer()
    {
        _voiceInputAutoStopTimer.Stop();
        _voiceInputCountdownTimer.Stop();
        _voiceInputRecordingStartedAt = null;
        VoiceInputCountdownArc.IsVisible = false;
        VoiceInputCountdownArc.Data = null;
    }

    /// <summary>
    /// Derives the remaining fraction from the start time and redraws. For example, 14.5 s into a
    /// 58 s recording gives 1 − 14.5/58 = 0.75.
    /// </summary>
    private void UpdateVoiceInputCountdownRing()
    {
        if (_voiceInputRecordingStartedAt is null)
        {
            VoiceInputCountdownArc.IsVisible = false;
            VoiceInputCountdownArc.Data = null;
            return;
        }

        var elapsedSeconds = Math.Max(0, (DateTimeOffset.Now - _voiceInputRecordingStartedAt.Value).TotalSeconds);
        // Kept strictly between 0 and 1 because an arc whose end point equals its start point
        // draws nothing. The 0.999 bound keeps a nearly full ring visible at the start, and 0.001
        // keeps a sliver until auto-stop fires.
        var remainingRatio = Math.Clamp(1 - elapsedSeconds / VoiceInputCountdownSeconds, 0.001, 0.999);
        VoiceInputCountdownArc.IsVisible = true;
        VoiceInputCountdownArc.Data = StreamGeometry.Parse(BuildVoiceInputCountdownArcPath(remainingRatio));
    }

    /// <summary>
    /// Builds an SVG-style arc on a circle of radius 10 centred at (12,12), starting at the top
    /// (−90°) and sweeping clockwise by remainingRatio × 360°. For 0.75 the end angle is −90 + 270
    /// = 180°, which gives the end point (2,12) with the large-arc flag set.
    /// </summary>
    private static string BuildVoiceInputCountdownArcPath(double remainingRatio)
    {
        const double startDegrees = -90;
        var endDegrees = startDegrees + (remainingRatio * 360);
        var start = PointOnCircle(12, 10, startDegrees);
        var end = PointOnCircle(12, 10, endDegrees);
        // The large-arc flag picks the longer of the two possible arcs once more than half
        // remains; sweep flag 1 draws clockwise because screen y grows downward.
        var largeArcFlag = remainingRatio > 0.5 ? 1 : 0;
        // Invariant formatting keeps '.' as the decimal separator, so StreamGeometry.Parse never
        // receives culture-specific commas inside the numbers.
        return FormattableString.Invariant($"M {start.X:0.###},{start.Y:0.###} A {10:0.###},{10:0.###} 0 {largeArcFlag} 1 {end.X:0.###},{end.Y:0.###}");
    }

    /// <summary>
    /// Because y grows downward, increasing degrees move clockwise on screen; −90° with centre 12
    /// and radius 10 gives (12,2).
    /// </summary>
    private static Avalonia.Point PointOnCircle(double center, double radius, double degrees)
    {
        var radians = degrees * Math.PI / 180;
        return new Avalonia.Point(
            center + radius * Math.Cos(radians),
            center + radius * Math.Sin(radians));
    }

    /// <summary>
    /// Runs the built-in optimise. If the model asks for consent to stop active chats, it shows a
    /// dialog and, on agreement, reruns with that consent. It may then open a console panel and
    /// shows the completion feedback. Without a loaded model it only opens the console.
    /// </summary>
    private async void OnOptimizeClicked(object? sender, RoutedEventArgs e)
    {
        if (_optimizeClickInFlight)
        {
            return;
        }

        if (DataContext is not HealthConsoleViewModel model)
        {
            OpenConsoleWindow(BackendConsolePanel.Console);
            return;
        }

        _optimizeClickInFlight = true;
        // The button visuals change only when a Button raised the event; otherwise the in-flight
        // flag is the only guard.
        if (sender is Button button)
        {
            button.IsEnabled = false;
            SetOptimizeButtonVisual(button, OptimizeDefaultIconData, OptimizeRunningBrush);
        }

        try
        {
            var result = await model.RunBuiltInOptimizeAsync();
            // A declined or closed dialog leaves the first result in place, and its NextStep still
            // decides whether a console panel opens.
            if (result.NextStep == BuiltInOptimizeNextStep.ConfirmStopActiveChats && await ConfirmStopActiveChatsAsync(model))
            {
                result = await model.RunBuiltInOptimizeAsync(ownerConfirmedStopActiveChats: true);
            }

            // Only the OpenAccount and OpenActions steps map to a panel; any other step opens
            // nothing.
            if (MainWindow.ResolveBuiltInOptimizePanel(result.NextStep) is { } panel)
            {
                OpenConsoleWindow(panel);
            }

            if (sender is Button completedButton)
            {
                await ShowOptimizeClickFeedbackAsync(completedButton, model);
            }
        }
        finally
        {
            // Runs after the feedback pause, or after an exception, so the button always returns
            // to the default icon and brush and becomes clickable again.
            if (sender is Button defaultButton)
            {
                SetOptimizeButtonVisual(defaultButton, OptimizeDefaultIconData, OptimizeDefaultBrush);
                defaultButton.IsEnabled = true;
            }

            _optimizeClickInFlight = false;
        }
    }

    private void OnDiagnoseClicked(object? sender, RoutedEventArgs e)
    {
        OpenPrimaryPage(CwdPrimaryPage.Diagnostics);
    }

    /// <summary>
    /// Builds the consent dialog in code and shows it as an owned window. The task becomes true
    /// only through the consent button; cancel and any other close give false. TrySetResult lets
    /// the first outcome win, so the Closed event that follows a button click changes nothing.
    /// RunContinuationsAsynchronously keeps the awaiting optimise code from resuming inside the
    /// click handler.
    /// </summary>
    private Task<bool> ConfirmStopActiveChatsAsync(HealthConsoleViewModel model)
    {
        // Only the button labels and the window title are localised here; the body text comes from
        // the model.
        var zh = model.ResolvedLanguage == "zh";
        var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var title = new TextBlock
        {
            Text = model.BuiltInOptimizeResultTitleText,
            FontSize = 16,
            FontWeight = FontWeight.SemiBold,
            Foreground = SolidColorBrush.Parse("#101828"),
            TextWrapping = TextWrapping.Wrap
        };
        var detail = new TextBlock
        {
            Text = model.BuiltInOptimizeResultDetailText,
            FontSize = 13,
            Foreground = SolidColorBrush.Parse("#344054"),
            TextWrapping = TextWrapping.Wrap
        };
        var cancel = new Button { Content = zh ? "取消" : "Cancel", MinWidth = 88 };
        cancel.Classes.Add("secondary");
        var consent = new Button { Content = zh ? "同意并继续" : "Agree and continue", MinWidth = 118 };
        var actions = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
            Spacing = 8,
            Children =
            {
                cancel,
                consent
            }
        };
        var root = new Border
        {
            Background = SolidColorBrush.Parse("#FFFCF4"),
            BorderBrush = SolidColorBrush.Parse("#D8DEE8"),
            BorderThickness = new Thickness(1),
            CornerRadius = new(8),
            Padding = new(18),
            Child = new StackPanel
            {
                Spacing = 12,
                Children = { title, detail, actions }
            }
        };
        var dialog = new Window
        {
            Title = zh ? "确认停止 active 对话" : "Confirm active chat stop",
            Width = 420,
            Height = 220,
            MinWidth = 420,
            MinHeight = 220,
            CanResize = false,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = root
        };
        cancel.Click += (_, _) => { completion.TrySetResult(false); dialog.Close(); };
        consent.Click += (_, _) => { completion.TrySetResult(true); dialog.Close(); };
        dialog.Closed += (_, _) => completion.TrySetResult(false);
        dialog.Show(this);
        return completion.Task;
    }

    /// <summary>
    /// Shows the completed icon and the notice, then waits 900 ms so the completed icon stays
    /// visible before the caller's finally block restores the default.
    /// </summary>
    private async Task ShowOptimizeClickFeedbackAsync(Button button, HealthConsoleViewModel model)
    {
        SetOptimizeButtonVisual(button, OptimizeCompletedIconData, OptimizeCompletedBrush);
        ShowOptimizeResultNotice(model);
        await Task.Delay(TimeSpan.FromMilliseconds(900));
    }

    /// <summary>
    /// Only one notice exists at a time: the previous one is closed first, and its pending
    /// auto-close then sees that the field has moved on and does nothing.
    /// </summary>
    private void ShowOptimizeResultNotice(HealthConsoleViewModel model)
    {
        _optimizeResultWindow?.Close();

        const int noticeWidth = 320;
        const int noticeHeight = 112;
        var notice = new Window
        {
            Width = noticeWidth,
            Height = noticeHeight,
            MinWidth = noticeWidth,
            MaxWidth = noticeWidth,
            MinHeight = noticeHeight,
            MaxHeight = noticeHeight,
            CanResize = false,
            ShowInTaskbar = false,
            SystemDecorations = SystemDecorations.None,
            Background = Brushes.Transparent,
            Topmost = Topmost,
            Content = CreateOptimizeResultNoticeContent(model)
        };

        // The position is set before Show so the notice appears directly at the computed spot.
        notice.Position = ResolveOptimizeResultNoticePosition(noticeWidth, noticeHeight);
        _optimizeResultWindow = notice;
        notice.Show();
        _ = CloseOptimizeResultNoticeAfterDelayAsync(notice);
    }

    private Control CreateOptimizeResultNoticeContent(HealthConsoleViewModel model)
    {
        var title = new TextBlock
        {
            Text = model.BuiltInOptimizeResultTitleText,
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            Foreground = SolidColorBrush.Parse("#F4F0E7"),
            TextTrimming = TextTrimming.CharacterEllipsis
        };

        var detail = new TextBlock
        {
            Text = model.BuiltInOptimizeResultDetailText,
            FontSize = 11,
            Foreground = SolidColorBrush.Parse("#C9D4D2"),
            TextWrapping = TextWrapping.Wrap,
            MaxHeight = 58,
            TextTrimming = TextTrimming.CharacterEllipsis
        };

        var accent = new Border
        {
            Width = 4,
            CornerRadius = new(2),
            Background = model.WidgetStatusBrush
        };
        // The accent strip spans both rows of column 0, the title sits in row 0 and the detail in
        // row 1 of column 1.
        Grid.SetRowSpan(accent, 2);

        var content = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("4,*"),
            RowDefinitions = new RowDefinitions("Auto,*"),
            ColumnSpacing = 9,
            RowSpacing = 5,
            Children =
            {
                accent,
                title,
                detail
            }
        };
        Grid.SetColumn(title, 1);
        Grid.SetColumn(detail, 1);
        Grid.SetRow(detail, 1);

        return new Border
        {
            Background = SolidColorBrush.Parse("#10191C"),
            BorderBrush = SolidColorBrush.Parse("#2F3B3F"),
            BorderThickness = new Thickness(1),
            CornerRadius = new(8),
            Padding = new(10),
            Child = content
        };
    }

    /// <summary>
    /// Centres the notice under the widget with an 8 px gap. If it would pass the bottom of the
    /// working area, it flips above the widget with the same gap, then it is clamped inside.
    /// Example: widget at (100,1000) with bounds 226×48 and a 320×112 notice gives X 100 + (−47) =
    /// 53 and Y 1056; with a working-area bottom of 1040, 1056 + 112 overflows, so Y becomes 1000 −
    /// 112 − 8 = 880.
    /// </summary>
    private PixelPoint ResolveOptimizeResultNoticePosition(int noticeWidth, int noticeHeight)
    {
        var desiredX = Position.X + (int)Math.Round((Bounds.Width - noticeWidth) / 2);
        var desiredY = Position.Y + (int)Math.Round(Bounds.Height) + 8;
        var screen = Screens.ScreenFromWindow(this);

        if (screen is null)
        {
            // With no screen known, the unclamped below-centre position is used.
            return new PixelPoint(desiredX, desiredY);
        }

        var workingArea = screen.WorkingArea;
        if (desiredY + noticeHeight > workingArea.Y + workingArea.Height)
        {
            desiredY = Position.Y - noticeHeight - 8;
        }

        // Math.Max keeps each upper bound at least the lower bound, since Math.Clamp throws when
        // min exceeds max, as it would on a working area narrower or shorter than the notice.
        var maxX = Math.Max(workingArea.X, workingArea.X + workingArea.Width - noticeWidth);
        var maxY = Math.Max(workingArea.Y, workingArea.Y + workingArea.Height - noticeHeight);
        return new PixelPoint(
            Math.Clamp(desiredX, workingArea.X, maxX),
            Math.Clamp(desiredY, workingArea.Y, maxY));
    }

    /// <summary>
    /// Closes the notice 3.6 s after it was shown. The identity check stops an older timer from
    /// closing a newer notice, and the field is cleared only when this notice is still the current
    /// one.
    /// </summary>
    private async Task CloseOptimizeResultNoticeAfterDelayAsync(Window notice)
    {
        await Task.Delay(TimeSpan.FromSeconds(3.6));

        if (!ReferenceEquals(_optimizeResultWindow, notice))
        {
            return;
        }

        notice.Close();
        _optimizeResultWindow = null;
    }

    /// <summary>
    /// The icon is always written to the window's named OptimizeIcon, whichever button was passed
    /// in.
    /// </summary>
    private void SetOptimizeButtonVisual(Button button, string iconData, IBrush brush)
    {
        button.Background = brush;
        button.BorderBrush = brush;
        OptimizeIcon.Data = StreamGeometry.Parse(iconData);
    }

    private static BackendConsolePanel? ResolveBuiltInOptimizePanel(BuiltInOptimizeNextStep nextStep) => nextStep switch
    {
        BuiltInOptimizeNextStep.OpenAccount => BackendConsolePanel.Settings,
        BuiltInOptimizeNextStep.OpenActions => BackendConsolePanel.Console,
        _ => null
    };

    /// <summary>
    /// Public entry for other code to open the console; the panel is mapped to a console page like
    /// any internal open.
    /// </summary>
    public void OpenBackendConsole(BackendConsolePanel panel)
    {
        OpenConsoleWindow(panel);
    }

    /// <summary>
    /// Builds a fresh upgrade model from the current health data on every call. The first call
    /// creates the window 340 px right and 36 px below the widget's position; later calls swap in
    /// the new model and activate the window.
    /// </summary>
    public void OpenUpgradeCenter()
    {
        var upgradeModel = UpgradeCenterViewModel.FromHealthConsole(DataContext as HealthConsoleViewModel);
        if (_upgradeCenterWindow is null)
        {
            _upgradeCenterWindow = new UpgradeCenterWindow
            {
                DataContext = upgradeModel,
                Position = new PixelPoint(Position.X + 340, Position.Y + 36)
            };
            _upgradeCenterWindow.Closed += (_, _) => _upgradeCenterWindow = null;
            _upgradeCenterWindow.Show();
            return;
        }

        _upgradeCenterWindow.DataContext = upgradeModel;
        _upgradeCenterWindow.Activate();
    }

    /// <summary>
    /// The board's language comes from the loaded model or defaults to "auto". On any exception the
    /// reference is dropped, so the next open starts over, and the error is appended to
    /// performance-board-error.log.
    /// </summary>
    private void OpenPerformanceBoardWindow()
    {
        try
        {
            var languagePreference = (DataContext as HealthConsoleViewModel)?.LanguagePreference ?? "auto";

            if (_performanceBoardWindow is null)
            {
                _performanceBoardWindow = new PerformanceBoardWindow
                {
                    DataContext = PerformanceBoardViewModel.CreateDefault(languagePreference)
                };
                _performanceBoardWindow.Closed += (_, _) => _performanceBoardWindow = null;
                PositionPerformanceBoardNearWidget(_performanceBoardWindow);
                _performanceBoardWindow.Show();
                return;
            }

            _performanceBoardWindow.Activate();
            PositionPerformanceBoardNearWidget(_performanceBoardWindow);
        }
        catch (Exception exception)
        {
            _performanceBoardWindow = null;
            RecordPerformanceBoardOpenError(exception);
        }
    }

    /// <summary>
    /// The evidence, actions and BOM handlers all open the Diagnostics page, as the diagnose button
    /// does.
    /// </summary>
    private void OnOpenEvidenceClicked(object? sender, RoutedEventArgs e)
    {
        OpenPrimaryPage(CwdPrimaryPage.Diagnostics);
    }

    private void OnOpenActionsClicked(object? sender, RoutedEventArgs e)
    {
        OpenPrimaryPage(CwdPrimaryPage.Diagnostics);
    }

    private void OnOpenBomClicked(object? sender, RoutedEventArgs e)
    {
        OpenPrimaryPage(CwdPrimaryPage.Diagnostics);
    }

    /// <summary>
    /// Settings and account both go through MapPrimaryPage to the Config page.
    /// </summary>
    private void OnOpenSettingsClicked(object? sender, RoutedEventArgs e)
    {
        OpenConsoleWindow(BackendConsolePanel.Settings);
    }

    private void OnAccountClicked(object? sender, RoutedEventArgs e)
    {
        OpenConsoleWindow(BackendConsolePanel.Settings);
    }

    private void OnMinimizeClicked(object? sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    private void OnToggleTopmostClicked(object? sender, RoutedEventArgs e)
    {
        Topmost = !Topmost;
        UpdateTopmostIcon();
    }

    /// <summary>
    /// Shows exactly one of the two pin icons, matching the current Topmost value.
    /// </summary>
    private void UpdateTopmostIcon()
    {
        TopmostIcon.IsVisible = !Topmost;
        TopmostPinnedIcon.IsVisible = Topmost;
    }

    private void OnCloseClicked(object? sender, RoutedEventArgs e)
    {
        // Hides rather than closes, leaving timers and child windows running.
        Hide();
    }

    private void OpenConsoleWindow(BackendConsolePanel panel)
    {
        OpenPrimaryPage(MapPrimaryPage(panel));
    }

    /// <summary>
    /// The first call creates the single console window: it subscribes to ModelChanged, passes in
    /// the model and integrations, and clears the field when the window closes. Later calls push
    /// the current model and activate the window. Every call then selects the page and moves the
    /// window next to the widget.
    /// </summary>
    private void OpenPrimaryPage(CwdPrimaryPage page)
    {
        if (_consoleWindow is null)
        {
            _consoleWindow = new CwdConsoleWindow(_cwdExperienceModel);
            _consoleWindow.ModelChanged += OnCwdConsoleModelChanged;
            _consoleWindow.SetModel(_cwdExperienceModel);
            _consoleWindow.AttachIntegrations(DataContext as HealthConsoleViewModel, LcptHost);
            _consoleWindow.Closed += (_, _) => _consoleWindow = null;
            _consoleWindow.Show();
        }
        else
        {
            _consoleWindow.SetModel(_cwdExperienceModel);
            _consoleWindow.Activate();
        }

        _consoleWindow.SelectPage(page);
        // Opening the Config page triggers an immediate LCpt status refresh instead of waiting for
        // the 60-second timer.
        if (page == CwdPrimaryPage.Settings)
        {
            _ = LcptHost.RefreshAsync(CancellationToken.None);
        }
        PositionBackendWindowNearWidget(_consoleWindow);
    }

    /// <summary>
    /// Only cancellation becomes a load-failed console model with language "en"; any other
    /// exception propagates to the caller. On success or cancellation the widget's status dot is
    /// updated from the resulting model.
    /// </summary>
    private async Task RefreshCwdExperienceAsync()
    {
        try
        {
            _cwdExperienceModel = await CwdConsoleViewModelLoader.LoadDefaultAsync();
        }
        catch (OperationCanceledException)
        {
            _cwdExperienceModel = CwdConsoleViewModel.CreateLoadFailed("health_collection_cancelled", "en");
        }

        ApplyCwdWidgetState(_cwdExperienceModel);
    }

    /// <summary>
    /// Changes made inside the console are stored here and reflected on the widget's status dot, so
    /// the next open hands the console back the same model.
    /// </summary>
    private void OnCwdConsoleModelChanged(object? sender, CwdConsoleViewModel model)
    {
        _cwdExperienceModel = model;
        ApplyCwdWidgetState(model);
    }

    private void ApplyCwdWidgetState(CwdConsoleViewModel model)
    {
        WidgetStatusDot.Fill = model.ObservationBrush;
        ToolTip.SetTip(WidgetStatusDot, model.ObservationStateText + " · " + model.ObservationReasonText);
    }

    /// <summary>
    /// Console, Token and Evidence map to Diagnostics; Settings and Bom map to Settings; any other
    /// panel maps to Overview.
    /// </summary>
    private static CwdPrimaryPage MapPrimaryPage(BackendConsolePanel panel) => panel switch
    {
        BackendConsolePanel.Console => CwdPrimaryPage.Diagnostics,
        BackendConsolePanel.Token => CwdPrimaryPage.Diagnostics,
        BackendConsolePanel.Evidence => CwdPrimaryPage.Diagnostics,
        BackendConsolePanel.Settings => CwdPrimaryPage.Settings,
        BackendConsolePanel.Bom => CwdPrimaryPage.Settings,
        _ => CwdPrimaryPage.Overview
    };

    /// <summary>
    /// Pushes the current models into whichever child windows are open; closed ones pick up the
    /// current data when they are next opened.
    /// </summary>
    private void SyncOpenChildWindowDataContexts()
    {
        if (_consoleWindow is not null)
        {
            _consoleWindow.SetModel(_cwdExperienceModel);
        }

        if (_upgradeCenterWindow is not null)
        {
            _upgradeCenterWindow.DataContext = UpgradeCenterViewModel.FromHealthConsole(DataContext as HealthConsoleViewModel);
        }
    }

    /// <summary>
    /// Places the board against the widget's right edge and clamps it as a 1240×760 window. When
    /// the screen is unknown, a 1280×720 area at the widget's position stands in for the working
    /// area.
    /// </summary>
    private void PositionPerformanceBoardNearWidget(Window performanceBoardWindow)
    {
        var desired = new PixelPoint(Position.X + (int)Math.Ceiling(Width), Position.Y);
        var screen = Screens.ScreenFromWindow(this);
        var workingArea = screen?.WorkingArea ?? new PixelRect(Position.X, Position.Y, 1280, 720);
        performanceBoardWindow.Position = ClampBackendPositionToScreen(desired, 1240, 760, workingArea);
    }

    /// <summary>
    /// Attaches voice input to the HealthConsoleViewModel in DataContext. If it is the same model,
    /// the hotkey is only re-applied. If it is a different model, the old one is detached first, so
    /// the handler is never subscribed twice.
    /// </summary>
    private void AttachVoiceInputModel()
    {
        if (DataContext is not HealthConsoleViewModel model)
        {
            DetachVoiceInputModel();
            return;
        }

        if (ReferenceEquals(_voiceInputModel, model))
        {
            ConfigureVoiceInputHotkey();
            return;
        }

        DetachVoiceInputModel();
        _voiceInputModel = model;
        _voiceInputModel.PropertyChanged += OnVoiceInputModelPropertyChanged;
        ConfigureVoiceInputHotkey();
    }

    /// <summary>
    /// Also stops the hotkey listener, so the hotkey does nothing while no model is attached.
    /// </summary>
    private void DetachVoiceInputModel()
    {
        if (_voiceInputModel is not null)
        {
            _voiceInputModel.PropertyChanged -= OnVoiceInputModelPropertyChanged;
        }

        _voiceInputModel = null;
        _voiceInputHotkeyListener.Stop();
    }

    /// <summary>
    /// A language or Ui change updates the LCpt language and tells the model to refresh its voice
    /// catalog. Voice setting changes re-apply the hotkey. When voice input is switched off, any
    /// pending voice operation is cancelled, and a recording in progress is stopped through the
    /// normal stop path.
    /// </summary>
    private void OnVoiceInputModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(HealthConsoleViewModel.ResolvedLanguage) or nameof(HealthConsoleViewModel.Ui))
        {
            LcptHost.Language = (DataContext as HealthConsoleViewModel)?.ResolvedLanguage ?? "en";
            (DataContext as HealthConsoleViewModel)?.NotifyVoiceCatalogLanguageChanged();
        }

        if (e.PropertyName is nameof(HealthConsoleViewModel.VoiceInputEnabled)
            or nameof(HealthConsoleViewModel.VoiceInputHotkey)
            or nameof(HealthConsoleViewModel.VoiceInputConfig))
        {
            ConfigureVoiceInputHotkey();
            if (e.PropertyName == nameof(HealthConsoleViewModel.VoiceInputEnabled)
                && _voiceInputModel is { VoiceInputEnabled: false })
            {
                _voiceInputCancellation?.Cancel();
                if (_voiceInputController.IsRecording)
                {
                    _ = ExecuteVoiceInputAsync(stoppingRecording: true);
                }
            }
        }
    }

    /// <summary>
    /// The listener runs only on Windows, while a model is attached and voice input is enabled; it
    /// takes its hotkey from VoiceInputConfig. Elsewhere the global hook is unsupported.
    /// </summary>
    private void ConfigureVoiceInputHotkey()
    {
        if (_voiceInputModel is null || !_voiceInputModel.VoiceInputEnabled || !OperatingSystem.IsWindows())
        {
            _voiceInputHotkeyListener.Stop();
            return;
        }

        _voiceInputHotkeyListener.Configure(
            _voiceInputModel.VoiceInputConfig.Hotkey,
            RunVoiceInputFromHotkeyAsync);
    }

    /// <summary>
    /// Posts the voice flow to the UI thread, because that flow touches controls. It returns a task
    /// that completes or faults when that UI-thread run ends, so the listener sees the outcome.
    /// </summary>
    private Task RunVoiceInputFromHotkeyAsync()
    {
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        Dispatcher.UIThread.Post(
            async () =>
            {
                try
                {
                    await ExecuteVoiceInputAsync(stoppingRecording: false);
                    completion.TrySetResult();
                }
                catch (Exception exception)
                {
                    completion.TrySetException(exception);
                }
            });
        return completion.Task;
    }

    /// <summary>
    /// Skipped when no loaded model exists or its config path is blank.
    /// </summary>
    private async Task TrySendDeviceHeartbeatAsync()
    {
        if (DataContext is not HealthConsoleViewModel model || string.IsNullOrWhiteSpace(model.ConfigPath))
        {
            return;
        }

        await CodexWatchdog.App.ViewModels.DeviceHeartbeatReporter.TrySendDefaultAsync(model.ConfigPath);
    }

    /// <summary>
    /// Places a console window at the widget's right edge, using that window's own Width and Height
    /// rounded up for the clamp.
    /// </summary>
    private void PositionBackendWindowNearWidget(Window backendWindow)
    {
        var desired = new PixelPoint(Position.X + (int)Math.Ceiling(Width), Position.Y);
        var screen = Screens.ScreenFromWindow(this);
        var workingArea = screen?.WorkingArea ?? new PixelRect(Position.X, Position.Y, 1280, 720);
        // Keep the attached backend card fully inside the active screen.
        backendWindow.Position = ClampBackendPositionToScreen(
            desired,
            (int)Math.Ceiling(backendWindow.Width),
            (int)Math.Ceiling(backendWindow.Height),
            workingArea);
    }

    /// <summary>
    /// Clamps so the window fits inside the working area when it can; a window larger than the area
    /// is pinned to the area's left or top edge. Sizes below 1 count as 1. Example: area X 0..1920,
    /// desired X 1800 and width 400 give maxX 1520, so X becomes 1520.
    /// </summary>
    private static PixelPoint ClampBackendPositionToScreen(PixelPoint desired, int backendWidth, int backendHeight, PixelRect WorkingArea)
    {
        var maxX = Math.Max(WorkingArea.X, WorkingArea.Right - Math.Max(1, backendWidth));
        var maxY = Math.Max(WorkingArea.Y, WorkingArea.Bottom - Math.Max(1, backendHeight));
        var x = Math.Clamp(desired.X, WorkingArea.X, maxX);
        var y = Math.Clamp(desired.Y, WorkingArea.Y, maxY);
        return new PixelPoint(x, y);
    }

    /// <summary>
    /// Appends one line per failure: a round-trip ("O") timestamp, the exception type name and its
    /// message.
    /// </summary>
    private static void RecordPerformanceBoardOpenError(Exception exception)
    {
        try
        {
            var localDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "CodexWatchdog");
            Directory.CreateDirectory(localDirectory);
            var errorPath = Path.Combine(localDirectory, "performance-board-error.log");
            File.AppendAllText(errorPath, $"{DateTimeOffset.Now:O} {exception.GetType().Name}: {exception.Message}{Environment.NewLine}");
        }
        catch
        {
            // Never let logging failure turn UI recovery into another fault.
        }
    }

    /// <summary>
    /// Reads a live token snapshot on the thread pool and adds its WindowUsage to the model, if one
    /// is loaded. Every failure is swallowed, and the finally block reopens the gate.
    /// </summary>
    private async Task PollLiveTokenMeterAsync()
    {
        if (_liveTokenPollInFlight)
        {
            return;
        }

        _liveTokenPollInFlight = true;
        try
        {
            // Existing live-token polling reads local session files. Keep it off
            // the Avalonia UI thread so opening/moving the widget cannot stall.
            var snapshot = await Task.Run(ReadLiveTokenMeterSnapshotOnBackgroundThread);
            if (DataContext is HealthConsoleViewModel model)
            {
                model.AddLiveTokenUsage(snapshot.WindowUsage);
            }
        }
        catch
        {
            // UI-only decoration: collector validation or local file contention must never disturb monitoring loops.
        }
        finally
        {
            _liveTokenPollInFlight = false;
        }
    }

    /// <summary>
    /// Creates the meter on first use, starts it once, then polls it. It blocks on each task, which
    /// is why it is only called inside Task.Run.
    /// </summary>
    private LiveTokenMeterSnapshot ReadLiveTokenMeterSnapshotOnBackgroundThread()
    {
        _liveTokenMeter ??= new LiveTokenMeter(DefaultCodexSessionsPath());
        if (!_liveTokenMeterStarted)
        {
            _liveTokenMeter.StartAsync(CancellationToken.None).GetAwaiter().GetResult();
            _liveTokenMeterStarted = true;
        }

        return _liveTokenMeter.PollAsync(CancellationToken.None).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Runs every minute and after each health load. The gate drops overlapping calls, failures go
    /// to token-refresh-error.log, and the finally block always reopens the gate.
    /// </summary>
    private async Task RefreshForegroundTokenTrendAsync()
    {
        if (_tokenTrendRefreshInFlight)
        {
            return;
        }

        _tokenTrendRefreshInFlight = true;
        try
        {
            var trend = await Task.Run(ReadExactTokenTrendOnBackgroundThread);
            if (DataContext is HealthConsoleViewModel model)
            {
                model.ApplyExactTokenTrend(trend);
            }
        }
        catch (Exception exception)
        {
            RecordTokenTrendRefreshError(exception);
        }
        finally
        {
            _tokenTrendRefreshInFlight = false;
        }
    }

    /// <summary>
    /// Creates the cached collector once, with the session path, the cache file, the ten most
    /// recent sessions and the device time zone. Each call runs a blocking refresh and returns its
    /// Evidence.TokenTrend; it is only called inside Task.Run.
    /// </summary>
    private TokenUsageTrend ReadExactTokenTrendOnBackgroundThread()
    {
        _tokenTrendCollector ??= new CachedCodexSessionLedgerCollector(
            DefaultCodexSessionsPath(),
            DefaultPerformanceTokenCachePath(),
            maxRecentSessions: 10,
            deviceLocalTimeZone: MonitoringDataExportBuilder.ResolveDeviceLocalTimeZone());
        return _tokenTrendCollector
            .RefreshAsync()
            .GetAwaiter()
            .GetResult()
            .Evidence
            .TokenTrend;
    }

    /// <summary>
    /// Resolved from the platform profile on every call rather than cached.
    /// </summary>
    private static string DefaultCodexSessionsPath() => CodexWatchdogPlatformResolver.Resolve().CodexSessionsPath;

    private static string DefaultPerformanceTokenCachePath() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "CodexWatchdog",
        "performance-token-cache.json");

    private static void RecordTokenTrendRefreshError(Exception exception)
    {
        try
        {
            var localDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "CodexWatchdog");
            Directory.CreateDirectory(localDirectory);
            var errorPath = Path.Combine(localDirectory, "token-refresh-error.log");
            File.AppendAllText(
                errorPath,
                $"{DateTimeOffset.Now:O} {exception.GetType().Name}: {exception.Message}{Environment.NewLine}");
        }
        catch
        {
            // Never let logging failure wedge the refresh gate.
        }
    }

    /// <summary>
    /// Writes the line to app-load-error.log first, so the failure is logged even if the steps
    /// after it fail.
    /// </summary>
    private static void RecordDefaultHealthLoadError(Exception exception)
    {
        try
        {
            var localDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "CodexWatchdog");
            Directory.CreateDirectory(localDirectory);
            File.AppendAllText(
                Path.Combine(localDirectory, "app-load-error.log"),
                $"{DateTimeOffset.Now:O} {exception.GetType().Name}: {exception.Message}{Environment.NewLine}");

            // When feedback is disabled in config, nothing more happens. Loading the config may
            // also create it, and any error there is swallowed by the outer catch.
            var platform = CodexWatchdogPlatformResolver.Resolve();
            var config = ConfigStore.LoadOrCreate(platform.ConfigPath);
            if (!config.Feedback.Enabled)
            {
                return;
            }

            // The report is an AppException at "CRITICAL" severity, with an empty evidence
            // snapshot tagged "app-startup"; it is queued before any send is attempted.
            var report = FeedbackPayloadBuilder.Build(
                FeedbackReportKind.AppException,
                exception.GetType().Name + ": " + exception.Message,
                EvidenceSnapshot.CreateEmpty("app-startup"),
                "CRITICAL",
                config,
                platform);
            var queuePath = DefaultFeedbackQueuePath(platform);
            FeedbackQueueStore.Enqueue(queuePath, report);
            if (config.Feedback.AutoSubmit)
            {
                // Sends the pending queue in the background with a 5-second HTTP timeout, without
                // awaiting it; send errors are swallowed, and the client is disposed when the send
                // ends.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        using var httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
                        await FeedbackSender.SendPendingAsync(queuePath, config.Feedback, httpClient);
                    }
                    catch
                    {
                    }
                });
            }
        }
        catch
        {
            // Never let feedback/logging failure block the app.
        }
    }

    /// <summary>
    /// The queue file sits beside the config file. When the config path has no directory part, the
    /// bare file name is returned, which resolves against the current directory.
    /// </summary>
    private static string DefaultFeedbackQueuePath(CodexWatchdogPlatformProfile profile)
    {
        // Reuse the platform config directory.
        var directory = Path.GetDirectoryName(profile.ConfigPath);
        return string.IsNullOrWhiteSpace(directory)
            ? "feedback-queue.jsonl"
            : Path.Combine(directory, "feedback-queue.jsonl");
    }
}
