/*
 * Runs the light optimization from its button: the button is disabled with a localized busy label,
 * the view model runs the job, and if the user agrees to stop active chats it runs once more
 * without the warmup delay. The button is restored even if a run throws, and a panel is then
 * chosen from the final result.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using CodexWatchdog.App.ViewModels;

namespace CodexWatchdog.App.Views;

public partial class BackendConsoleWindow : Window
{
    private async void OnBuiltInOptimizeClicked(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Without the health view model nothing can run, so the window just falls back to the
        // console panel.
        if (DataContext is not HealthConsoleViewModel viewModel)
        {
            SelectPanel(BackendConsolePanel.Console);
            return;
        }

        BuiltInOptimizeResult initialResult;
        var button = sender as Button;
        if (button is not null)
        {
            button.IsEnabled = false;
            // Only "zh" gets the Chinese label; any other language gets English.
            button.Content = viewModel.ResolvedLanguage == "zh" ? "优化中" : "Optimizing";
        }

        try
        {
            initialResult = await viewModel.RunBuiltInOptimizeAsync();
            // The prompt appears only when the first result asks for it; if the user declines,
            // that first result is kept.
            if (initialResult.NextStep == BuiltInOptimizeNextStep.ConfirmStopActiveChats
                && await ConfirmStopActiveChatsAsync(viewModel))
            {
                initialResult = await viewModel.RunBuiltInOptimizeAsync(
                    ownerConfirmedStopActiveChats: true);
            }
        }
        finally
        {
            if (button is not null)
            {
                button.Content = viewModel.ResolvedLanguage == "zh"
                    ? "开始轻量优化"
                    : "Start light optimize";
                button.IsEnabled = true;
            }
        }

        // A null panel leaves the current selection unchanged.
        var panel = ResolveBuiltInOptimizePanel(initialResult.NextStep);
        if (panel.HasValue)
        {
            SelectPanel(panel.Value);
        }
    }
}
