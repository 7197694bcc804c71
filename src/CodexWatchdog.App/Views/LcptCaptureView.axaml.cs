/*
 * Forwards this view's button clicks to the workspace view model held in DataContext, and acts
 * only while that model reports it is not busy. After each awaited call, the handler adjusts local
 * UI state. Recovery results are hidden as soon as the selected account changes. They are shown
 * again after a read only if the result matches the account that is still selected.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using CodexWatchdog.App.ViewModels;

namespace CodexWatchdog.App.Views;

public partial class LcptCaptureView : UserControl
{
    public LcptCaptureView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Null when DataContext is unset or of another type, so every click handler then does nothing.
    /// </summary>
    private LcptWorkspaceViewModel? Model => DataContext as LcptWorkspaceViewModel;

    private async void OnSaveIntervalClicked(object? sender, RoutedEventArgs e)
    {
        if (Model is { IsNotBusy: true } model)
        {
            await model.SaveIntervalAsync();
        }
    }

    private async void OnRefreshIntervalRevisionClicked(object? sender, RoutedEventArgs e)
    {
        if (Model is { IsNotBusy: true } model)
        {
            await model.RefreshIntervalRevisionAsync();
        }
    }

    private async void OnOpenScopeClicked(object? sender, RoutedEventArgs e)
    {
        if (Model is { IsNotBusy: true } model)
        {
            await model.OpenScopeAsync();
            // Runs only after the awaited open has completed.
            ScopeEditorSection.IsExpanded = true;
        }
    }

    private void OnRecoveryAccountChanged(object? sender, SelectionChangedEventArgs e)
    {
        // 仅切换选择不读取观察，也绝不触发验证或变更操作；同步清除旧异步结果的展示。
        if (RecoveryResultSection is not null)
        {
            RecoveryResultSection.IsVisible = false;
        }
    }

    private async void OnReadRecoveryClicked(object? sender, RoutedEventArgs e)
    {
        if (Model is { IsNotBusy: true } model)
        {
            await model.ReadRecoveryAsync();
            ShowRecoveryFor(model);
        }
    }

    private async void OnRetryReadClicked(object? sender, RoutedEventArgs e)
    {
        if (Model is { IsNotBusy: true } model)
        {
            await model.RetryReadAsync();
            ShowRecoveryFor(model);
        }
    }

    private void ShowRecoveryFor(LcptWorkspaceViewModel model)
    {
        // DataContext may have changed during the await, so the model is rechecked. If the user
        // switches from account A to B while A's read is running, the account ids differ and the
        // section stays hidden.
        RecoveryResultSection.IsVisible = ReferenceEquals(Model, model)
            && model.Recovery is not null
            && model.Recovery?.AccountId == model.RecoveryAccount?.AccountId;
    }
}
