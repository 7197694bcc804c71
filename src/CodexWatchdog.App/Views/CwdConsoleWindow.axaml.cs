/*
 * Code-behind for the main console window. It switches among six top-level pages, hosts the LCpt
 * workspace, and wires voice and LCpt settings. It asks for confirmation before setup, network and
 * repair actions, and tears down LCpt before the window closes. The constructor builds the whole
 * LCpt view-model graph around one shared panel RPC object, and AttachIntegrations adds the voice
 * and host models afterwards. SelectPage keeps _selectedPage, the view model and the nav button
 * classes in step. Closing happens in two passes: OnClosing cancels the first close,
 * ClosePanelAsync quiesces and disposes LCpt and then calls Close again, and _closeConfirmed lets
 * that second close through.
 */
using Avalonia.Input;

using System;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

using CodexWatchdog.Core;
using CodexWatchdog.Platform;
using CodexWatchdog.App.Reporting;
using CodexWatchdog.App.VoiceInput;
using CodexWatchdog.App.ViewModels;
using CodexWatchdog.App.Integrations;

namespace CodexWatchdog.App.Views;

public partial class CwdConsoleWindow : Window
{
    /// <summary>
    /// The detailed performance window. Only one exists at a time; its Closed handler resets this
    /// to null so the next click creates a new one.
    /// </summary>
    private PerformanceBoardWindow? _performanceBoardWindow;
    /// <summary>
    /// The page shown now, Overview at start. It lives here as well as in the model so SetModel can
    /// push it into a replacement model and keep the same page.
    /// </summary>
    private CwdPrimaryPage _selectedPage = CwdPrimaryPage.Overview;
    /// <summary>
    /// Stops RefreshAsync from running twice at once. It is set before the first await and cleared
    /// in finally.
    /// </summary>
    private bool _refreshInFlight;
    /// <summary>
    /// True once a model came from the constructor or from SetModel. OnOpened skips its initial
    /// refresh when this is true.
    /// </summary>
    private bool _modelProvided;
    /// <summary>
    /// Set only by AttachIntegrations. Every voice handler does nothing while it is null.
    /// </summary>
    private HealthConsoleViewModel? _voiceSettings;
    /// <summary>
    /// Set only by AttachIntegrations. Every LCpt host handler does nothing while it is null, and
    /// OpenLcptWorkspaceAsync skips its inspect step.
    /// </summary>
    private LcptHostViewModel? _lcptHost;
    /// <summary>
    /// Becomes true only after LCpt teardown succeeds, so the Close call that follows gets past
    /// OnClosing.
    /// </summary>
    private bool _closeConfirmed;
    /// <summary>
    /// Stops a second teardown from starting if close is requested again while ClosePanelAsync is
    /// still awaiting.
    /// </summary>
    private bool _closeInFlight;
    /// <summary>
    /// One RPC instance shared by the panel, archive, connections, advanced, assistant and peers
    /// clients built in the constructor. It is quiesced and disposed after the workspace during
    /// close.
    /// </summary>
    private readonly ILcptPanelRpc _sharedPanelRpc;

    /// <summary>
    /// Built over the same settings client that the archive and connections models receive, so they
    /// all share one settings source.
    /// </summary>
    public LcptInlineSettingsViewModel InlineLcptSettings { get; }
    public LcptWorkspaceViewModel LcptWorkspace { get; }
    /// <summary>
    /// Quiesces the workspace first, then the shared RPC. An exception from the first await
    /// propagates, so the RPC is then left accepting.
    /// </summary>
    public async Task QuiesceLcptPanelAsync(CancellationToken ct = default)
    {
        await LcptWorkspace.QuiesceAsync(ct);
        await _sharedPanelRpc.QuiesceAsync(ct);
    }
    /// <summary>
    /// Undoes QuiesceLcptPanelAsync. ClosePanelAsync calls it when teardown throws, so the panel
    /// keeps working in the still-open window.
    /// </summary>
    public void ResumeLcptPanel()
    {
        LcptWorkspace.ResumeAccepting();
        _sharedPanelRpc.ResumeAccepting();
    }
    public void FocusVoiceSettings() => VoiceSettingsSection.BringIntoView();
    /// <summary>
    /// The size shown is ArchiveSize in bytes divided by 1048576 and rounded to one decimal, for
    /// example 15728640 bytes shows as 15.0 MiB. Text is Chinese only when the model's Language is
    /// "zh" and English otherwise, including when there is no model.
    /// </summary>
    public Task<bool> ConfirmLcptInstallAsync(LcptRelease release)
    {
        var chinese = (DataContext as CwdConsoleViewModel)?.Language == "zh";
        var size = Math.Round(release.ArchiveSize / 1048576.0, 1);
        return ConfirmAsync(chinese ? "确认独立安装 LCpt" : "Install LCpt separately?",
            chinese ? $"将从 {release.ArchiveUrl.Host} 下载 LCpt {release.Version}（{size} MiB），校验 SHA-256 后由 LCpt 自带安装器安装到本机 LCSeries/LCpt 目录。它自行保存账户、权限和凭据。若已有旧版 LCpt，请取消并从原入口升级，以继续使用原数据。取消不会下载。"
            : $"Download LCpt {release.Version} ({size} MiB) from {release.ArchiveUrl.Host}, verify SHA-256, then use its bundled installer in the local LCSeries/LCpt directory. LCpt owns accounts, permissions and credentials. If you already use an older LCpt, cancel and upgrade it from its original entry to preserve its data. Cancel downloads nothing.",
            chinese ? "确认安装" : "Install");
    }
    /// <summary>
    /// The workspace section already has the workspace as its DataContext from the constructor.
    /// Here it only receives the host through AttachHost, while the two settings sections bind
    /// directly to the supplied models.
    /// </summary>
    public void AttachIntegrations(HealthConsoleViewModel voice, LcptHostViewModel lcpt)
    {
        _voiceSettings = voice; _lcptHost = lcpt;
        VoiceSettingsSection.DataContext = voice;
        LcptSettingsSection.DataContext = lcpt;
        LcptWorkspaceSection.AttachHost(lcpt);
    }
    /// <summary>
    /// Any exception while saving the key is swallowed and reported through
    /// ReportVoiceSettingsFailure, so this async void handler does not surface it.
    /// </summary>
    private async void OnSaveValleliaKeyClicked(object? sender, RoutedEventArgs e)
    { if (_voiceSettings is not null) try { await _voiceSettings.SaveVoiceInputApiKeyAsync(VoiceInputServices.CreateDefaultSecretStore()); } catch { _voiceSettings.ReportVoiceSettingsFailure(); } }
    private async void OnRefreshVoiceModelsClicked(object? sender, RoutedEventArgs e)
    { if (_voiceSettings is not null) await _voiceSettings.RefreshVoiceModelsAsync(VoiceInputServices.Gateway, VoiceInputServices.CreateDefaultSecretStore()); }
    private void OnApplyVoiceSettingsClicked(object? sender, RoutedEventArgs e)
    { try { _voiceSettings?.ApplyVoiceInputSettings(); } catch { _voiceSettings?.ReportVoiceSettingsFailure(); } }
    /// <summary>
    /// Toggles the host by passing the opposite of its current Enabled value.
    /// </summary>
    private async void OnLcptEnableClicked(object? sender, RoutedEventArgs e)
    { if (_lcptHost is not null) await _lcptHost.SetEnabledAsync(!_lcptHost.Enabled); }
    private async void OnLcptPauseClicked(object? sender, RoutedEventArgs e)
    { if (_lcptHost is not null) await _lcptHost.PauseOrResumeAsync(); }
    /// <summary>
    /// Only switches pages. SelectPage starts the workspace opening when the LCpt page is entered
    /// from another page.
    /// </summary>
    private void OnLcptConfigClicked(object? sender, RoutedEventArgs e)
        => SelectPage(CwdPrimaryPage.Lcopilot);
    private async void OnLcptRefreshClicked(object? sender, RoutedEventArgs e)
    { if (_lcptHost is not null) await _lcptHost.InspectAsync(); }

    /// <summary>Raised after a new console model has been set.</summary>
    public event EventHandler<CwdConsoleViewModel>? ModelChanged;

    /// <summary>
    /// Passes no model, so the main constructor loads one and OnOpened runs a refresh.
    /// </summary>
    public CwdConsoleWindow() : this(null)
    {
    }

    /// <summary>
    /// Each client parameter is optional. Any that is omitted gets a default instance, and every
    /// default that needs RPC wraps the single _sharedPanelRpc. The language passed to the LCpt
    /// models falls back to "zh" when DataContext is not a CwdConsoleViewModel.
    /// </summary>
    public CwdConsoleWindow(CwdConsoleViewModel? initialModel,
        ILcptSettingsClient? settingsClient = null, ILcptPanelClient? panelClient = null,
        ILcptArchiveClient? archiveClient = null, ILcptPanelRpc? panelRpc = null)
    {
        InitializeComponent();
        DataContext = initialModel ?? CwdConsoleViewModelLoader.LoadInitial();
        var sharedSettings = settingsClient ?? new LcptSettingsClient();
        _sharedPanelRpc = panelRpc ?? new LcptPanelRpc();
        // A supplied panel client is used as is. Only the default read client is built on the
        // shared RPC.
        var sharedRead = panelClient ?? new LcptPanelClient(_sharedPanelRpc);
        InlineLcptSettings = new LcptInlineSettingsViewModel(sharedSettings,
            (DataContext as CwdConsoleViewModel)?.Language ?? "zh");
        LcptWorkspace = new LcptWorkspaceViewModel(sharedRead, InlineLcptSettings,
            (DataContext as CwdConsoleViewModel)?.Language ?? "zh");
        LcptWorkspace.AttachArchive(new LcptArchiveViewModel(
            archiveClient ?? new LcptArchiveClient(_sharedPanelRpc), sharedSettings));
        LcptWorkspace.AttachConnections(new LcptConnectionsViewModel(new LcptConnectionsClient(_sharedPanelRpc),
            sharedRead, sharedSettings, (DataContext as CwdConsoleViewModel)?.Language ?? "zh"),
            new LcptAdvancedViewModel(new LcptAdvancedClient(_sharedPanelRpc)));
        LcptWorkspace.AttachTasks(new LcptAssistantViewModel(new LcptAssistantClient(_sharedPanelRpc)),
            new LcptPeersViewModel(new LcptPeersClient(_sharedPanelRpc)));
        LcptWorkspaceSection.DataContext = LcptWorkspace;
        // Hides sensitive LCpt content when the window becomes invisible or is minimized. && binds
        // tighter than ||, so the condition reads as (hidden) or (minimized).
        PropertyChanged += (_, change) =>
        { if (change.Property == IsVisibleProperty && !IsVisible
                || change.Property == WindowStateProperty && WindowState == WindowState.Minimized)
                LcptWorkspace.DeactivateSensitiveContent(); };
        // Records whether a model was supplied, for OnOpened's refresh decision.
        _modelProvided = initialModel is not null;
        ApplyNavigationState();
    }

    /// <summary>
    /// The awaited RefreshAsync catches its own exceptions, so this async void override does not
    /// throw from the refresh.
    /// </summary>
    protected override async void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        if (!_modelProvided)
            await RefreshAsync();
    }

    protected override void OnClosed(EventArgs e)
    {
        // Clears any typed API key from the voice model so it does not stay in memory after the
        // window is gone.
        if (_voiceSettings is not null) _voiceSettings.VoiceInputApiKeyInput = "";
        // The board window was shown with this window as owner and is closed here explicitly as
        // well.
        _performanceBoardWindow?.Close();
        base.OnClosed(e);
    }

    /// <summary>
    /// Every close is cancelled until teardown has succeeded. Cancel is set before base.OnClosing
    /// runs, so any Closing handlers see a cancelled close.
    /// </summary>
    protected override void OnClosing(WindowClosingEventArgs e)
    {
        if (!_closeConfirmed)
        {
            e.Cancel = true;
            // A close request during a teardown already in flight is cancelled without starting
            // another one.
            if (_closeInFlight) return;
            _ = ClosePanelAsync();
        }
        base.OnClosing(e);
    }

    /// <summary>
    /// Order matters: stop new work, dispose the workspace, then dispose the RPC that the
    /// workspace's clients still point to. If any step throws, the panel is resumed and
    /// _closeConfirmed stays false, so the window stays open and the next close tries again.
    /// </summary>
    private async Task ClosePanelAsync()
    {
        _closeInFlight = true;
        try
        {
            await QuiesceLcptPanelAsync();
            await LcptWorkspace.DisposeAsync();
            await _sharedPanelRpc.DisposeAsync();
            // Must be set before Close, because Close re-enters OnClosing and only this flag lets
            // the close go through.
            _closeConfirmed = true;
            Close();
        }
        catch
        {
            ResumeLcptPanel();
        }
        finally { _closeInFlight = false; }
    }

    /// <summary>
    /// A null model throws. First-run preferences are copied only when the new model is a different
    /// instance from the current one. The new model is set to the current page before it becomes
    /// the DataContext, and ModelChanged fires last.
    /// </summary>
    public void SetModel(CwdConsoleViewModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        if (DataContext is CwdConsoleViewModel previous && !ReferenceEquals(previous, model))
            model.CopyFirstRunPreferencesFrom(previous);
        _modelProvided = true; model.SelectPage(_selectedPage); DataContext = model; ApplyNavigationState(); ModelChanged?.Invoke(this, model);
    }

    /// <summary>Select one of LCwd's six top-level product pages.</summary>
    public void SelectPage(CwdPrimaryPage page)
    {
        // A value outside the enum, such as one cast from an integer, falls back to Overview.
        if (!Enum.IsDefined(page)) page = CwdPrimaryPage.Overview;
        // True only when entering LCpt from another page, so selecting LCpt again does not reopen
        // the workspace.
        var openLcpt = page == CwdPrimaryPage.Lcopilot && _selectedPage != page;
        // Leaving the LCpt page hides its sensitive content before the switch.
        if (_selectedPage == CwdPrimaryPage.Lcopilot && page != CwdPrimaryPage.Lcopilot)
            LcptWorkspace.DeactivateSensitiveContent();
        _selectedPage = page;
        if (DataContext is CwdConsoleViewModel viewModel) viewModel.SelectPage(page);
        ApplyNavigationState();
        // Started without awaiting, so navigation finishes at once. Activate then brings the
        // window forward even when it was called from outside.
        if (openLcpt) _ = OpenLcptWorkspaceAsync();
        Activate();
    }

    /// <summary>
    /// Inspects the host first when one is attached, then opens the workspace.
    /// </summary>
    private async Task OpenLcptWorkspaceAsync()
    {
        if (_lcptHost is not null)
            await _lcptHost.InspectAsync();
        await LcptWorkspace.OpenAsync();
    }

    /// <summary>
    /// A call made while a refresh is running returns at once and does not wait for that refresh.
    /// </summary>
    public async Task RefreshAsync()
    {
        if (_refreshInFlight)
            return;

        _refreshInFlight = true;
        try
        {
            // When there is no model, one is loaded through SetModel. That also sets
            // _modelProvided and raises ModelChanged before the refresh.
            if (DataContext is not CwdConsoleViewModel)
            {
                SetModel(CwdConsoleViewModelLoader.LoadInitial());
            }

            if (DataContext is CwdConsoleViewModel viewModel)
            {
                // Uses CancellationToken.None, so nothing in this window can cancel a refresh once
                // it starts.
                await viewModel.RefreshAsync(CancellationToken.None);
                // The widget's status dot follows the rescan.
                ModelChanged?.Invoke(this, viewModel);
            }
        }
        catch (Exception ex)
        {
            // Failures are logged as a warning and not rethrown, so async void callers such as
            // OnOpened and OnRefreshClicked are not affected.
            CwdDiagnostics.Warning(nameof(CwdConsoleWindow), "Background console refresh failed.", ex);
        }
        finally
        {
            _refreshInFlight = false;
        }
    }

    private void OnOverviewClicked(object? sender, RoutedEventArgs e)
        => SelectPage(CwdPrimaryPage.Overview);

    private void OnPerformanceClicked(object? sender, RoutedEventArgs e)
        => SelectPage(CwdPrimaryPage.Performance);

    private void OnDiagnosticsClicked(object? sender, RoutedEventArgs e)
        => SelectPage(CwdPrimaryPage.Diagnostics);

    private void OnHistoryClicked(object? sender, RoutedEventArgs e)
        => SelectPage(CwdPrimaryPage.History);

    private void OnSettingsClicked(object? sender, RoutedEventArgs e)
        => SelectPage(CwdPrimaryPage.Settings);

    private void OnLcptClicked(object? sender, RoutedEventArgs e)
        => SelectPage(CwdPrimaryPage.Lcopilot);

    private async void OnRefreshClicked(object? sender, RoutedEventArgs e)
        => await RefreshAsync();

    private void OnOpenDetailedPerformanceClicked(object? sender, RoutedEventArgs e)
    {
        // The language falls back to "en" here, while the constructor's LCpt models fall back to
        // "zh".
        var language = (DataContext as CwdConsoleViewModel)?.Language ?? "en";
            if (_performanceBoardWindow is null)
            {
                _performanceBoardWindow = new PerformanceBoardWindow
                {
                    DataContext = PerformanceBoardViewModel.CreateDefault(language)
                };
                // Clearing the field lets the next click create a fresh window instead of
                // activating a closed one.
                _performanceBoardWindow.Closed += (_, _) => _performanceBoardWindow = null;
                _performanceBoardWindow.Show(this);
            }
            else
            {
                _performanceBoardWindow.Activate();
            }
    }

    private async void OnFirstRunPreferenceChanged(object? sender, RoutedEventArgs e)
    {
        // Saves the preferences on every change event while a model is bound.
        if (DataContext is CwdConsoleViewModel viewModel) await viewModel.SaveFirstRunPreferencesAsync();
    }

    private async void OnAssessSetupClicked(object? sender, RoutedEventArgs e)
    {
        if (DataContext is CwdConsoleViewModel viewModel) await viewModel.AssessSetupAsync();
    }

    private async void OnRunSetupClicked(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not CwdConsoleViewModel viewModel) return;
        // Preferences are saved before the dialog, so they persist even if the user cancels the
        // setup run.
        await viewModel.SaveFirstRunPreferencesAsync();
        if (await ConfirmAsync(viewModel.Language == "zh" ? "确认初始化" : "Confirm setup",
            viewModel.Language == "zh" ? "LCwd 将按当前两个选项执行。安装官方 ChatGPT 与初始化 LCwd 组件只会在已选择且验证通过时发生。" : "LCwd will follow the two current choices. Official ChatGPT installation and LCwd initialization occur only when selected and verified.",
            viewModel.Language == "zh" ? "执行" : "Run"))
            await viewModel.RunSelectedSetupAsync(true);
    }

    private async void OnRollbackSetupClicked(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not CwdConsoleViewModel viewModel) return;
        if (await ConfirmAsync(viewModel.Language == "zh" ? "确认回滚" : "Confirm rollback",
            viewModel.Language == "zh" ? "将使用本地回滚记录恢复本次初始化前的组件状态。" : "Local rollback records will restore the component state from before setup.",
            viewModel.Language == "zh" ? "回滚" : "Rollback")) await viewModel.RollbackSetupAsync(true);
    }

    private async void OnUninstallSetupClicked(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not CwdConsoleViewModel viewModel) return;
        if (await ConfirmAsync(viewModel.Language == "zh" ? "确认卸载组件" : "Confirm component uninstall",
            viewModel.Language == "zh" ? "仅移除 LCwd 自己初始化的组件描述，不触碰 ChatGPT 数据。" : "Only LCwd-owned initialized component descriptors are removed. ChatGPT data is untouched.",
            viewModel.Language == "zh" ? "卸载" : "Uninstall")) await viewModel.UninstallSetupAsync(true);
    }

    private async void OnSendToCodexClicked(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not CwdConsoleViewModel viewModel) return;
        // Send to Codex performs a fresh network check before export/handoff.
        // Keep the explicit prompt, but do not mislabel it as a transfer requested
        // after the user has merely tried the network.
        var freshNetworkCheck = viewModel.IsNetworkRecoveryVisible;
        // Whichever wording is chosen, confirming makes the same StartCodexDiagnosticAsync(true)
        // call.
        if (await ConfirmAsync(freshNetworkCheck
                ? viewModel.Language == "zh" ? "重新检查网络" : "Retry network check"
                : viewModel.Language == "zh" ? "确认诊断交接" : "Confirm diagnostic handoff",
            freshNetworkCheck
                ? viewModel.Language == "zh"
                    ? "LCwd 将重新执行无凭据网络探针。只有 ChatGPT 通道新鲜验证为可用，才会继续导出或交接诊断包。"
                    : "LCwd will rerun the credential-free network probe. It will export or hand off the package only after the ChatGPT route is freshly verified as ready."
                : viewModel.Language == "zh"
                    ? "LCwd 将先验证网络，再导出仅含元数据的证据包，并在专属 Codex 通道可用时发送。Codex 可以确认、纠正或拒绝 LCwd 的初步判断。"
                    : "LCwd will verify the network first, then export a metadata-only evidence package and send it when the dedicated Codex route is available. Codex may confirm, correct, or reject LCwd's preliminary view.",
            freshNetworkCheck
                ? viewModel.Language == "zh" ? "重新检查" : "Retry"
                : viewModel.Language == "zh" ? "交给 Codex" : "Send to Codex")) await viewModel.StartCodexDiagnosticAsync(true);
    }

    /// <summary>
    /// Inspect and Speed run without a dialog and pass false. Collect, Repair and Rollback first
    /// need confirmation and pass true.
    /// </summary>
    private async void OnCndInspectClicked(object? sender, RoutedEventArgs e)
    { if (DataContext is CwdConsoleViewModel viewModel) await viewModel.RunCndOfflineActionAsync(CndOfflineAction.Inspect, false); }

    private async void OnCndCollectClicked(object? sender, RoutedEventArgs e)
    { if (DataContext is not CwdConsoleViewModel viewModel) return;
      if (await ConfirmAsync(viewModel.Language == "zh" ? "确认采集网络证据" : "Confirm network evidence collection",
        viewModel.Language == "zh" ? "CND 将在本机生成网络证据 ZIP。它可能包含主机名、网络地址、进程路径和代理元数据；LCwd 不会自动上传。" : "CND will create a local network evidence ZIP. It may contain host, network address, process path, and proxy metadata. LCwd will not upload it automatically.",
        viewModel.Language == "zh" ? "本地采集" : "Collect locally")) await viewModel.RunCndOfflineActionAsync(CndOfflineAction.Collect, true); }

    private async void OnCndSpeedClicked(object? sender, RoutedEventArgs e)
    { if (DataContext is CwdConsoleViewModel viewModel) await viewModel.RunCndOfflineActionAsync(CndOfflineAction.Speed, false); }

    private async void OnCndRepairClicked(object? sender, RoutedEventArgs e)
    { if (DataContext is not CwdConsoleViewModel viewModel) return;
      if (await ConfirmAsync(viewModel.Language == "zh" ? "确认一键修复" : "Confirm one-click repair",
        viewModel.Language == "zh" ? "建议先完成一键检测。此动作只适用于 CND 描述的 v2rayN / sing-box TUN 重复实例或保留端口冲突。CND 会先备份配置，并可能请求管理员权限；它不是通用网络重置。" : "Run one-click check first. This action is limited to the CND v2rayN / sing-box TUN duplicate-instance or excluded-port signature. CND backs up configuration first and may request elevation. It is not a generic network reset.",
        viewModel.Language == "zh" ? "一键修复" : "One-click repair")) await viewModel.RunCndOfflineActionAsync(CndOfflineAction.Repair, true); }

    private async void OnCndRollbackClicked(object? sender, RoutedEventArgs e)
    { if (DataContext is not CwdConsoleViewModel viewModel) return;
      if (await ConfirmAsync(viewModel.Language == "zh" ? "确认回滚 CND 修复" : "Confirm CND repair rollback",
        viewModel.Language == "zh" ? "CND 将恢复最近一次修复前保存的 v2rayN TUN 配置，并重新启动原实例。" : "CND will restore the most recent pre-repair v2rayN TUN configuration and restart the original instance.",
        viewModel.Language == "zh" ? "回滚" : "Rollback")) await viewModel.RunCndOfflineActionAsync(CndOfflineAction.Rollback, true); }

    private async void OnCheckReceiptClicked(object? sender, RoutedEventArgs e)
    {
        if (DataContext is CwdConsoleViewModel viewModel) await viewModel.CheckCodexDiagnosticReceiptAsync();
    }

    /// <summary>
    /// Builds a small modal dialog owned by this window. Cancel closes it with false and confirm
    /// with true. Closing it any other way returns the default bool, false, so only the confirm
    /// button leads to true.
    /// </summary>
    private async Task<bool> ConfirmAsync(string title, string message, string confirmText)
    {
        var chinese = (DataContext as CwdConsoleViewModel)?.Language == "zh";
        var cancel = new Button { Content = chinese ? "取消" : "Cancel", MinWidth = 88,
            HorizontalAlignment = HorizontalAlignment.Right };
        var confirm = new Button { Content = confirmText, MinWidth = 96,
            HorizontalAlignment = HorizontalAlignment.Right };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right, Spacing = 10,
            Children = { cancel, confirm } };
        var dialog = new Window
        {
            Title = title, Width = 470, Height = 205, MinWidth = 420, MinHeight = 185,
            CanResize = false, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new StackPanel
            {
                Margin = new Thickness(24), Spacing = 18,
                Children =
                {
                    new TextBlock { Text = title, FontSize = 18, FontWeight = FontWeight.SemiBold },
                    new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap },
                    buttons
                }
            }
        };
        cancel.Click += (_, _) => dialog.Close(false);
        confirm.Click += (_, _) => dialog.Close(true);
        return await dialog.ShowDialog<bool>(this);
    }

    /// <summary>
    /// Marks the button for _selectedPage with the "active" class and removes it from the other
    /// five, so exactly one button is active.
    /// </summary>
    private void ApplyNavigationState()
    {
        OverviewNavButton.Classes.Set("active", _selectedPage == CwdPrimaryPage.Overview);
        PerformanceNavButton.Classes.Set("active", _selectedPage == CwdPrimaryPage.Performance);
        DiagnosticsNavButton.Classes.Set("active", _selectedPage == CwdPrimaryPage.Diagnostics);
        HistoryNavButton.Classes.Set("active", _selectedPage == CwdPrimaryPage.History);
        SettingsNavButton.Classes.Set("active", _selectedPage == CwdPrimaryPage.Settings);
        LcptNavButton.Classes.Set("active", _selectedPage == CwdPrimaryPage.Lcopilot);
    }
}
