/*
 * Holds the board's time-range, surface and event filters. The first member of each (Today, Total,
 * All) is 0 and is the default.
 */
namespace CodexWatchdog.App.ViewModels
{
    public enum PerformanceBoardRange
    {
        Today,
        NaturalWeek,
        NaturalMonth,
        Last30Days,
        Custom
    }

    public enum PerformanceBoardSurfaceFilter
    {
        Total,
        Codex,
        Chat,
        Work,
        Unknown
    }

    public enum PerformanceBoardEventFilter
    {
        All,
        Heavy,
        Anomaly
    }
}
