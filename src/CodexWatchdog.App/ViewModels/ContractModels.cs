/*
 * Turns repair-suggestion data and per-model token usage into display strings, with fallback text
 * for blank values and tooltip text for token totals and shares.
 */
namespace CodexWatchdog.App.ViewModels;

public sealed record RepairSuggestionSummaryViewModel(
    int SuggestionCount,
    string TopSuggestionTitle,
    string TopActionId)
{
    public static RepairSuggestionSummaryViewModel Empty { get; } = new(0, string.Empty, string.Empty);

    /// <summary>
    /// Zero and negative counts both read "No suggestions"; N0 groups digits by current culture, so
    /// 1200 gives "1,200 suggestions" under en-US.
    /// </summary>
    public string CountText => SuggestionCount switch
    {
        <= 0 => "No suggestions",
        1 => "1 suggestion",
        _ => $"{SuggestionCount:N0} suggestions",
    };

    public string TopSuggestionText => string.IsNullOrWhiteSpace(TopSuggestionTitle)
        ? "No repair suggestion"
        : TopSuggestionTitle;

    public string TopActionText => string.IsNullOrWhiteSpace(TopActionId)
        ? "No action"
        : $"Action: {TopActionId}";
}

public sealed record TokenModelUsageViewModel(
    string ModelText,
    CodexWatchdog.Core.TokenUsage Usage)
{
    public string TooltipLine => $"{ModelText}: {TokenLedgerSummaryViewModel.FormatNumber(Usage.TotalTokens)}";
}

public sealed record TokenModelShareViewModel(
    string ModelText,
    CodexWatchdog.Core.TokenUsage Usage,
    double SharePercent)
{
    /// <summary>
    /// Invariant culture keeps the decimal point fixed; SharePercent is shown unscaled, so 12.345
    /// becomes "12.3%".
    /// </summary>
    public string TooltipPart => $"{ModelText} {SharePercent.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)}%";
}
