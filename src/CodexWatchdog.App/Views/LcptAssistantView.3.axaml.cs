/*
 * Code-behind for the assistant view: it loads its markup, forwards three copy buttons to the
 * MainWindowViewModel held in DataContext, and holds code-built item templates. Each handler casts
 * DataContext on every click, so it silently does nothing while DataContext is null or of another
 * type. The template builders return fresh controls whose text comes from bindings resolved by
 * property name against each item's own DataContext.
 */
using Avalonia;
using Avalonia.Markup.Xaml;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Media;
using CodexWatchdog.Core.Models;
using CodexWatchdog.Integrations.BomLight;

namespace CodexWatchdog.App.Views;

public partial class LcptAssistantView : UserControl
{
    public LcptAssistantView()
    {
        // Must run first so the controls and handlers named in the markup exist before the view is
        // used.
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>
    /// LcptCorrelationIds is read through a second cast, and a null value becomes an empty string,
    /// so CopySelectedText always receives a non-null text.
    /// </summary>
    private void OnCopyRequestIdsClick(object? sender, RoutedEventArgs e)
        => (DataContext as MainWindowViewModel)?.CopySelectedText("请求ID", (DataContext as MainWindowViewModel)?.LcptCorrelationIds ?? string.Empty);

    private void OnCopyAssistantSummaryClick(object? sender, RoutedEventArgs e)
        => (DataContext as MainWindowViewModel)?.CopyLcptAssistantSummary();

    private void OnCopyLcptCaseClick(object? sender, RoutedEventArgs e)
        => (DataContext as MainWindowViewModel)?.CopyLcptCaseText();

    private static class AssistantTemplates
    {
        /// <summary>
        /// Composite format for Binding.StringFormat; zzz appends the UTC offset, for example
        /// +08:00, so both times show their zone.
        /// </summary>
        private const string TimestampFormat = "{0:yyyy-MM-dd HH:mm:ss zzz}";

        /// <summary>
        /// Binding paths are only strings checked at runtime, so renaming an item property is not
        /// caught by the compiler.
        /// </summary>
        public static Control BuildTextLine()
        {
            var text = new TextBlock();
            text.Bind(TextBlock.TextProperty, new Binding("Text"));
            return text;
        }

        public static Control BuildTimelineEntry()
        {
            // Title, detail, then label/value pairs for the original and observed times, stacked
            // vertically in that order.
            var panel = new StackPanel
            {
                Spacing = 3,
                Margin = new Thickness(0, 4, 0, 4)
            };

            var title = new TextBlock();
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            title.FontWeight = FontWeight.SemiBold;
            panel.Children.Add(title);

            var detail = new TextBlock();
            detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
            panel.Children.Add(detail);

            var occurredLabel = new TextBlock();
            occurredLabel.Classes.Add("assistantLabel");
            occurredLabel.Text = "原始发生时间（含时区）";
            panel.Children.Add(occurredLabel);

            var occurred = new TextBlock();
            occurred.Bind(TextBlock.TextProperty, new Binding("OccurredAt") { StringFormat = TimestampFormat });
            panel.Children.Add(occurred);

            var observedLabel = new TextBlock();
            observedLabel.Classes.Add("assistantLabel");
            observedLabel.Text = "观察时间（含时区）";
            panel.Children.Add(observedLabel);

            var observed = new TextBlock();
            observed.Bind(TextBlock.TextProperty, new Binding("ObservedAt") { StringFormat = TimestampFormat });
            panel.Children.Add(observed);

            return panel;
        }

        /// <summary>
        /// The label column takes one share and the value column two, so 600 px of width minus 12
        /// px spacing splits into 196 px and 392 px.
        /// </summary>
        public static Control BuildFieldRow()
        {
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,2*"),
                ColumnSpacing = 12,
                Margin = new Thickness(0, 5, 0, 5)
            };

            var label = new TextBlock();
            label.Classes.Add("assistantLabel");
            label.Bind(TextBlock.TextProperty, new Binding("Label"));
            // No Grid.SetColumn call is made for the label, so it stays in the default column 0.
            grid.Children.Add(label);

            var value = new TextBlock();
            Grid.SetColumn(value, 1);
            value.Bind(TextBlock.TextProperty, new Binding("Value"));
            grid.Children.Add(value);

            return grid;
        }

        public static Control BuildSummaryLine()
        {
            var text = new TextBlock();
            text.Bind(TextBlock.TextProperty, new Binding("Summary"));
            return text;
        }

        /// <summary>
        /// Same two-column label/value layout and bindings as BuildFieldRow.
        /// </summary>
        public static Control BuildSecondFieldRow()
        {
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,2*"),
                ColumnSpacing = 12,
                Margin = new Thickness(0, 5, 0, 5)
            };

            var label = new TextBlock();
            label.Classes.Add("assistantLabel");
            label.Bind(TextBlock.TextProperty, new Binding("Label"));
            grid.Children.Add(label);

            var value = new TextBlock();
            Grid.SetColumn(value, 1);
            value.Bind(TextBlock.TextProperty, new Binding("Value"));
            grid.Children.Add(value);

            return grid;
        }
    }
}
