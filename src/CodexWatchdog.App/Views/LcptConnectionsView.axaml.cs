/*
 * Code-behind that forwards button clicks and account-picker changes to the
 * LcptConnectionsViewModel found in DataContext. A one-second timer runs only while the view is in
 * the visual tree, and each tick calls ExpireConfirmation on whichever model is current. The model
 * is deactivated when the view leaves the visual tree, or when DataContext is replaced by a
 * different object.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using CodexWatchdog.App.ViewModels;

namespace CodexWatchdog.App.Views;

public partial class LcptConnectionsView : UserControl
{
    /// <summary>
    /// Created once and restarted on every attach. Ticks reach the model current at tick time, not
    /// the one present when the timer started.
    /// </summary>
    private readonly DispatcherTimer _confirmationTimer;
    private LcptConnectionsViewModel? _previousModel;

    public LcptConnectionsView()
    {
        InitializeComponent();
        _confirmationTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _confirmationTimer.Tick += (_, _) => Model?.ExpireConfirmation();
        // Remembers the last model so a replaced one gets Deactivate. Setting the same instance
        // again skips it.
        DataContextChanged += (_, _) =>
        {
            if (!ReferenceEquals(_previousModel, Model))
                _previousModel?.Deactivate();
            _previousModel = Model;
        };
    }

    public void Attach(LcptConnectionsViewModel model) => DataContext = model;

    private LcptConnectionsViewModel? Model => DataContext as LcptConnectionsViewModel;

    protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        _confirmationTimer.Start();
    }

    protected override void OnDetachedFromVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        // Stopping first means no further tick is dispatched to a model after its Deactivate call.
        _confirmationTimer.Stop();
        Model?.Deactivate();
        base.OnDetachedFromVisualTree(e);
    }

    private async void OnAccountChanged(object? sender, SelectionChangedEventArgs e)
    {
        var model = Model;
        // Returns early when the picker already shows the current account. This also swallows the
        // change raised by the write-back after the await.
        if (model is null || sender is not ComboBox picker || ReferenceEquals(picker.SelectedItem, model.CurrentAccount))
            return;
        await model.SelectAccountAsync(picker.SelectedItem as LcptConnectionAccount);
        // Writes back the account the model actually holds, which may differ from the selection.
        // Skipped if DataContext changed during the await.
        if (ReferenceEquals(Model, model)) picker.SelectedItem = model.CurrentAccount;
    }

    /// <summary>
    /// Like the handlers below, this does nothing when DataContext is not an
    /// LcptConnectionsViewModel.
    /// </summary>
    private async void OnReloadClicked(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model) await model.OpenAsync();
    }

    private async void OnDiscoverOwnerClicked(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model) await model.DiscoverOwnerAsync();
    }

    private async void OnPreviewOwnerClicked(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model) await model.PreviewOwnerAsync();
    }

    private async void OnDiscoverPadClicked(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model) await model.DiscoverPadAsync();
    }

    private async void OnPreviewPadClicked(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model) await model.PreviewPadAsync();
    }

    private async void OnPreviewPeerClicked(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model) await model.PreviewPeerAsync();
    }

    private async void OnApplyClicked(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model) await model.ApplyAsync();
    }

    private async void OnReadModelsClicked(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model) await model.ReadModelsAsync();
    }

    private async void OnConnectValleliaClicked(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model) await model.ConnectValleliaAsync();
    }

    private async void OnCheckValleliaClicked(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model) await model.CheckValleliaAsync();
    }
}
