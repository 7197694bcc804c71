using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace CodexWatchdog.App.Views;

public partial class PerformanceBoardWindow : Window
{
    public PerformanceBoardWindow() => AvaloniaXamlLoader.Load(this);
}
