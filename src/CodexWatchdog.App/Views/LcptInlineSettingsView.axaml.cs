/*
 * Code-behind that passes user actions from the settings view to its LcptInlineSettingsViewModel,
 * read fresh from DataContext on each event. Each button handler awaits one model operation and
 * does nothing when no such model is bound. Account picker changes take a guarded path that
 * ignores busy-time or redundant selections and resyncs the picker afterward.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using CodexWatchdog.App.ViewModels;

namespace CodexWatchdog.App.Views;

public partial class LcptInlineSettingsView : UserControl
{
    public LcptInlineSettingsView()
    {
        InitializeComponent();
    }

    private LcptInlineSettingsViewModel? Model => DataContext as LcptInlineSettingsViewModel;

    private async void OnAccountChanged(object? sender, SelectionChangedEventArgs e)
    {
        var model = Model;
        // Skipping when the picked item already is CurrentAccount also stops the reassignment
        // below from re-entering this handler through its own SelectionChanged event.
        if (model is null || !model.IsNotBusy || sender is not ComboBox picker || ReferenceEquals(picker.SelectedItem, model.CurrentAccount))
        {
            return;
        }

        await model.SelectAccountAsync(picker.SelectedItem as LcptAccountChoice);
        // DataContext may change during the await, so only the same model resets the picker, to
        // the account it now holds, which can differ from the picked one.
        if (ReferenceEquals(Model, model))
        {
            picker.SelectedItem = model.CurrentAccount;
        }
    }

    private async void OnApplyAccountsClicked(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model)
        {
            await model.ApplyAccountsAsync();
        }
    }

    private async void OnSearchClicked(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model)
        {
            await model.SearchAsync();
        }
    }

    private async void OnNextClicked(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model)
        {
            await model.SearchAsync(next: true);
        }
    }

    private async void OnReloadClicked(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model)
        {
            await model.ReloadAsync();
        }
    }

    private async void OnSaveClicked(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model)
        {
            await model.SaveAsync();
        }
    }

    private async void OnRefreshRevisionClicked(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model)
        {
            await model.RefreshRevisionAsync();
        }
    }
}
