/*
 * Routes button clicks and account picks in the archive view to methods on the DataContext's
 * LcptArchiveViewModel, and does nothing when the context is null or of another type.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using CodexWatchdog.App.ViewModels;

namespace CodexWatchdog.App.Views;

public partial class LcptArchiveView : UserControl
{
    public LcptArchiveView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Read again on each access, so a DataContext swapped during an await is seen by later reads.
    /// </summary>
    private LcptArchiveViewModel? Model => DataContext as LcptArchiveViewModel;

    private async void OnAccountChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Skips while busy or when the picker already shows the current account, so the resync
        // below fires no second switch.
        if (Model is { IsNotBusy: true } model &&
            sender is ComboBox { SelectedItem: LcptAccountChoice account } &&
            !ReferenceEquals(account, model.CurrentAccount))
        {
            // After this await, the picker is resynced only if the same model is still the
            // DataContext.
            await model.SelectAccountAsync(account);
            // A refused switch leaves the model's account, so the picker is resynced to it.
            if (ReferenceEquals(Model, model) && sender is ComboBox picker) picker.SelectedItem = model.CurrentAccount;
        }
    }

    private async void OnEventsClicked(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model) await model.ReadEventsAsync();
    }

    private async void OnAllEventsClicked(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model)
        {
            // Clearing the filter first makes this read unfiltered, while the plain events button
            // keeps any filter.
            model.ConversationFilter = null;
            await model.ReadEventsAsync();
        }
    }

    private async void OnAssetsClicked(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model) await model.ReadAssetsAsync();
    }

    private async void OnNextClicked(object? sender, RoutedEventArgs e)
    {
        if (Model is null) return;
        // Pages whichever list is visible, passing true to that list's read call.
        if (Model.IsEventsVisible) await Model.ReadEventsAsync(true);
        else await Model.ReadAssetsAsync(true);
    }

    private async void OnEnableViewClicked(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model) await model.EnableViewAsync();
    }

    private async void OnReadEventClicked(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model) await model.ReadEventAsync();
    }

    private async void OnReadAssetClicked(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model) await model.ReadAssetAsync();
    }

    private async void OnOpenFolderClicked(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model) await model.OpenFolderAsync();
    }

    private void OnClearClicked(object? sender, RoutedEventArgs e)
    {
        Model?.Deactivate();
    }
}
