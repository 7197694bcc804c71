/*
 * Closes the window from its close button and lets a left-button press on the window start a
 * platform move-drag.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using CodexWatchdog.App.ViewModels;

namespace CodexWatchdog.App.Views;

public partial class PerformanceBoardWindow : Window
{
    private void OnCloseClicked(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e) =>
        Close();

    private void OnWindowPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Other buttons return early, so they never start a drag.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            return;
        }

        // Any exception from BeginMoveDrag is swallowed, leaving the window where it was.
        try
        {
            BeginMoveDrag(e);
        }
        catch
        {
        }
    }
}
