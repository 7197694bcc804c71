using Avalonia.Controls;
using Avalonia.Interactivity;
using CodexWatchdog.App.ViewModels;

namespace CodexWatchdog.App.Views;

/// <summary>
/// Peers section of the LCpt workspace: each control forwards to LcptPeersViewModel.
/// </summary>
public partial class LcptPeersView : UserControl
{
    public LcptPeersView()
    {
        InitializeComponent();
    }

    private LcptPeersViewModel? Model => DataContext as LcptPeersViewModel;

    private async void OnPeerChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (Model is { } model && sender is ComboBox { SelectedItem: string peer } && peer != model.CurrentPeer)
            await model.SelectPeerAsync(peer);
    }

    private async void OnProfileChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (Model is { } model && sender is ComboBox { SelectedItem: string profile } && profile != model.CurrentProfile)
            await model.SelectProfileAsync(profile);
    }

    private async void OnRefreshClicked(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model) await model.RefreshAsync();
    }

    private async void OnPreviewClicked(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model) await model.PreviewAsync();
    }

    private async void OnApplyClicked(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model) await model.ApplyAsync();
    }

    private void OnConnectionsClicked(object? sender, RoutedEventArgs e) => Model?.RequestConnections();
}
