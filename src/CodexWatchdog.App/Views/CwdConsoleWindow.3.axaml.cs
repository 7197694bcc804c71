/*
 * Refreshes the console view model once when the window opens and then every two seconds, and
 * renders each problem as a card built entirely in code. PrimeAsync only acts once a
 * ConsoleViewModel is the DataContext, and it drops any failure so the timer keeps running. Each
 * card is a three-row grid. The first row holds the state and identifier next to an age badge, the
 * second holds reason and evidence quality side by side, and the third holds the evidence
 * identifiers. Every text comes from a binding made by CreateText.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CodexWatchdog.App.ViewModels;
using CodexWatchdog.Integrations.BomLight;

namespace CodexWatchdog.App.Views;

public partial class CwdConsoleWindow : Window
{
    private const string MonoFont = "Cascadia Mono, Consolas";

    /// <summary>
    /// One shared template serves every item and builds a fresh card per item; it accepts any item
    /// type, so a missing property just leaves its text empty.
    /// </summary>
    internal static IDataTemplate ProblemTemplate { get; } =
        new FuncDataTemplate<object>((_, _) => BuildProblemCard());

    public CwdConsoleWindow()
    {
        InitializeComponent();
        // The first refresh starts at once instead of waiting for the first tick.
        _ = PrimeAsync();

        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        // Each tick starts a refresh without waiting for the previous one to finish.
        timer.Tick += (_, _) => _ = PrimeAsync();
        timer.Start();
        Closed += (_, _) => timer.Stop();
    }

    private async Task PrimeAsync()
    {
        // Checked on every call, so a view model assigned after construction is used by the next
        // tick.
        if (DataContext is not ConsoleViewModel viewModel)
        {
            return;
        }

        // A failed refresh is dropped here and the next tick tries again.
        try
        {
            await viewModel.PrimeAsync();
        }
        catch
        {
        }
    }

    private static Control BuildProblemCard()
    {
        var header = new StackPanel { Spacing = 3 };
        var state = CreateText("StateText", 16, "#17252A");
        state.FontWeight = FontWeight.Bold;
        header.Children.Add(state);
        var problemId = CreateText("ProblemId", 11, "#516168");
        problemId.FontFamily = new FontFamily(MonoFont);
        header.Children.Add(problemId);

        var age = new Border
        {
            Background = Brush.Parse("#EEF2F4"),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(9, 5, 9, 5),
            VerticalAlignment = VerticalAlignment.Top,
            Child = CreateText("EvidenceAgeText", 10, "#536269")
        };
        // Column 1 is Auto width, so the badge keeps its own size and the header fills the rest.
        Grid.SetColumn(age, 1);

        var reason = new StackPanel { Spacing = 3 };
        // Label bindings climb to the window's view model because the card's own DataContext is
        // the problem item.
        reason.Children.Add(CreateText("$parent[Window].DataContext.ReasonLabelText", 10, "#7B888E"));
        var reasonCode = CreateText("ReasonCode", 11, "#293A40");
        reasonCode.TextWrapping = TextWrapping.Wrap;
        reasonCode.FontFamily = new FontFamily(MonoFont);
        reason.Children.Add(reasonCode);

        var quality = new StackPanel { Spacing = 3 };
        Grid.SetColumn(quality, 1);
        quality.Children.Add(CreateText("$parent[Window].DataContext.EvidenceQualityLabelText", 10, "#7B888E"));
        quality.Children.Add(CreateText("EvidenceQualityText", 11, "#293A40"));
        var qualityDetail = CreateText("EvidenceQualityDetail", 10, "#6A787E");
        qualityDetail.TextWrapping = TextWrapping.Wrap;
        quality.Children.Add(qualityDetail);

        var details = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*"),
            ColumnSpacing = 20
        };
        Grid.SetRow(details, 1);
        Grid.SetColumnSpan(details, 2);
        details.Children.Add(reason);
        details.Children.Add(quality);

        var evidence = new StackPanel { Spacing = 3 };
        Grid.SetRow(evidence, 2);
        Grid.SetColumnSpan(evidence, 2);
        evidence.Children.Add(CreateText("$parent[Window].DataContext.EvidenceIdsLabelText", 10, "#7B888E"));
        var evidenceIds = CreateText("EvidenceIdsText", 10, "#536269");
        evidenceIds.FontFamily = new FontFamily(MonoFont);
        evidenceIds.TextWrapping = TextWrapping.Wrap;
        evidence.Children.Add(evidenceIds);

        var layout = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto"),
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            RowSpacing = 10,
            ColumnSpacing = 16
        };
        layout.Children.Add(header);
        layout.Children.Add(age);
        layout.Children.Add(details);
        layout.Children.Add(evidence);

        var card = new Border
        {
            Margin = new Thickness(0, 0, 0, 12),
            Child = layout
        };
        // The card's look comes from styles matching the sectionBand class.
        card.Classes.Add("sectionBand");
        return card;
    }

    private static TextBlock CreateText(string path, double fontSize, string foreground)
    {
        // The indexer with the ! operator attaches the binding to the Text property.
        return new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding(path),
            FontSize = fontSize,
            Foreground = Brush.Parse(foreground)
        };
    }
}
