/*
 * Wraps one monitoring-data export summary and turns it into fixed display strings. Each property
 * is computed from the wrapped summary on every read, so the texts always match the record and
 * nothing is cached.
 */
using CodexWatchdog.Core;

namespace CodexWatchdog.App.ViewModels;

public sealed record MonitoringDataSummaryViewModel(MonitoringDataExportSummary Summary)
{
    public MonitoringDataPeriod Period => Summary.Period;

    /// <summary>
    /// Any period value not listed here falls back to the generic label instead of throwing.
    /// </summary>
    public string LabelText => Period switch
    {
        MonitoringDataPeriod.Day => "日数据",
        MonitoringDataPeriod.Week => "周数据",
        MonitoringDataPeriod.Month => "月数据",
        _ => "数据",
    };

    /// <summary>
    /// The second date is the exclusive end bound, so a one-day window shows two consecutive dates.
    /// </summary>
    public string WindowText => $"{Summary.WindowStart:yyyy-MM-dd} - {Summary.WindowEndExclusive:yyyy-MM-dd}";

    /// <summary>
    /// Only a count of exactly 1 gets the singular form, so zero reads "0 scans". N0 adds group
    /// separators, so 1234 shows as "1,234 scans" under an English culture.
    /// </summary>
    public string EntryText => Summary.EntryCount == 1 ? "1 scan" : $"{Summary.EntryCount:N0} scans";

    public string TokenText => $"{Summary.TotalTokens:N0} tokens";

    public string StatusText => $"OK {Summary.OkCount:N0} / WARN {Summary.WarnCount:N0} / CRIT {Summary.CriticalCount:N0}";

    public string FindingText => $"{Summary.TotalFindingCount:N0} findings";

    public string ProjectText => $"{Summary.LatestProjectSourceFileCount:N0} source files";

    public string RepairText => Summary.TotalRepairSuggestionCount > 0
        ? $"{Summary.TotalRepairSuggestionCount:N0} suggestions"
        : "No suggestions";
}
