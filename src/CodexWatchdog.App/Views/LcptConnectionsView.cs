/*
 * Code-behind for a control that holds no state and only loads its layout from XAML markup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using CodexWatchdog.App.ViewModels;
using CodexWatchdog.Core;

namespace CodexWatchdog.App.Views;

public partial class LcptConnectionsView : UserControl
{
    public LcptConnectionsView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// AvaloniaXamlLoader finds the markup by this object's type.
    /// </summary>
    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
