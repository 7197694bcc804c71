/*
 * Builds the data for a token-usage performance board from session, token-event and
 * snapshot-history ledgers over a chosen time window. Build first resolves the window with
 * ResolveWindow and then filters events by time and surface. From that one filtered, time-ordered
 * event array it derives the usage totals, the trend buckets, the per-model shares and the latest
 * event rows. Every time test goes through IsInWindow, and session lookups share one
 * case-insensitive index, so model labels match across shares and rows.
 */
using System.Globalization;
using CodexWatchdog.Core;

namespace CodexWatchdog.App.ViewModels;

public static class PerformanceBoardDataBuilder
{
    public static PerformanceBoardData Build(
        IReadOnlyList<SessionLedgerEntry> sessions,
        IReadOnlyList<TokenLedgerEntry> tokenEvents,
        IReadOnlyList<SnapshotHistoryEntry> historyEntries,
        PerformanceBoardRange range,
        DateTimeOffset now,
        TimeZoneInfo timeZone,
        DateTimeOffset? customStart = null,
        DateTimeOffset? customEndExclusive = null,
        PerformanceBoardSurfaceFilter surfaceFilter = PerformanceBoardSurfaceFilter.Total)
    {
        // The window is resolved once here, and everything below filters against it, including
        // each trend bucket that subdivides it.
        var (windowStart, windowEndExclusive) = ResolveWindow(range, now, timeZone, customStart, customEndExclusive);
        // Events with no ObservedAt are dropped here, so later code can use GetValueOrDefault on
        // ObservedAt without meeting null. Sorting ascending puts the trend buckets in time order.
        var events = tokenEvents
            .Where(entry => entry.ObservedAt is { } observedAt && IsInWindow(observedAt, windowStart, windowEndExclusive, timeZone))
            .Where(entry => MatchesSurface(entry.Surface, surfaceFilter))
            .OrderBy(entry => entry.ObservedAt)
            .ToArray();
        // Sorted ascending so that LastOrDefault below yields the most recent snapshot in the
        // window.
        var historyInWindow = historyEntries
            .Where(entry => IsInWindow(entry.CreatedAt, windowStart, windowEndExclusive, timeZone))
            .OrderBy(entry => entry.CreatedAt)
            .ToArray();
        var usage = SumUsage(events);
        // ToDictionary throws if two sessions share an ID that differs only by letter case,
        // because the comparer treats those IDs as duplicate keys.
        var sessionIndex = sessions.ToDictionary(session => session.SessionId, session => session, StringComparer.OrdinalIgnoreCase);

        // StatusText takes the latest snapshot's status. If there is no snapshot, or its status is
        // null, it reports NO_SNAPSHOT when events exist and NO_DATA otherwise. AnomalyCount
        // counts every snapshot whose status is not OK, ignoring case.
        return new PerformanceBoardData(
            range,
            windowStart,
            windowEndExclusive,
            usage,
            events.Length,
            BuildTrendPoints(range, events, windowStart, windowEndExclusive, timeZone),
            BuildModelShares(events, sessionIndex),
            BuildEventRows(events, sessionIndex, timeZone))
        {
            StatusText = historyInWindow.LastOrDefault()?.OverallStatus ?? (events.Length > 0 ? "NO_SNAPSHOT" : "NO_DATA"),
            SnapshotCount = historyInWindow.Length,
            TaskCount = events.Select(entry => entry.SessionId).Distinct(StringComparer.OrdinalIgnoreCase).Count(),
            AnomalyCount = historyInWindow.Count(entry => !IsStatus(entry, "OK")),
            SurfaceFilter = surfaceFilter
        };
    }

    /// <summary>
    /// Total, and any filter value not listed below, lets every surface through.
    /// </summary>
    private static bool MatchesSurface(ChatGptDesktopActivitySurface surface, PerformanceBoardSurfaceFilter filter)
    {
        return filter switch
        {
            PerformanceBoardSurfaceFilter.Codex => surface == ChatGptDesktopActivitySurface.Codex,
            PerformanceBoardSurfaceFilter.Chat => surface == ChatGptDesktopActivitySurface.Chat,
            PerformanceBoardSurfaceFilter.Work => surface == ChatGptDesktopActivitySurface.Work,
            PerformanceBoardSurfaceFilter.Unknown => surface == ChatGptDesktopActivitySurface.Unknown,
            _ => true
        };
    }

    private static IReadOnlyList<PerformanceBoardTrendPoint> BuildTrendPoints(
        PerformanceBoardRange range,
        IReadOnlyList<TokenLedgerEntry> events,
        DateTimeOffset windowStart,
        DateTimeOffset windowEndExclusive,
        TimeZoneInfo timeZone)
    {
        // Today gets 24 hourly buckets and NaturalWeek gets 7 daily ones. Last30Days gets 30 daily
        // buckets starting from a start time that is not aligned to midnight. Month and Custom use
        // BuildDailyStarts, capped at 62.
        var starts = range switch
        {
            PerformanceBoardRange.Today => Enumerable.Range(0, 24).Select(offset => windowStart.AddHours(offset)).ToArray(),
            PerformanceBoardRange.NaturalWeek => Enumerable.Range(0, 7).Select(offset => windowStart.AddDays(offset)).ToArray(),
            PerformanceBoardRange.NaturalMonth => BuildDailyStarts(windowStart, windowEndExclusive),
            PerformanceBoardRange.Last30Days => Enumerable.Range(0, 30).Select(offset => windowStart.AddDays(offset)).ToArray(),
            _ => BuildDailyStarts(windowStart, windowEndExclusive)
        };
        var points = new List<PerformanceBoardTrendPoint>(starts.Length);
        for (var index = 0; index < starts.Length; index++)
        {
            var start = starts[index];
            // The last bucket always ends at the window end, so it absorbs any remainder. For
            // example, a 90-day custom window gets 62 daily starts, and the last bucket then spans
            // the final 29 days.
            var end = index + 1 < starts.Length ? starts[index + 1] : windowEndExclusive;
            if (end > windowEndExclusive)
                end = windowEndExclusive;

            // Each bucket rescans the whole event array, so the cost grows with buckets times
            // events.
            var bucket = events.Where(entry => entry.ObservedAt is { } observedAt && IsInWindow(observedAt, start, end, timeZone)).ToArray();
            points.Add(new PerformanceBoardTrendPoint(
                FormatBucketLabel(range, start, index),
                start,
                end,
                SumUsage(bucket),
                bucket.Length));
        }

        return points;
    }

    private static IReadOnlyList<PerformanceBoardModelShare> BuildModelShares(
        IReadOnlyList<TokenLedgerEntry> events,
        IReadOnlyDictionary<string, SessionLedgerEntry> sessionIndex)
    {
        // With zero or negative total tokens no percentage can be computed, so no shares are
        // returned.
        var total = events.Sum(entry => entry.DeltaUsage.TotalTokens);
        if (total <= 0)
            return Array.Empty<PerformanceBoardModelShare>();

        var grouped = events
            .GroupBy(entry => ResolveModelText(entry.SessionId, sessionIndex), StringComparer.OrdinalIgnoreCase)
            .Select(group => new PerformanceBoardModelShare(
                group.Key,
                SumUsage(group),
                group.Sum(entry => entry.DeltaUsage.TotalTokens) / (double)total * 100d))
            .OrderByDescending(row => row.Usage.TotalTokens)
            .ThenBy(row => row.ModelText, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        var visible = new List<PerformanceBoardModelShare>();
        var other = TokenUsage.Zero;
        foreach (var row in grouped)
        {
            // Keeps a row whose share is at least 1% of the total, using integer math. With a
            // total of 1000, 10 tokens is kept (1000 >= 1000) while 9 tokens goes to Other.
            if (row.Usage.TotalTokens * 100 >= total)
            {
                visible.Add(row);
            }
            else
            {
                other = TokenUsage.Add(other, row.Usage);
            }
        }

        // Other is appended after the sorted rows, so it is always last, and it appears only when
        // some group fell below 1%.
        if (other.TotalTokens > 0)
            visible.Add(new PerformanceBoardModelShare("Other", other, other.TotalTokens / (double)total * 100d));

        return visible;
    }

    private static IReadOnlyList<PerformanceBoardEventRow> BuildEventRows(
        IReadOnlyList<TokenLedgerEntry> events,
        IReadOnlyDictionary<string, SessionLedgerEntry> sessionIndex,
        TimeZoneInfo timeZone)
    {
        // Shows at most the 8 newest events, newest first, with times in the board's time zone.
        return events
            .OrderByDescending(entry => entry.ObservedAt)
            .Take(8)
            .Select(entry =>
            {
                var localTime = TimeZoneInfo.ConvertTime(entry.ObservedAt.GetValueOrDefault(), timeZone);
                var usage = entry.DeltaUsage;
                return new PerformanceBoardEventRow(
                    localTime.ToString("HH:mm", CultureInfo.InvariantCulture),
                    ResolveModelText(entry.SessionId, sessionIndex),
                    ShortSession(entry.SessionId),
                    TokenLedgerSummaryViewModel.FormatCompact(usage.TotalTokens),
                    FormatPercent(usage.InputTokens <= 0 ? 0 : usage.CachedInputTokens / (double)usage.InputTokens),
                    "Observed",
                    "-",
                    usage.TotalTokens);
            })
            .ToArray();
    }

    /// <summary>
    /// A session ID missing from the index yields "Unknown". Otherwise the label joins the trimmed
    /// model and provider as "model / provider", or uses whichever one is present. For example,
    /// model " x " with a blank provider gives "x".
    /// </summary>
    private static string ResolveModelText(string sessionId, IReadOnlyDictionary<string, SessionLedgerEntry> sessionIndex)
    {
        if (!sessionIndex.TryGetValue(sessionId, out var session))
            return "Unknown";

        var model = string.IsNullOrWhiteSpace(session.Model) ? "" : session.Model.Trim();
        var provider = string.IsNullOrWhiteSpace(session.ModelProvider) ? "" : session.ModelProvider.Trim();
        return model.Length > 0 && provider.Length > 0
            ? model + " / " + provider
            : model.Length > 0 ? model : provider.Length > 0 ? provider : "Unknown";
    }

    /// <summary>
    /// An empty sequence sums to TokenUsage.Zero.
    /// </summary>
    private static TokenUsage SumUsage(IEnumerable<TokenLedgerEntry> entries)
    {
        return entries
            .Select(entry => entry.DeltaUsage)
            .Aggregate(TokenUsage.Zero, TokenUsage.Add);
    }

    /// <summary>
    /// Adds one start per day until the window end, stopping at 62. An empty or inverted window
    /// still yields its start, so there is always at least one bucket.
    /// </summary>
    private static DateTimeOffset[] BuildDailyStarts(DateTimeOffset start, DateTimeOffset endExclusive)
    {
        var starts = new List<DateTimeOffset>();
        for (var day = start; day < endExclusive; day = day.AddDays(1))
        {
            starts.Add(day);
            if (starts.Count >= 62)
                break;
        }

        return starts.Count == 0 ? new[] { start } : starts.ToArray();
    }

    /// <summary>
    /// AbbreviatedDayNames begins with Sunday, so (1 + index) % 7 maps index 0 to Monday and index
    /// 6 to Sunday, matching the Monday-based week.
    /// </summary>
    private static string FormatBucketLabel(PerformanceBoardRange range, DateTimeOffset start, int index)
    {
        return range switch
        {
            PerformanceBoardRange.Today => start.ToString("HH", CultureInfo.InvariantCulture),
            PerformanceBoardRange.NaturalWeek => CultureInfo.InvariantCulture.DateTimeFormat.AbbreviatedDayNames[(1 + index) % 7],
            _ => start.ToString("MM-dd", CultureInfo.InvariantCulture)
        };
    }

    private static (DateTimeOffset Start, DateTimeOffset EndExclusive) ResolveWindow(
        PerformanceBoardRange range,
        DateTimeOffset now,
        TimeZoneInfo timeZone,
        DateTimeOffset? customStart,
        DateTimeOffset? customEndExclusive)
    {
        // The calendar date comes from the clock time in the target zone, not from UTC.
        var localNow = TimeZoneInfo.ConvertTime(now, timeZone);
        var localDate = DateOnly.FromDateTime(localNow.DateTime);
        return range switch
        {
            PerformanceBoardRange.Today => NaturalDay(localDate, timeZone),
            PerformanceBoardRange.NaturalWeek => NaturalWeek(localDate, timeZone),
            PerformanceBoardRange.NaturalMonth => NaturalMonth(localDate, timeZone),
            PerformanceBoardRange.Last30Days => (localNow.AddDays(-30), localNow),
            PerformanceBoardRange.Custom => ResolveCustomWindow(customStart, customEndExclusive, localNow),
            _ => NaturalDay(localDate, timeZone)
        };
    }

    private static (DateTimeOffset Start, DateTimeOffset EndExclusive) ResolveCustomWindow(
        DateTimeOffset? customStart,
        DateTimeOffset? customEndExclusive,
        DateTimeOffset localNow)
    {
        // A missing end defaults to now, and a missing start defaults to 7 days before the end. A
        // start at or after the end becomes one day before the end; for example, equal bounds give
        // a 24-hour window.
        var end = customEndExclusive ?? localNow;
        var start = customStart ?? end.AddDays(-7);
        if (start >= end)
            start = end.AddDays(-1);

        return (start, end);
    }

    private static (DateTimeOffset Start, DateTimeOffset EndExclusive) NaturalDay(DateOnly date, TimeZoneInfo timeZone)
    {
        return (AtStartOfDay(date, timeZone), AtStartOfDay(date.AddDays(1), timeZone));
    }

    private static (DateTimeOffset Start, DateTimeOffset EndExclusive) NaturalWeek(DateOnly date, TimeZoneInfo timeZone)
    {
        // Moves back to Monday. For example, a Sunday goes back 6 days and a Wednesday goes back
        // 2.
        var start = date.AddDays(-DaysSinceMonday(date.DayOfWeek));
        return (AtStartOfDay(start, timeZone), AtStartOfDay(start.AddDays(7), timeZone));
    }

    private static (DateTimeOffset Start, DateTimeOffset EndExclusive) NaturalMonth(DateOnly date, TimeZoneInfo timeZone)
    {
        var start = new DateOnly(date.Year, date.Month, 1);
        // Runs from the 1st of the month to the 1st of the next month, so December rolls over into
        // January of the next year.
        return (AtStartOfDay(start, timeZone), AtStartOfDay(start.AddMonths(1), timeZone));
    }

    private static bool IsInWindow(DateTimeOffset timestamp, DateTimeOffset start, DateTimeOffset endExclusive, TimeZoneInfo timeZone)
    {
        // MinValue counts as a missing timestamp and is never in any window.
        if (timestamp == DateTimeOffset.MinValue)
            return false;

        var local = TimeZoneInfo.ConvertTime(timestamp, timeZone);
        // DateTimeOffset comparison uses the UTC instant, so the time-zone conversion does not
        // change which window a timestamp falls into.
        return local >= start && local < endExclusive;
    }

    private static DateTimeOffset AtStartOfDay(DateOnly date, TimeZoneInfo timeZone)
    {
        // Local midnight gets the zone's offset for that date, so on a day when daylight saving
        // time changes, the day's start and end offsets can differ.
        var typed = date.ToDateTime(TimeOnly.MinValue, DateTimeKind.Unspecified);
        return new DateTimeOffset(typed, timeZone.GetUtcOffset(typed));
    }

    private static int DaysSinceMonday(DayOfWeek dayOfWeek)
    {
        // Maps Sunday (0) to 6, Monday (1) to 0 and Saturday (6) to 5.
        return (((int)dayOfWeek) + 6) % 7;
    }

    private static bool IsStatus(SnapshotHistoryEntry entry, string status)
    {
        return string.Equals(entry.OverallStatus, status, StringComparison.OrdinalIgnoreCase);
    }

    private static string FormatPercent(double value)
    {
        // Zero or negative values print as "0%". Other values print with one decimal, so 0.125
        // becomes "12.5%".
        return value <= 0 ? "0%" : (value * 100).ToString("0.0", CultureInfo.InvariantCulture) + "%";
    }

    private static string ShortSession(string sessionId)
    {
        // IDs of up to 28 characters stay as they are. Longer IDs keep their first 12 and last 8
        // characters around "...", for a total of 23 characters.
        if (sessionId.Length <= 28)
            return sessionId;
        return sessionId[..12] + "..." + sessionId[^8..];
    }
}
