/*
 * Builds, in code, the template for one row of the performance board: a 26 px grid of seven text
 * cells, each bound by name to a property of the row's data context. BuildPerformanceRow lays out
 * the columns and sets per-cell trimming, alignment and font. CreateRowCell supplies the shared
 * font size, colour, margin, binding and column index. Both methods are static and share only the
 * two brushes and the font constant.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using CodexWatchdog.Core;
using CodexWatchdog.Platform.Windows;

namespace CodexWatchdog.App.Views;

public partial class PerformanceBoardWindow : Window
{
    /// <summary>
    /// Comma-separated fallback list; the monospace face keeps the digits in the right-aligned
    /// numeric columns lined up.
    /// </summary>
    private const string MonospaceFontFamily = "Cascadia Mono, Consolas";

    /// <summary>
    /// Immutable brushes are built once and shared by every row.
    /// </summary>
    private static readonly IBrush RowBackgroundBrush = new ImmutableSolidColorBrush(Color.FromUInt32(0xFFF4F7F6));
    private static readonly IBrush RowForegroundBrush = new ImmutableSolidColorBrush(Color.FromUInt32(0xFF28332F));

    private static Control BuildPerformanceRow()
    {
        var row = new Grid
        {
            Height = 26,
            Background = RowBackgroundBrush
        };

        // Six fixed columns plus one star column (index 2); fixed widths total 708 px, so a 1000
        // px row leaves 292 px for the session text.
        row.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(86, GridUnitType.Pixel)));
        row.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(130, GridUnitType.Pixel)));
        row.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));
        row.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(112, GridUnitType.Pixel)));
        row.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(110, GridUnitType.Pixel)));
        row.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(110, GridUnitType.Pixel)));
        row.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(160, GridUnitType.Pixel)));

        // Each column index must match the order of the ColumnDefinitions above.
        row.Children.Add(CreateRowCell("TimeText", 0, new Thickness(10, 6, 0, 0)));

        var modelCell = CreateRowCell("ModelText", 1, new Thickness(10, 6, 0, 0));
        modelCell.TextTrimming = TextTrimming.CharacterEllipsis;
        row.Children.Add(modelCell);

        var sessionCell = CreateRowCell("SessionText", 2, new Thickness(10, 6, 0, 0));
        sessionCell.TextTrimming = TextTrimming.CharacterEllipsis;
        row.Children.Add(sessionCell);

        // The extra right margin keeps right-aligned numbers off the next column's edge.
        var tokenCell = CreateRowCell("TokenText", 3, new Thickness(10, 6, 10, 0));
        tokenCell.HorizontalAlignment = HorizontalAlignment.Right;
        tokenCell.FontFamily = new FontFamily(MonospaceFontFamily);
        row.Children.Add(tokenCell);

        var cacheHitCell = CreateRowCell("CacheHitText", 4, new Thickness(10, 6, 10, 0));
        cacheHitCell.HorizontalAlignment = HorizontalAlignment.Right;
        cacheHitCell.FontFamily = new FontFamily(MonospaceFontFamily);
        row.Children.Add(cacheHitCell);

        row.Children.Add(CreateRowCell("StatusText", 5, new Thickness(10, 6, 0, 0)));

        var issueCell = CreateRowCell("IssueText", 6, new Thickness(10, 6, 0, 0));
        issueCell.TextTrimming = TextTrimming.CharacterEllipsis;
        row.Children.Add(issueCell);

        return row;
    }

    private static TextBlock CreateRowCell(string bindingPath, int column, Thickness margin)
    {
        var cell = new TextBlock
        {
            FontSize = 11,
            Foreground = RowForegroundBrush,
            Margin = margin
        };
        // The binding path must name a property on the row's data context; a typo is not caught at
        // compile time.
        cell.Bind(TextBlock.TextProperty, new Binding(bindingPath));
        Grid.SetColumn(cell, column);
        return cell;
    }
}
