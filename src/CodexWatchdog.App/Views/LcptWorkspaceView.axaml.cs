/*
 * Code-behind for a workspace view that mirrors the view model's current section onto four tab
 * buttons and forwards button clicks to async view-model and host operations. Tab state flows one
 * way, from model property changes through SyncTabs to the buttons' "active" class. AttachHost
 * must be called for pause or resume to do anything, because OnPauseClicked returns early without
 * a host.
 */
using CodexWatchdog.App.Integrations;
using CodexWatchdog.App.ViewModels;
using CodexWatchdog.Core;

using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using System.ComponentModel;
using System.Threading;

namespace CodexWatchdog.App.Views;

public partial class LcptWorkspaceView : UserControl
{
    private LcptHostViewModel? _host;
    private LcptWorkspaceViewModel? _model;
    private LcptWorkspaceSection? _lastSection;

    public LcptWorkspaceView()
    {
        InitializeComponent();
        DataContextChanged += (_, _) =>
        {
            // Unsubscribe from the old model first so a replaced model stops driving SyncTabs; a
            // null or foreign DataContext leaves every tab inactive.
            if (_model is not null) { _model.PropertyChanged -= OnModelChanged; }
            _model = DataContext as LcptWorkspaceViewModel;
            if (_model is not null) { _model.PropertyChanged += OnModelChanged; }
            SyncTabs();
        };
    }

    public void AttachHost(LcptHostViewModel host)
    {
        _host = host;
        LifecycleSection.DataContext = host;
    }

    /// <summary>
    /// Any property change resyncs, not only Section, so the visibility flags stay current.
    /// </summary>
    private void OnModelChanged(object? sender, PropertyChangedEventArgs e) => SyncTabs();
    private void SyncTabs()
    {
        // Scrolls only on an actual section change; _lastSection starts null, so the first model
        // always triggers one scroll.
        if (_model is not null && _model.Section != _lastSection)
        {
            _lastSection = _model.Section;
            // Queued on the UI dispatcher instead of run inline.
            Dispatcher.UIThread.Post(() => this.BringIntoView());
        }
        // Comparing with true makes a null model count as not visible.
        OverviewTab.Classes.Set("active", _model?.IsOverviewVisible == true);
        CaptureTab.Classes.Set("active", _model?.IsCaptureVisible == true);
        AssistantTab.Classes.Set("active", _model?.IsAssistantVisible == true);
        ConnectionsTab.Classes.Set("active", _model?.IsConnectionsVisible == true);
    }

    /// <summary>
    /// Section selection passes CancellationToken.None, so it cannot be cancelled from here.
    /// </summary>
    private async void OnOverviewClicked(object? sender, RoutedEventArgs e)
    {
        if (_model is not null) { await _model.SelectSectionAsync(LcptWorkspaceSection.Overview, CancellationToken.None); }
    }

    private async void OnCaptureClicked(object? sender, RoutedEventArgs e)
    {
        if (_model is not null) { await _model.SelectSectionAsync(LcptWorkspaceSection.Capture, CancellationToken.None); }
    }

    private async void OnAssistantClicked(object? sender, RoutedEventArgs e)
    {
        if (_model is not null) { await _model.SelectSectionAsync(LcptWorkspaceSection.Assistant, CancellationToken.None); }
    }
    private async void OnConnectionsClicked(object? sender, RoutedEventArgs e)
    {
        if (_model is not null) { await _model.SelectSectionAsync(LcptWorkspaceSection.Connections, CancellationToken.None); }
    }

    private async void OnPauseClicked(object? sender, RoutedEventArgs e)
    {
        // Clicks are ignored while the model is busy or no host is attached.
        if (_host is null || _model?.IsNotBusy != true) { return; }
        await _host.PauseOrResumeAsync();
        // Refresh afterwards so the model picks up the paused or resumed state.
        await _model.RefreshAsync();
    }

    private async void OnArchiveClicked(object? sender, RoutedEventArgs e)
    {
        if (_model?.Archive is { } archive)
        {
            ArchiveSection.IsExpanded = true;
            await archive.OpenAsync();
        }
    }

    private async void OnAdvancedClicked(object? sender, RoutedEventArgs e)
    {
        if (_model?.Advanced is { } advanced) { await advanced.OpenAsync(); }
    }

    private async void OnPeersClicked(object? sender, RoutedEventArgs e)
    {
        // Without a model the section is not expanded either.
        if (_model is null) { return; }
        PeersSection.IsExpanded = true;
        await _model.OpenPeersAsync();
    }
}
