/*
 * Refreshes the window: the Lcopilot page delegates to its workspace, while other pages reload the
 * default view model and apply it through SetModel.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using CodexWatchdog.App.ViewModels;
using CodexWatchdog.Core;

namespace CodexWatchdog.App.Views;

public partial class CwdConsoleWindow : Window
{
    private async Task Refresh_Click(object? sender, RoutedEventArgs e)
    {
        if (_selectedPage == CwdPrimaryPage.Lcopilot)
        {
            await LcptWorkspace.RefreshAsync();
            return;
        }

        // The flag and the disabled button block overlapping reloads, and the finally block
        // restores both even if loading throws.
        if (_refreshInFlight) return;
        _refreshInFlight = true;
        RefreshButton.IsEnabled = false;
        try
        {
            var model = await CwdConsoleViewModelLoader.LoadDefaultAsync(System.Threading.CancellationToken.None);
            SetModel(model);
        }
        finally
        {
            RefreshButton.IsEnabled = true;
            _refreshInFlight = false;
        }
    }
}
