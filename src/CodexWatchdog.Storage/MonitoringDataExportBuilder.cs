/*
 * Builds a read-only summary of stored snapshot history for one day, week or month window,
 * computed in a caller-chosen time zone. Build works out the window, keeps the entries inside it
 * in creation order, and counts statuses and findings over them. Project and repair fields come
 * from the newest entry, and the session fields from the entry with the largest session token
 * count. Token totals come from CalculateWindowTokenUsage, which subtracts consecutive cumulative
 * counters. It starts from the last usable entry before the window when one exists, and falls back
 * to Unknown or Conflict when the counters cannot be trusted.
 */
using CodexWatchdog.Core;

namespace CodexWatchdog.Storage;

/// <summary>
/// 把数据中心本地历史快照转换为监控文档可消费的生命周期口径汇总。
/// 该类型只读取历史快照，不触发 Collector、探针、控制流程或写回。
/// </summary>
public static class MonitoringDataExportBuilder
{
    /// <summary>
    /// Parsing ignores case. Numeric text also parses even when no member has that value, and such
    /// a value takes the default branches in ResolveWindow, which give a one-day window.
    /// </summary>
    public static bool TryParsePeriod(string? value, out MonitoringDataPeriod period)
        => Enum.TryParse(value, true, out period);

    /// <summary>返回当前设备默认本地时区。</summary>
    public static TimeZoneInfo ResolveDeviceLocalTimeZone() => TimeZoneInfo.Local;

    /// <summary>显式发布端预览使用的上海时区；稳定已知 ID 不可用时用固定 UTC+8 兜底。</summary>
    public static TimeZoneInfo ResolveShanghaiTimeZone()
    {
        // Tries the Windows ID first and then the IANA ID, so the first one the host knows wins. A
        // lookup failure for one ID is swallowed so the next ID can be tried.
        foreach (var id in new[] { "China Standard Time", "Asia/Shanghai" })
            try { return TimeZoneInfo.FindSystemTimeZoneById(id); }
            catch (TimeZoneNotFoundException) { }
            catch (InvalidTimeZoneException) { }
        // A fixed +8 offset with no daylight-saving rules, used only when neither system zone
        // could be found.
        return TimeZoneInfo.CreateCustomTimeZone("Asia/Shanghai", TimeSpan.FromHours(8), "Asia/Shanghai", "Asia/Shanghai");
    }

    /// <summary>
    /// All periods use local midnight boundaries in the given zone. The full entry list is kept for
    /// the token baseline, while every count and latest value uses only the in-window entries.
    /// </summary>
    public static MonitoringDataExportSummary Build(
        IReadOnlyList<SnapshotHistoryEntry> entries,
        MonitoringDataPeriod period,
        DateTimeOffset now,
        TimeZoneInfo timeZone)
    {
        // Start is inclusive and end is exclusive, so an entry made exactly at the next midnight
        // belongs to the next window.
        var (windowStart, windowEndExclusive) = ResolveWindow(period, now, timeZone);
        var ordered = entries
            .Where(entry => IsInWindow(entry, windowStart, windowEndExclusive, timeZone))
            .OrderBy(entry => entry.CreatedAt)
            .ToArray();
        // The newest in-window entry, or null when the window is empty, in which case every
        // Latest* and TopRepair* field falls back to "", 0 or false.
        var latest = ordered.LastOrDefault();
        // 按爆发规模选择代表会话；同规模时保留较早的记录。
        var peak = ordered.OrderByDescending(entry => entry.TopTokenSessionTokens).FirstOrDefault();
        // Receives all entries, not just the window, so that a snapshot from before windowStart
        // can serve as the starting high-water mark.
        var tokenUsage = CalculateWindowTokenUsage(entries, ordered, windowStart, timeZone);
        // The four named status counts plus UnknownStatusCount always add up to the in-window
        // entry count, because anything that matches none of the four, including null, is counted
        // as unknown. TargetIds drops blank IDs and keeps the first spelling of each
        // case-insensitive duplicate.
        return new MonitoringDataExportSummary(period, windowStart, windowEndExclusive, timeZone.Id, ordered.Length)
        {
            LatestSnapshotId = latest?.SnapshotId ?? "",
            LatestSnapshotAt = latest?.CreatedAt,
            OkCount = CountStatus(ordered, "OK"),
            WarnCount = CountStatus(ordered, "WARN"),
            DegradedCount = CountStatus(ordered, "DEGRADED"),
            CriticalCount = CountStatus(ordered, "CRITICAL"),
            UnknownStatusCount = ordered.Count(entry => !IsStatus(entry, "OK") && !IsStatus(entry, "WARN") && !IsStatus(entry, "DEGRADED") && !IsStatus(entry, "CRITICAL")),
            TotalFindingCount = ordered.Sum(entry => entry.FindingCount),
            MaxFindingCount = ordered.Length == 0 ? 0 : ordered.Max(entry => entry.FindingCount),
            MaxCollectorCount = ordered.Length == 0 ? 0 : ordered.Max(entry => entry.CollectorCount),
            InputTokens = tokenUsage.Usage?.InputTokens ?? 0,
            CachedInputTokens = tokenUsage.Usage?.CachedInputTokens ?? 0,
            OutputTokens = tokenUsage.Usage?.OutputTokens ?? 0,
            ReasoningOutputTokens = tokenUsage.Usage?.ReasoningOutputTokens ?? 0,
            TotalTokens = tokenUsage.Usage?.TotalTokens ?? 0,
            TokenUsageAvailable = tokenUsage.Available,
            TokenVerificationState = tokenUsage.VerificationState,
            ModelUsages = tokenUsage.ModelUsages,
            CacheHitRate = tokenUsage.CacheHitRate,
            TopTokenSessionId = peak?.TopTokenSessionId ?? "",
            TopTokenSessionTokens = peak?.TopTokenSessionTokens ?? 0,
            LatestProjectExists = latest?.ProjectExists ?? false,
            LatestProjectFileCount = latest?.ProjectFileCount ?? 0,
            LatestProjectSourceFileCount = latest?.ProjectSourceFileCount ?? 0,
            LatestProjectSourceBytes = latest?.ProjectSourceBytes ?? 0,
            LatestProjectHasContextMap = latest?.ProjectHasContextMap ?? false,
            LatestProjectHasFreshContextMap = latest?.ProjectHasFreshContextMap ?? false,
            LatestCodeGraphAvailable = latest?.ProjectCodeGraphAvailable ?? false,
            LatestCodeGraphHasIndex = latest?.ProjectCodeGraphHasIndex ?? false,
            LatestProjectHeavyDirectoryCount = latest?.ProjectHeavyDirectoryCount ?? 0,
            TotalRepairSuggestionCount = ordered.Sum(entry => entry.RepairSuggestionCount),
            TopRepairSuggestionId = latest?.TopRepairSuggestionId ?? "",
            TopRepairSuggestionTitle = latest?.TopRepairSuggestionTitle ?? "",
            TopRepairSuggestionActionId = latest?.TopRepairSuggestionActionId ?? "",
            TargetIds = ordered.Select(entry => entry.TargetId).Where(targetId => !string.IsNullOrWhiteSpace(targetId)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray()
        };
    }

    /// <summary>
    /// Example: the baseline before the window has a total of 1000, and the window entries have
    /// 1300 and 1800, so the result is 300 + 500 = 800. With no baseline, those same two entries
    /// give only 500, and the state stays Insufficient.
    /// </summary>
    private static WindowTokenUsage CalculateWindowTokenUsage(
        IReadOnlyList<SnapshotHistoryEntry> allEntries,
        IReadOnlyList<SnapshotHistoryEntry> windowEntries,
        DateTimeOffset windowStart,
        TimeZoneInfo timeZone)
    {
        // Entries without token data are skipped entirely, so the differences bridge across them
        // to the next usable entry.
        var orderedWindow = windowEntries.Where(entry => entry.TokenUsageAvailable).OrderBy(entry => entry.CreatedAt).ToArray();
        if (orderedWindow.Length == 0) return WindowTokenUsage.Unknown;

        // 累计 token_count 只能用前一个可用高水位相减。最近一次窗口前证据
        // 可跨越边界作为起点；没有时以窗口内第一条记录为起点。
        var previous = allEntries
            .Where(entry => entry.TokenUsageAvailable && TimeZoneInfo.ConvertTime(entry.CreatedAt, timeZone) < windowStart)
            .OrderBy(entry => entry.CreatedAt)
            .LastOrDefault();
        // The state starts as Insufficient when no baseline exists, and CombineVerificationStates
        // can never raise it back to Verified.
        var deltaStartIndex = 0;
        var verificationState = previous is null ? CrossSourceVerificationState.Insufficient : NormalizeAvailableState(previous.TokenVerificationState);
        if (previous is null)
        {
            // A single in-window entry with no baseline has nothing to subtract from, so no usage
            // can be derived.
            if (orderedWindow.Length < 2) return WindowTokenUsage.Unknown;
            previous = orderedWindow[0];
            deltaStartIndex = 1;
        }

        // A conflicting baseline makes every difference taken from it untrustworthy, so the whole
        // window is marked Conflict.
        if (previous.TokenVerificationState == CrossSourceVerificationState.Conflict)
            return WindowTokenUsage.Conflict;

        var total = TokenUsage.Zero;
        var modelTotals = new Dictionary<string, TokenUsage>(StringComparer.OrdinalIgnoreCase);
        var modelAvailable = true;
        for (var index = deltaStartIndex; index < orderedWindow.Length; index++)
        {
            var current = orderedWindow[index];
            if (current.TokenVerificationState == CrossSourceVerificationState.Conflict)
                return WindowTokenUsage.Conflict;

            var currentUsage = ToTokenUsage(current);
            var previousUsage = ToTokenUsage(previous);
            // A drop in any counter (for example, a reset) means the cumulative series is broken,
            // so the window reports Conflict instead of a negative or understated usage.
            if (HasCounterRegression(currentUsage, previousUsage))
                return WindowTokenUsage.Conflict;

            total = TokenUsage.Add(total, Subtract(currentUsage, previousUsage));
            verificationState = CombineVerificationStates(verificationState, NormalizeAvailableState(current.TokenVerificationState));
            // A per-model failure does not stop the loop. Totals keep accumulating, and only the
            // per-model breakdown is discarded later.
            if (!TryAddModelDelta(modelTotals, previous.TokenModelUsages, current.TokenModelUsages))
                modelAvailable = false;
            previous = current;
        }

        // 分模型结果只有在全部记录都可拆分、且合计与全期总账一致时才保留，
        // 否则整体丢弃分模型结果。
        var modelUsages = (modelAvailable
            ? modelTotals
                .Select(item => new TokenModelUsage(item.Key.Length == 0 ? null : item.Key, item.Value))
                .OrderByDescending(item => item.Usage.TotalTokens)
                .ThenBy(item => item.Model ?? "", StringComparer.OrdinalIgnoreCase)
                .ToArray()
            : Array.Empty<TokenModelUsage>())
            is var verifiedModelUsages && verifiedModelUsages.Sum(item => item.Usage.TotalTokens) == total.TotalTokens
                ? verifiedModelUsages
                : Array.Empty<TokenModelUsage>();
        // The cache hit rate is cached input divided by input over the window, for example 200 /
        // 800 = 0.25. It is null when the window added no input tokens, which avoids dividing by
        // zero.
        return new WindowTokenUsage(
            true,
            verificationState,
            total,
            modelUsages,
            total.InputTokens > 0 ? (double)total.CachedInputTokens / total.InputTokens : null);
    }

    private static TokenUsage ToTokenUsage(SnapshotHistoryEntry entry)
        => new(
            entry.InputTokens,
            entry.CachedInputTokens,
            entry.OutputTokens,
            entry.ReasoningOutputTokens,
            entry.TotalTokens);

    /// <summary>
    /// Subtracts field by field. Every caller checks HasCounterRegression first, so each difference
    /// is zero or positive.
    /// </summary>
    private static TokenUsage Subtract(TokenUsage current, TokenUsage previous)
        => new(
            current.InputTokens - previous.InputTokens,
            current.CachedInputTokens - previous.CachedInputTokens,
            current.OutputTokens - previous.OutputTokens,
            current.ReasoningOutputTokens - previous.ReasoningOutputTokens,
            current.TotalTokens - previous.TotalTokens);

    /// <summary>
    /// A single field going down is enough, even if every other counter rose.
    /// </summary>
    private static bool HasCounterRegression(TokenUsage current, TokenUsage previous)
        => current.InputTokens < previous.InputTokens ||
           current.CachedInputTokens < previous.CachedInputTokens ||
           current.OutputTokens < previous.OutputTokens ||
           current.ReasoningOutputTokens < previous.ReasoningOutputTokens ||
           current.TotalTokens < previous.TotalTokens;

    /// <summary>
    /// Writes into result as it goes. A false return can leave partial deltas behind, but the
    /// caller then discards the whole breakdown, so those partial values are never reported.
    /// </summary>
    private static bool TryAddModelDelta(
        IDictionary<string, TokenUsage> result,
        IReadOnlyList<TokenModelUsage> previous,
        IReadOnlyList<TokenModelUsage> current)
    {
        // 对缺失（旧格式记录）或为空的冲突（collector 没识别出本期任何 token_count）
        // 都明确降级为“全期总账可用，分模型不可用”。
        if (previous.Count == 0 || current.Count == 0) return false;
        // Both sides are grouped by normalised model name before comparison, so differences in
        // case or surrounding spaces do not split a model.
        var previousByModel = ToModelDictionary(previous);
        var currentByModel = ToModelDictionary(current);
        foreach (var model in previousByModel.Keys.Union(currentByModel.Keys, StringComparer.OrdinalIgnoreCase))
        {
            // 计收断点是最近一个可验证的模型组合高水位。某模型只存在于当前记录时，
            // 这代表本期首次可验证计费，而不是同模型从上一组合继续累计。
            previousByModel.TryGetValue(model, out var previousUsage);
            // A model found only in the previous record gets a zero current usage, so any usage it
            // had counts as a regression and cancels the breakdown.
            currentByModel.TryGetValue(model, out var currentUsage);
            // A model that first appears in the current record is measured from zero, so its whole
            // cumulative value counts as this step's usage.
            previousUsage ??= TokenUsage.Zero;
            currentUsage ??= TokenUsage.Zero;
            if (HasCounterRegression(currentUsage, previousUsage)) return false;
            var delta = Subtract(currentUsage, previousUsage);
            // Adds to any difference already stored for the model, so each model's total covers
            // every step in the window.
            result[model] = result.TryGetValue(model, out var existing) ? TokenUsage.Add(existing, delta) : delta;
        }
        return true;
    }

    /// <summary>
    /// Blank or whitespace names merge under "", which later becomes a null model. Entries whose
    /// names differ only by case or surrounding spaces are summed together.
    /// </summary>
    private static Dictionary<string, TokenUsage> ToModelDictionary(IReadOnlyList<TokenModelUsage> models)
        => models
            .GroupBy(item => string.IsNullOrWhiteSpace(item.Model) ? "" : item.Model.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Select(item => item.Usage).Aggregate(TokenUsage.Zero, TokenUsage.Add), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A record that has token data but no explicit state counts as Insufficient, so a Verified
    /// result needs every record involved to be explicitly Verified.
    /// </summary>
    private static CrossSourceVerificationState NormalizeAvailableState(CrossSourceVerificationState state)
        => state == CrossSourceVerificationState.Unknown ? CrossSourceVerificationState.Insufficient : state;

    /// <summary>
    /// Precedence is Conflict, then Insufficient, then Verified. Verified is returned only when
    /// both sides are Verified, and any other pair falls back to Insufficient.
    /// </summary>
    private static CrossSourceVerificationState CombineVerificationStates(
        CrossSourceVerificationState left,
        CrossSourceVerificationState right)
    {
        if (left == CrossSourceVerificationState.Conflict || right == CrossSourceVerificationState.Conflict)
            return CrossSourceVerificationState.Conflict;
        if (left == CrossSourceVerificationState.Insufficient || right == CrossSourceVerificationState.Insufficient)
            return CrossSourceVerificationState.Insufficient;
        if (left == CrossSourceVerificationState.Verified && right == CrossSourceVerificationState.Verified)
            return CrossSourceVerificationState.Verified;
        return CrossSourceVerificationState.Insufficient;
    }

    private static (DateTimeOffset Start, DateTimeOffset EndExclusive) ResolveWindow(
        MonitoringDataPeriod period,
        DateTimeOffset now,
        TimeZoneInfo timeZone)
    {
        var local = TimeZoneInfo.ConvertTime(now, timeZone);
        // The calendar date is taken from the wall clock in the target zone, not from UTC, so
        // late-evening UTC times can fall on the next local day.
        var today = DateOnly.FromDateTime(local.DateTime);
        var start = period switch
        {
            // 日：设备本地今天 00:00 到明天 00:00。
            MonitoringDataPeriod.Day => today,
            // 周：设备本地周一 00:00 到下周一 00:00。
            MonitoringDataPeriod.Week => today.AddDays(-DaysSinceMonday(today.DayOfWeek)),
            // 月：设备本地当前月 1 日 00:00 到下月 1 日 00:00。
            MonitoringDataPeriod.Month => new DateOnly(today.Year, today.Month, 1),
            _ => today
        };
        var endExclusive = period switch
        {
            MonitoringDataPeriod.Day => start.AddDays(1),
            MonitoringDataPeriod.Week => start.AddDays(7),
            MonitoringDataPeriod.Month => start.AddMonths(1),
            _ => start.AddDays(1)
        };
        // Each boundary date is turned into an instant at that zone's midnight, so a month window
        // can span two different UTC offsets across a daylight-saving change.
        return (AtStartOfDay(start, timeZone), AtStartOfDay(endExclusive, timeZone));
    }

    /// <summary>
    /// DateTimeOffset values compare by instant, so converting to the zone does not change which
    /// entries fall inside the window.
    /// </summary>
    private static bool IsInWindow(SnapshotHistoryEntry entry, DateTimeOffset start, DateTimeOffset endExclusive, TimeZoneInfo timeZone)
    {
        var created = TimeZoneInfo.ConvertTime(entry.CreatedAt, timeZone);
        return created >= start && created < endExclusive;
    }

    /// <summary>
    /// Uses the offset in effect at that local midnight, so boundaries follow the zone's rules for
    /// that particular date.
    /// </summary>
    private static DateTimeOffset AtStartOfDay(DateOnly date, TimeZoneInfo timeZone)
    {
        var local = date.ToDateTime(TimeOnly.MinValue, DateTimeKind.Unspecified);
        return new DateTimeOffset(local, timeZone.GetUtcOffset(local));
    }

    /// <summary>
    /// Maps DayOfWeek, where Sunday is 0, onto a Monday-first count: Monday gives 0, Wednesday (3)
    /// gives 2, and Sunday gives 6.
    /// </summary>
    private static int DaysSinceMonday(DayOfWeek dayOfWeek) => ((int)dayOfWeek + 6) % 7;

    private static int CountStatus(IReadOnlyList<SnapshotHistoryEntry> entries, string status)
        => entries.Count(entry => IsStatus(entry, status));

    /// <summary>
    /// Matching ignores case, and a null status matches none of the named statuses.
    /// </summary>
    private static bool IsStatus(SnapshotHistoryEntry entry, string status)
        => string.Equals(entry.OverallStatus, status, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Usage is null whenever Available is false, and Build then reports zeros for every token
    /// field.
    /// </summary>
    private sealed record WindowTokenUsage(bool Available, CrossSourceVerificationState VerificationState, TokenUsage? Usage, IReadOnlyList<TokenModelUsage> ModelUsages, double? CacheHitRate)
    {
        /// <summary>
        /// Means no usable token data: either no in-window entry had token data, or there was no
        /// baseline and only one such entry.
        /// </summary>
        public static WindowTokenUsage Unknown { get; } = new(false, CrossSourceVerificationState.Unknown, null, Array.Empty<TokenModelUsage>(), null);
        /// <summary>
        /// Means a counter went backwards or a record was flagged as conflicting, so neither totals
        /// nor a per-model breakdown are reported.
        /// </summary>
        public static WindowTokenUsage Conflict { get; } = new(false, CrossSourceVerificationState.Conflict, null, Array.Empty<TokenModelUsage>(), null);
    }
}
