/*
 * How the latest snapshot differs from the one before it and from the recent history window:
 * token, project and repair-suggestion deltas, and the one trend alert they raise, if any.
 */
using System;

namespace CodexWatchdog.App.ViewModels;

public sealed record TrendDeltaSummaryViewModel(
    bool HasPrevious,
    long TokenDelta,
    int ProjectSourceFileDelta,
    int RepairSuggestionCount,
    int RepairSuggestionDelta,
    int WindowSnapshotCount,
    long AverageTokenBurn,
    int WindowSourceFileDelta,
    int RepairSuggestionSnapshotCount)
{
    private const long TokenPaceAlertFloor = 50_000;
    private const int PersistentSuggestionSnapshots = 3;

    public static TrendDeltaSummaryViewModel Empty { get; } = new(false, 0, 0, 0, 0, 0, 0, 0, 0);

    public string TokenDeltaText => HasPrevious ? FormatSigned(TokenDelta) + " tokens" : "No baseline";
    public string TokenPaceText => $"{FormatSigned(AverageTokenBurn)} tokens/snapshot over {WindowSnapshotCount} snapshots";
    public string ProjectDriftText => $"{FormatSigned(WindowSourceFileDelta)} source files over {WindowSnapshotCount} snapshots";
    public string SuggestionPersistenceDetailText => $"seen {RepairSuggestionSnapshotCount}/{WindowSnapshotCount} snapshots";

    /// <summary>
    /// A suggestion still open in three or more snapshots comes first; then a last step that burns
    /// well above the window's average; then a project that keeps growing. No baseline, no alert.
    /// </summary>
    public string AlertTitleText
    {
        get
        {
            if (!HasPrevious)
            {
                return "";
            }

            if (RepairSuggestionCount > 0 && RepairSuggestionSnapshotCount >= PersistentSuggestionSnapshots)
            {
                return "Repair suggestion persists";
            }

            if (TokenDelta >= TokenPaceAlertFloor && TokenDelta > AverageTokenBurn * 3 / 2)
            {
                return "Token pace rising";
            }

            return ProjectSourceFileDelta > 0 && WindowSourceFileDelta > 0 ? "Project pressure rising" : "";
        }
    }

    public string AlertDetailText => AlertTitleText switch
    {
        "Repair suggestion persists" => $"{RepairSuggestionCount} repair suggestion(s) open, {SuggestionPersistenceDetailText}.",
        "Token pace rising" => $"Last snapshot used {FormatSigned(TokenDelta)} tokens; average {TokenPaceText}.",
        "Project pressure rising" => $"Project grew {ProjectDriftText}.",
        _ => ""
    };

    private static string FormatSigned(long value)
        => (value > 0 ? "+" : value < 0 ? "-" : "") + TokenLedgerSummaryViewModel.FormatCompact(Math.Abs(value));
}
