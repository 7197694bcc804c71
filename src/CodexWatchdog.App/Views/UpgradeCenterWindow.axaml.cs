/*
 * Loads the window markup, gives it a default view model when none is set, and closes when the
 * header X is clicked.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using CodexWatchdog.App.ViewModels;

namespace CodexWatchdog.App.Views;

public partial class UpgradeCenterWindow : Window
{
    public UpgradeCenterWindow()
    {
        InitializeComponent();
        // Fills the binding source only if the markup left it empty; a caller may still replace it
        // later.
        if (DataContext is null)
        {
            DataContext = UpgradeCenterViewModel.CreateDefault();
        }
    }

    private void OnCloseClicked(object? sender, RoutedEventArgs e)
    {
        Close();
    }
}
