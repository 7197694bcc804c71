/*
 * Runs a compact backend console window. It handles drag-to-move, closing and minimizing, panel
 * selection, and the voice-input settings and hotkey capture. It also runs account sign-in and
 * sign-out and a single upgrade-center child window. Most handlers read `DataContext` as a
 * `HealthConsoleViewModel` and do nothing, or take a fallback path, when it is not one. Hotkey
 * capture depends on `_isCapturingVoiceInputHotkey`: focus or a press on the capture control sets
 * it, and the window-wide key handler clears it once the view model accepts a hotkey.
 * `_selectedPanel` is kept so a language toggle can reapply the same panel with new text.
 */
using System.Diagnostics;
using System.Net.Sockets;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using CodexWatchdog.App.ViewModels;
using CodexWatchdog.App.VoiceInput;
using CodexWatchdog.Core;
using CodexWatchdog.Storage;

namespace CodexWatchdog.App.Views;

public partial class BackendConsoleWindow : Window
{
    /// <summary>
    /// The one upgrade-center window this console owns, or null when none is open. Its `Closed`
    /// handler resets it to null so the next open builds a fresh window.
    /// </summary>
    private UpgradeCenterWindow? _upgradeCenterWindow;
    /// <summary>
    /// The panel last passed through `SelectPanel`, stored after normalization. The language toggle
    /// reapplies it so the title is rebuilt from the new UI text.
    /// </summary>
    private BackendConsolePanel _selectedPanel;
    /// <summary>
    /// While true, every key press in the window goes to hotkey capture and is marked handled. It
    /// is cleared only when the view model accepts a captured hotkey.
    /// </summary>
    private bool _isCapturingVoiceInputHotkey;

    public BackendConsoleWindow()
    {
        InitializeComponent();
        // The key handler listens in both the tunnel and bubble phases, with `handledEventsToo`,
        // so capture still sees keys a focused child control has already handled. If it runs in
        // both phases for one press, a successful first pass clears the flag and the second pass
        // returns early.
        AddHandler(
            KeyDownEvent,
            OnVoiceInputWindowKeyDown,
            Avalonia.Interactivity.RoutingStrategies.Tunnel | Avalonia.Interactivity.RoutingStrategies.Bubble,
            handledEventsToo: true);
        // Tunnel phase with `handledEventsToo` lets the window start a drag even when the child
        // under the pointer marks the press handled.
        AddHandler(
            PointerPressedEvent,
            OnBackendWindowPointerPressed,
            Avalonia.Interactivity.RoutingStrategies.Tunnel,
            handledEventsToo: true);
    }

    private void OnCloseClicked(object? sender, RoutedEventArgs e)
    {
        // The child window is closed first so it does not stay open after the console is gone.
        _upgradeCenterWindow?.Close();
        Close();
    }

    private void OnMinimizeClicked(object? sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    private void OnBackendWindowPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a left-button press can start a window drag.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            return;
        }

        // A press inside a `Button` is left to the button, so clicks still reach it instead of
        // starting a drag.
        if (e.Source is Control sourceControl &&
            sourceControl.FindAncestorOfType<Button>() is not null)
        {
            return;
        }

        BeginMoveDrag(e);
    }

    /// <summary>
    /// Shows the page for the normalized panel and hides the others, then marks the matching nav
    /// button, sizes the window and sets a localized title. `Activate` at the end brings the window
    /// forward when it is selected from elsewhere.
    /// </summary>
    public void SelectPanel(BackendConsolePanel panel)
    {
        panel = NormalizePanel(panel);
        _selectedPanel = panel;
        ConsolePage.IsVisible = panel == BackendConsolePanel.Console;
        EvidencePage.IsVisible = panel == BackendConsolePanel.Evidence;
        ActionsPage.IsVisible = panel == BackendConsolePanel.Actions;
        BomPage.IsVisible = panel == BackendConsolePanel.Bom;
        SettingsPage.IsVisible = panel == BackendConsolePanel.Settings;
        AccountPage.IsVisible = panel == BackendConsolePanel.Account;
        ApplyNavigationState(panel);
        ApplyPanelWindowShape(panel);

        // With no view model bound, titles fall back to the English UI text.
        var ui = (DataContext as HealthConsoleViewModel)?.Ui ?? AppUiText.For("en");
        Title = panel switch
        {
            BackendConsolePanel.Console => ui.ConsoleWindowTitle,
            BackendConsolePanel.Evidence => ui.EvidenceWindowTitle,
            BackendConsolePanel.Actions => ui.ActionsWindowTitle,
            BackendConsolePanel.Bom => ui.BomWindowTitle,
            BackendConsolePanel.Settings => ui.SettingsWindowTitle,
            BackendConsolePanel.Account => ui.Account,
            _ => ui.HealthConsoleWindowTitle
        };
        Activate();
    }

    private void ApplyNavigationState(BackendConsolePanel panel)
    {
        // Toggles the `active` style class so only the nav button for the shown panel is
        // highlighted.
        ConsoleNavButton.Classes.Set("active", panel == BackendConsolePanel.Console);
        EvidenceNavButton.Classes.Set("active", panel == BackendConsolePanel.Evidence);
        ActionsNavButton.Classes.Set("active", panel == BackendConsolePanel.Actions);
        BomNavButton.Classes.Set("active", panel == BackendConsolePanel.Bom);
        SettingsNavButton.Classes.Set("active", panel == BackendConsolePanel.Settings);
        AccountNavButton.Classes.Set("active", panel == BackendConsolePanel.Account);
    }

    private void ApplyPanelWindowShape(BackendConsolePanel panel)
    {
        // Uses the same size for every panel. The minimums let the user shrink it by at most 20
        // wide and 8 high.
        Width = 700;
        Height = 198;
        MinWidth = 680;
        MinHeight = 190;
    }

    private void OnNavConsoleClicked(object? sender, RoutedEventArgs e) =>
        SelectPanel(BackendConsolePanel.Console);

    private void OnNavEvidenceClicked(object? sender, RoutedEventArgs e) =>
        SelectPanel(BackendConsolePanel.Console);

    private void OnNavActionsClicked(object? sender, RoutedEventArgs e) =>
        SelectPanel(BackendConsolePanel.Console);

    private void OnNavBomClicked(object? sender, RoutedEventArgs e) =>
        SelectPanel(BackendConsolePanel.Console);

    private void OnNavSettingsClicked(object? sender, RoutedEventArgs e) =>
        SelectPanel(BackendConsolePanel.Console);

    private void OnLanguageToggleClicked(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not HealthConsoleViewModel model)
        {
            return;
        }

        // `SelectPanel` runs after the toggle so the title is rebuilt from the switched language.
        model.ToggleLanguage();
        SelectPanel(_selectedPanel);

        if (_upgradeCenterWindow is not null)
        {
            // An open upgrade center gets a view model rebuilt from the toggled model so it picks
            // up the change too.
            _upgradeCenterWindow.DataContext = UpgradeCenterViewModel.FromHealthConsole(model);
        }
    }

    private void OnNavAccountClicked(object? sender, RoutedEventArgs e) =>
        SelectPanel(BackendConsolePanel.Console);

    private void OnRefreshClicked(object? sender, RoutedEventArgs e)
    {
        // Reloading replaces the whole `DataContext`. Any load exception becomes the load-failed
        // state instead of escaping the click handler.
        try
        {
            DataContext = HealthConsoleViewModelLoader.LoadDefault();
        }
        catch
        {
            DataContext = HealthConsoleViewModel.CreateLoadFailedState();
        }
    }

    /// <summary>
    /// Builds a small confirmation window in code and returns a task. The task is true only if
    /// Agree is clicked. Cancel, or closing the window any other way, gives false.
    /// `RunContinuationsAsynchronously` keeps awaiting code from running inline inside the button's
    /// click handler.
    /// </summary>
    private Task<bool> ConfirmStopActiveChatsAsync(HealthConsoleViewModel model)
    {
        // Only the exact value "zh" selects Chinese labels; every other language gets English.
        var zh = model.ResolvedLanguage == "zh";
        var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        var title = new TextBlock
        {
            Text = model.BuiltInOptimizeResultTitleText,
            FontSize = 16,
            FontWeight = Avalonia.Media.FontWeight.SemiBold,
            Foreground = Avalonia.Media.SolidColorBrush.Parse("#211A13"),
            TextWrapping = Avalonia.Media.TextWrapping.Wrap
        };
        var detail = new TextBlock
        {
            Text = model.BuiltInOptimizeResultDetailText,
            FontSize = 13,
            Foreground = Avalonia.Media.SolidColorBrush.Parse("#736654"),
            TextWrapping = Avalonia.Media.TextWrapping.Wrap
        };
        var cancel = new Button
        {
            Content = zh ? "取消" : "Cancel",
            Classes = { "secondary" },
            MinWidth = 88
        };
        var confirm = new Button
        {
            Content = zh ? "同意并继续" : "Agree and continue",
            Classes = { "primary" },
            MinWidth = 118
        };
        var actions = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
            Spacing = 8,
            Children = { cancel, confirm }
        };
        var content = new Border
        {
            Background = Avalonia.Media.SolidColorBrush.Parse("#FFFCF4"),
            BorderBrush = Avalonia.Media.SolidColorBrush.Parse("#D9C8B2"),
            BorderThickness = new Avalonia.Thickness(1),
            CornerRadius = new Avalonia.CornerRadius(8),
            Padding = new Avalonia.Thickness(18),
            Child = new StackPanel
            {
                Spacing = 12,
                Children = { title, detail, actions }
            }
        };
        // A fixed, non-resizable size, centered over this console.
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
            Content = content
        };

        cancel.Click += (_, _) =>
        {
            completion.TrySetResult(false);
            dialog.Close();
        };
        confirm.Click += (_, _) =>
        {
            completion.TrySetResult(true);
            dialog.Close();
        };
        // `Closed` also fires after either button closes the dialog. Since the result is already
        // set by then, `TrySetResult` does nothing and the button's answer stands.
        dialog.Closed += (_, _) => completion.TrySetResult(false);
        // `Show(this)` is not modal, so the returned task is the only way callers learn the
        // choice.
        dialog.Show(this);
        return completion.Task;
    }

    /// <summary>
    /// Maps an optimize next step to a panel to open. Any step other than `OpenActions` or
    /// `OpenAccount` yields null, meaning no panel.
    /// </summary>
    private static BackendConsolePanel? ResolveBuiltInOptimizePanel(BuiltInOptimizeNextStep nextStep)
    {
        return nextStep switch
        {
            BuiltInOptimizeNextStep.OpenActions => BackendConsolePanel.Console,
            BuiltInOptimizeNextStep.OpenAccount => BackendConsolePanel.Console,
            _ => null
        };
    }

    private static BackendConsolePanel NormalizePanel(BackendConsolePanel panel)
    {
        return panel switch
        {
            BackendConsolePanel.Overview => BackendConsolePanel.Console,
            _ => BackendConsolePanel.Console
        };
    }

    private void OnOpenEvidenceFolderClicked(object? sender, RoutedEventArgs e)
    {
        // The folder under local application data is created first, so Explorer always receives an
        // existing path.
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var folder = Path.Combine(local, "CodexWatchdog");
        Directory.CreateDirectory(folder);
        Process.Start(new ProcessStartInfo("explorer.exe", folder) { UseShellExecute = true });
    }

    private void OnOpenUpgradeCenterClicked(object? sender, RoutedEventArgs e)
    {
        // A new upgrade view model is built on every click, even when the window already exists.
        var model = UpgradeCenterViewModel.FromHealthConsole(DataContext as HealthConsoleViewModel);
        if (_upgradeCenterWindow is null)
        {
            // The first open places the child 40 units right of and below this window's position.
            _upgradeCenterWindow = new UpgradeCenterWindow { DataContext = model, Position = new PixelPoint(Position.X + 40, Position.Y + 40) };
            _upgradeCenterWindow.Closed += (_, _) => _upgradeCenterWindow = null;
            _upgradeCenterWindow.Show();
            return;
        }

        _upgradeCenterWindow.DataContext = model;
        _upgradeCenterWindow.Activate();
    }

    private async void OnSaveVoiceInputApiKeyClicked(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not HealthConsoleViewModel model) return;

        // A new default secret store is created for each save.
        await model.SaveVoiceInputApiKeyAsync(VoiceInputServices.CreateDefaultSecretStore());
    }

    private async void OnSaveVoiceInputPolishApiKeyClicked(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not HealthConsoleViewModel model) return;

        await model.SaveVoiceInputPolishApiKeyAsync(VoiceInputServices.CreateDefaultSecretStore());
    }

    private void OnApplyVoiceInputSettingsClicked(object? sender, RoutedEventArgs e)
    {
        if (DataContext is HealthConsoleViewModel model)
            model.ApplyVoiceInputSettings();
    }

    private void OnClearVoiceInputRecordingsClicked(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not HealthConsoleViewModel model) return;

        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // Recordings live under local application data in `CodexWatchdog\voice-input`; the view
        // model clears whatever that path holds.
        var outputDir = Path.Combine(local, "CodexWatchdog", "voice-input");
        model.ClearVoiceInputRecordings(outputDir);
    }

    private void OnVoiceInputHotkeyCaptureStarted(object? sender, GotFocusEventArgs e)
    {
        _isCapturingVoiceInputHotkey = true;
    }

    private void OnVoiceInputHotkeyCapturePointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // The press is marked handled, so focus is set explicitly here rather than left to the
        // control's default handling.
        _isCapturingVoiceInputHotkey = true;
        if (sender is InputElement input)
            input.Focus();
        e.Handled = true;
    }

    private void OnVoiceInputWindowKeyDown(object? sender, KeyEventArgs e)
    {
        if (!_isCapturingVoiceInputHotkey)
            return;

        // While capturing, every key is swallowed, including unsupported ones, so they never reach
        // the focused control.
        e.Handled = true;

        var hotkey = FormatVoiceInputHotkey(e.Key, e.KeyModifiers);
        // A modifier alone or an unsupported key returns null and leaves capture waiting for the
        // next key.
        if (hotkey is null)
            return;
        if (DataContext is not HealthConsoleViewModel model)
            return;

        // Capture stays on when the view model rejects the hotkey, so the user can try another
        // combination.
        _isCapturingVoiceInputHotkey = !model.CaptureVoiceInputHotkey(hotkey);
    }

    /// <summary>
    /// Builds text in a fixed order: Ctrl, Alt, Shift, then the key. For example, D5 with Control
    /// and Shift gives "Ctrl+Shift+5". Other modifier flags are ignored. The result is null for
    /// modifier-only or unsupported keys.
    /// </summary>
    public static string? FormatVoiceInputHotkey(Key key, KeyModifiers modifiers)
    {
        if (IsModifierOnlyKey(key))
            return null;

        var keyText = FormatHotkeyKey(key);
        if (keyText is null)
            return null;

        var parts = new List<string>(4);
        if (modifiers.HasFlag(KeyModifiers.Control)) parts.Add("Ctrl");
        if (modifiers.HasFlag(KeyModifiers.Alt)) parts.Add("Alt");
        if (modifiers.HasFlag(KeyModifiers.Shift)) parts.Add("Shift");
        parts.Add(keyText);
        return string.Join("+", parts);
    }

    private static bool IsModifierOnlyKey(Key key)
    {
        // Works on the enum name, so `LeftCtrl`, `RightAlt`, `LeftShift` and similar names match
        // by substring, and the Windows keys match by exact name.
        var name = key.ToString();
        return name.Contains("Ctrl", StringComparison.Ordinal)
            || name.Contains("Alt", StringComparison.Ordinal)
            || name.Contains("Shift", StringComparison.Ordinal)
            || string.Equals(name, "LWin", StringComparison.Ordinal)
            || string.Equals(name, "RWin", StringComparison.Ordinal);
    }

    private static string? FormatHotkeyKey(Key key)
    {
        var name = key.ToString();
        // A single letter A–Z is kept as is.
        if (name.Length == 1 && name[0] is >= 'A' and <= 'Z')
            return name;

        // Top-row digit keys are named like D7 and become "7".
        if (name.Length == 2 && name[0] == 'D' && name[1] is >= '0' and <= '9')
            return name[1].ToString();

        if (name.StartsWith("NumPad", StringComparison.Ordinal) &&
            name.Length == "NumPad0".Length &&
            name[^1] is >= '0' and <= '9')
        {
            // Keypad digits become the same bare digit as the top row, so NumPad7 and D7 both give
            // "7".
            return name[^1].ToString();
        }

        // F1 through F24 are kept whole; the length limit stops longer names that start with F
        // from matching. For example, F13 parses to 13 and passes, while F25 fails the range
        // check.
        if (name.Length is >= 2 and <= 3 &&
            name[0] == 'F' &&
            int.TryParse(name[1..], out var number) &&
            number is >= 1 and <= 24)
        {
            return name;
        }

        // Only these named keys are accepted beyond letters, digits and function keys, with Return
        // reported as "Enter".
        return name switch
        {
            "Space" => "Space",
            "Enter" or "Return" => "Enter",
            "Tab" => "Tab",
            "Home" => "Home",
            "End" => "End",
            _ => null
        };
    }

    private void OnResetVoiceInputDefaultsClicked(object? sender, RoutedEventArgs e)
    {
        if (DataContext is HealthConsoleViewModel model)
            model.ResetVoiceInputDefaults();
    }

    private async void OnAccountSignInClicked(object? sender, RoutedEventArgs e)
    {
        // When already signed in, the same button signs out instead of starting a login.
        if (DataContext is HealthConsoleViewModel { AccountStatus.SignedIn: true } model)
        {
            SignOutLocalAccount(model);
            return;
        }

        await RunDesktopLoginFlowAsync();
    }

    /// <summary>
    /// Clears the sign-in fields and sets the plan to free while `with` keeps the other account
    /// settings. Without a config path, it starts from the default account and only updates the
    /// view model, persisting nothing.
    /// </summary>
    private static void SignOutLocalAccount(HealthConsoleViewModel model)
    {
        var existingAccount = string.IsNullOrWhiteSpace(model.ConfigPath)
            ? AccountConfig.CreateDefault()
            : ConfigStore.LoadOrCreate(model.ConfigPath).Account;

        var signedOut = existingAccount with
        {
            SignedIn = false,
            Email = "",
            Plan = "free",
            Status = "signed_out",
            LastAuthenticatedAt = null
        };

        if (!string.IsNullOrWhiteSpace(model.ConfigPath))
        {
            var config = ConfigStore.LoadOrCreate(model.ConfigPath);
            ConfigStore.Save(model.ConfigPath, config with { Account = signedOut });
        }

        model.ApplyAccountState(signedOut);
    }

    private async void OnAccountRefreshClicked(object? sender, RoutedEventArgs e)
    {
        await RunDesktopLoginFlowAsync();
    }

    /// <summary>
    /// Without a bound view model or a config path, it only opens the sign-in URL in the browser.
    /// Otherwise it waits up to five minutes for the desktop login callback, then saves and applies
    /// the merged account.
    /// </summary>
    private async Task RunDesktopLoginFlowAsync()
    {
        var ctx = DataContext as HealthConsoleViewModel;
        if (ctx is null || string.IsNullOrWhiteSpace(ctx.ConfigPath))
        {
            OpenExternalUrl((DataContext as HealthConsoleViewModel)?.AccountStatus.SignInUrl);
            return;
        }

        var config = ConfigStore.LoadOrCreate(ctx.ConfigPath);
        var plan = DesktopAccountLoginCoordinator.CreatePlan(config.Account, null, 27914);

        try
        {
            // Waiting starts before the browser opens, so a fast callback is not missed.
            var loginTask = DesktopAccountLoginCoordinator.WaitForCallbackAsync(plan, config.Account, TimeSpan.FromMinutes(5), CancellationToken.None);

            OpenExternalUrl(plan.BrowserUrl);

            var merged = await loginTask;
            // A null result leaves the config and the view model unchanged.
            if (merged is null) return;

            ConfigStore.Save(ctx.ConfigPath, config with { Account = merged });
            ctx.ApplyAccountState(merged);

            // 成功登录后立即触发一次心跳，让用户状态尽快刷新到服务器
            DeviceHeartbeatReporter.TrySendDefaultAsync(ctx.ConfigPath);
        }
        catch (Exception ex) when (ex is IOException or SocketException or OperationCanceledException)
        {
            // If the callback wait fails on I/O, a socket or cancellation, it falls back to
            // opening the desktop sign-in URL, or the plain sign-in URL when that is blank.
            OpenExternalUrl(string.IsNullOrWhiteSpace(config.Account.DesktopSignInUrl)
                ? config.Account.SignInUrl
                : config.Account.DesktopSignInUrl);
        }
    }

    private void OnAccountPageClicked(object? sender, RoutedEventArgs e) =>
        OpenExternalUrl((DataContext as HealthConsoleViewModel)?.AccountStatus.AccountUrl);

    private static void OpenExternalUrl(string? url)
    {
        // A null or blank URL is ignored. Otherwise `UseShellExecute` hands the URL to the
        // system's default handler.
        if (string.IsNullOrWhiteSpace(url)) return;
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }
}
