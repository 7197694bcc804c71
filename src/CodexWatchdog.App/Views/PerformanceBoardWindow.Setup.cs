using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Markup.Xaml;

namespace CodexWatchdog.App.Views;

public partial class PerformanceBoardWindow : Window
{
    public PerformanceBoardWindow()
    {
        AvaloniaXamlLoader.Load(this);
        // The event rows use the code-built row, whose cells bind the row record's own names.
        this.FindControl<ItemsControl>("EventRows")!.ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildPerformanceRow());
    }
}
