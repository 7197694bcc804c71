/*
 * Runs the desktop shell: it creates the main window, keeps the process alive through a tray icon,
 * and sends every shutdown through a cooperative exit with the hosted panel. ShutdownRequested
 * cancels any request that is not yet approved and starts RequestExitAsync instead. That method
 * quiets the panel and asks it to exit, then sets _exitApproved before calling Shutdown, so the
 * handler lets the next request through and disposes the tray icon. The tray language model
 * subscription is rebound whenever the window's DataContext changes. Each language or pause change
 * rebuilds the whole tray menu rather than editing existing items.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Platform;
using CodexWatchdog.App.ViewModels;
using CodexWatchdog.App.Views;
using CodexWatchdog.Core;

namespace CodexWatchdog.App {
    public class App: Application {
        MainWindow? _mainWindow;
        TrayIcon? _trayIcon;
        HealthConsoleViewModel? _trayLanguageModel;
        bool _watchPaused;
        bool _exitInFlight;
        bool _exitApproved;
        /// <summary>
        /// _exitInFlight makes a repeated Exit click or shutdown request a no-op while an exit is
        /// awaiting the panel. If the host refuses, the panel is resumed and the settings panel is
        /// shown. _exitApproved stays false in that case, so later requests are cancelled and
        /// retried from the start.
        /// </summary>
        private async Task RequestExitAsync(IClassicDesktopStyleApplicationLifetime desktop) {
            if (_exitInFlight) {
                return;
            }

            _exitInFlight = true;
            try {
                if (_mainWindow != null) {
                    await _mainWindow.QuiesceLcptPanelAsync(CancellationToken.None);
                }

                // A false result from TryExitAsync means the panel declined, so the window stays
                // open and the user is sent to settings.
                if (_mainWindow is not null &&
                    !await _mainWindow.LcptHost.TryExitAsync(CancellationToken.None)) {
                    _mainWindow.ResumeLcptPanel();
                    ShowForegroundWidget();
                    OpenBackend(BackendConsolePanel.Settings);
                    return;
                }

                // This must be set before Shutdown so that, if ShutdownRequested fires for this
                // shutdown, the handler lets it pass instead of cancelling it and re-entering
                // here.
                _exitApproved = true;
                if (_mainWindow != null) {
                    _mainWindow.CooperativeExitConfirmed = true;
                }
                desktop.Shutdown();
            } finally {
                _exitInFlight = false;
            }
        }
        public override void Initialize() {
            AvaloniaXamlLoader.Load(this);
        }
        /// <summary>
        /// This is a virtual override point for building the window; its initial view model comes
        /// from LoadInitialShellState(null).
        /// </summary>
        protected virtual MainWindow CreateMainWindow()
        {
            var foregroundWidget = new MainWindow
            {
                DataContext = HealthConsoleViewModelLoader.LoadInitialShellState(null)
            };

            return foregroundWidget;
        }
        public override void OnFrameworkInitializationCompleted() {
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop) {
                // Closing or hiding the window therefore never ends the process; only an explicit
                // desktop.Shutdown does.
                desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
                _mainWindow = CreateMainWindow();
                desktop.MainWindow = _mainWindow;
                // The handler is subscribed before AttachTrayLanguageModel so that later
                // DataContext swaps rebind the tray to the new model.
                _mainWindow.PropertyChanged += OnMainWindowPropertyChanged;
                InstallTrayIcon(desktop);
                // InstallTrayIcon first renders with no language model (an English tooltip and the
                // culture-based menu); this call then re-renders both from the window's model.
                AttachTrayLanguageModel();
                desktop.ShutdownRequested += (_, args) => {
                    if (!_exitApproved) {
                        args.Cancel = true;
                        // The exit task is discarded on purpose; the event returns at once with
                        // Cancel set, and RequestExitAsync decides later whether to shut down.
                        _ = RequestExitAsync(desktop);
                        return;
                    }

                    // This runs only for the approved shutdown: it unsubscribes from the model and
                    // removes the icon from the tray.
                    if (_trayLanguageModel != null) {
                        _trayLanguageModel.PropertyChanged -= OnTrayLanguageModelPropertyChanged;
                    }
                    _trayIcon?.Dispose();
                };
            }

            base.OnFrameworkInitializationCompleted();
        }
        private void InstallTrayIcon(IClassicDesktopStyleApplicationLifetime desktop) {
            _trayIcon = new TrayIcon {
                Icon = LoadTrayIcon(),
                IsVisible = true
            };
            UpdateTrayMenu(desktop);
            UpdateTrayTooltip();
            _trayIcon.Clicked += (_, _) => ToggleForegroundWidget();
        }
        private void UpdateTrayMenu(IClassicDesktopStyleApplicationLifetime desktop) {
            if (_trayIcon is null) {
                return;
            }

            AppUiText ui = CurrentUi();
            var menu = new NativeMenu();
            menu.Items.Add(CreateMenuItem(ui.TrayShowHideMiniWindow, ToggleForegroundWidget));
            menu.Items.Add(CreateMenuItem(ui.TrayOpenDashboard, () => OpenBackend(BackendConsolePanel.Console)));
            menu.Items.Add(CreateMenuItem(ui.TrayVoiceSettings, () => OpenBackend(BackendConsolePanel.Settings)));
            menu.Items.Add(CreateMenuItem(ui.TrayCheckUpdates, () => {
                ShowForegroundWidget();
                _mainWindow?.OpenUpgradeCenter();
            }));
            // The label depends on _watchPaused, which is why ToggleWatchPaused rebuilds the menu.
            menu.Items.Add(CreateMenuItem(_watchPaused ? ui.TrayResumeGuard : ui.TrayPauseGuard, ToggleWatchPaused));
            menu.Items.Add(CreateMenuItem(ui.TrayExit, () => _ = RequestExitAsync(desktop)));
            _trayIcon.Menu = menu;
        }
        private static NativeMenuItem CreateMenuItem(string header, Action action) {
            var item = new NativeMenuItem(header);
            item.Click += (_, _) => action();
            return item;
        }
        private static WindowIcon LoadTrayIcon() {
            // The icon is read from an embedded Avalonia resource, and the stream is disposed once
            // the WindowIcon has been built.
            using var stream = AssetLoader.Open(new Uri("avares://CodexWatchdog.App/Assets/cwd-logo.ico"));
            return new WindowIcon(stream);
        }
        private AppUiText CurrentUi() {
            // Without a HealthConsoleViewModel, the text falls back to resolving "auto" against
            // the current UI culture.
            return (_mainWindow?.DataContext as HealthConsoleViewModel)?.Ui ?? AppUiText.For(LocalizationPreference.Resolve("auto", CultureInfo.CurrentUICulture));
        }
        private void ShowForegroundWidget() {
            if (_mainWindow is null) {
                return;
            }

            if (!_mainWindow.IsVisible) {
                _mainWindow.Show();
            }
            // Setting Normal also restores a minimized window, and Activate brings it to the
            // front.
            _mainWindow.WindowState = WindowState.Normal;
            _mainWindow.Activate();
        }
        private void HideForegroundWidget() {
            if (_mainWindow?.IsVisible == true) {
                _mainWindow.Hide();
            }
        }
        private void ToggleForegroundWidget() {
            if (_mainWindow is null) {
                return;
            }

            // A visible but minimized window counts as hidden, so a tray click restores it instead
            // of hiding it.
            if (_mainWindow.IsVisible && _mainWindow.WindowState != WindowState.Minimized) {
                HideForegroundWidget();
            }
            else {
                ShowForegroundWidget();
            }
        }
        private void OpenBackend(BackendConsolePanel panel) {
            ShowForegroundWidget();
            _mainWindow?.OpenBackendConsole(panel);
        }
        private void ToggleWatchPaused() {
            // Resuming also brings the widget forward, while pausing leaves it as it is.
            _watchPaused = !_watchPaused;
            UpdateTrayTooltip();
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop) {
                UpdateTrayMenu(desktop);
            }
            if (!_watchPaused) {
                ShowForegroundWidget();
            }
        }
        private void UpdateTrayTooltip() {
            if (_trayIcon is null) {
                return;
            }

            // Only a ResolvedLanguage equal to "zh", ignoring case, gives Chinese; "ZH" counts,
            // while null or any other value falls back to English.
            var zh = string.Equals(_trayLanguageModel?.ResolvedLanguage, "zh", StringComparison.OrdinalIgnoreCase);
            if (_watchPaused) {
                _trayIcon.ToolTipText = zh ? "LCwd · 已暂停" : "LCwd · paused";
            } else {
                _trayIcon.ToolTipText = zh ? "LCwd · 值守中" : "LCwd · running";
            }
        }
        private void OnMainWindowPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e) {
            if (e.Property.Name == nameof(DataContext)) {
                AttachTrayLanguageModel();
            }
        }
        private void AttachTrayLanguageModel() {
            var model = _mainWindow?.DataContext as HealthConsoleViewModel;
            // Re-attaching the same model, or null when the current one is null, returns early and
            // avoids a double subscription; it also skips the refresh.
            if (ReferenceEquals(_trayLanguageModel, model)) {
                return;
            }

            if (_trayLanguageModel != null) {
                _trayLanguageModel.PropertyChanged -= OnTrayLanguageModelPropertyChanged;
            }
            _trayLanguageModel = model;
            if (_trayLanguageModel != null) {
                _trayLanguageModel.PropertyChanged += OnTrayLanguageModelPropertyChanged;
            }

            UpdateTrayTooltip();
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop) {
                UpdateTrayMenu(desktop);
            }
        }
        private void OnTrayLanguageModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) {
            // Only language-related property changes pass this filter, so other view model updates
            // do not rebuild the menu.
            if (e.PropertyName is not (nameof(HealthConsoleViewModel.Ui)
                or nameof(HealthConsoleViewModel.LanguagePreference)
                or nameof(HealthConsoleViewModel.ResolvedLanguage))) {
                return;
            }

            UpdateTrayTooltip();
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop) {
                UpdateTrayMenu(desktop);
            }
        }
    }
}
