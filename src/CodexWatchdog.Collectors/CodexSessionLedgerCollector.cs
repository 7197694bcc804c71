/*
 * Builds the token ledger from the sessions folder: every rollout-*.jsonl file is read with the
 * live meter's token_count parser, giving one ledger entry per token_count event and one session
 * entry per file, and the rolling and calendar-period trend is computed from those events.
 */
using System.Text.Json;
using CodexWatchdog.Core;

namespace CodexWatchdog.Collectors;

public sealed class CodexSessionLedgerCollector
{
    /// <summary>
    /// RecentTokenEvents holds the events of this many most recently active sessions.
    /// </summary>
    internal const int DefaultMaxRecentSessions = 20;
    private const int TopTokenSessionCount = 10;

    private readonly string _sessionsPath;

    public CodexSessionLedgerCollector(string sessionsPath)
    {
        _sessionsPath = sessionsPath;
    }

    public Task<CollectorOutput<CodexSessionLedgerEvidence>> CollectAsync(CancellationToken cancellationToken)
    {
        var started = DateTimeOffset.Now;
        var warnings = new List<string>();
        var files = new List<SessionLedgerFile>();
        foreach (var path in EnumerateRolloutFiles(_sessionsPath))
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                files.Add(SessionLedgerFile.Scan(path, null, cancellationToken));
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                warnings.Add($"{Path.GetFileName(path)}: token scan skipped ({exception.GetType().Name})");
            }
        }

        return Task.FromResult(BuildOutput(
            "codex.session_ledger", _sessionsPath, files, warnings, started, DefaultMaxRecentSessions, TimeZoneInfo.Local));
    }

    internal static IEnumerable<string> EnumerateRolloutFiles(string sessionsPath) =>
        Directory.Exists(sessionsPath)
            ? Directory.EnumerateFiles(sessionsPath, "rollout-*.jsonl", SearchOption.AllDirectories)
                .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
            : [];

    internal static CollectorOutput<CodexSessionLedgerEvidence> BuildOutput(
        string collectorId,
        string sessionsPath,
        IReadOnlyList<SessionLedgerFile> files,
        IReadOnlyList<string> warnings,
        DateTimeOffset started,
        int maxRecentSessions,
        TimeZoneInfo timeZone)
    {
        var exists = Directory.Exists(sessionsPath);
        var sessions = files
            .Select(file => file.ToEntry())
            .OrderByDescending(session => session.LastActivityAt)
            .ToArray();
        var events = files
            .SelectMany(file => file.Events)
            .OrderBy(entry => entry.ObservedAt)
            .ToArray();
        var recentSessionIds = sessions
            .Take(maxRecentSessions)
            .Select(session => session.SessionId)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var evidence = new CodexSessionLedgerEvidence(
            sessionsPath,
            exists,
            sessions.Length,
            sessions.Count(session => session.TokenEventCount > 0),
            files.Sum(file => file.Length),
            sessions.Select(session => session.TotalUsage).Aggregate(TokenUsage.Zero, TokenUsage.Add),
            BuildTrend(events, started, timeZone),
            sessions,
            sessions.OrderByDescending(session => session.TotalUsage.TotalTokens).Take(TopTokenSessionCount).ToArray(),
            events.Where(entry => recentSessionIds.Contains(entry.SessionId)).ToArray(),
            warnings)
        {
            TokenEvents = events
        };
        var status = !exists ? CollectorStatus.Missing : warnings.Count > 0 ? CollectorStatus.Partial : CollectorStatus.Ok;
        return new CollectorOutput<CodexSessionLedgerEvidence>(
            new CollectorResult(collectorId, status, started, DateTimeOffset.Now, sessions.Length, warnings),
            evidence);
    }

    /// <summary>
    /// Rolling windows end now; the day, week (from Monday) and month start at local midnight in
    /// the given time zone. Events without a timestamp count only toward the peak. With no event at
    /// all, every period stays Unknown, so a missing count is never shown as zero; otherwise the
    /// ledger is one source family, so the state is Partial.
    /// </summary>
    internal static TokenUsageTrend BuildTrend(IReadOnlyList<TokenLedgerEntry> events, DateTimeOffset now, TimeZoneInfo timeZone)
    {
        if (events.Count == 0)
        {
            return TokenUsageTrend.Empty;
        }

        var timed = events.Where(entry => entry.ObservedAt is not null).ToArray();
        var today = TimeZoneInfo.ConvertTime(now, timeZone).Date;
        var weekStart = today.AddDays(-(((int)today.DayOfWeek + 6) % 7));
        var monthStart = new DateTime(today.Year, today.Month, 1);
        TokenLedgerEntry[] Since(DateTime localStart) =>
            timed.Where(entry => TimeZoneInfo.ConvertTime(entry.ObservedAt!.Value, timeZone).DateTime >= localStart).ToArray();
        var lastHour = timed.Where(entry => entry.ObservedAt >= now.AddHours(-1)).ToArray();
        var last24Hours = timed.Where(entry => entry.ObservedAt >= now.AddHours(-24)).ToArray();
        var day = Since(today);
        var week = Since(weekStart);
        var month = Since(monthStart);
        var peak = events.MaxBy(entry => entry.DeltaUsage.TotalTokens)!;
        return new TokenUsageTrend
        {
            LatestObservedAt = timed.Length == 0 ? null : timed.Max(entry => entry.ObservedAt),
            LastHourEventCount = lastHour.Length,
            LastHourUsage = Sum(lastHour),
            Last24HoursEventCount = last24Hours.Length,
            Last24HoursUsage = Sum(last24Hours),
            CurrentDayEventCount = day.Length,
            CurrentDayUsage = Sum(day),
            CurrentWeekEventCount = week.Length,
            CurrentWeekUsage = Sum(week),
            CurrentMonthEventCount = month.Length,
            CurrentMonthUsage = Sum(month),
            PeakTurnDeltaUsage = peak.DeltaUsage,
            PeakTurnSessionId = peak.SessionId,
            VerificationState = CrossSourceVerificationState.Partial,
            CurrentDay = Period(day),
            CurrentWeek = Period(week),
            CurrentMonth = Period(month)
        };
    }

    private static TokenUsage Sum(IEnumerable<TokenLedgerEntry> entries) =>
        entries.Select(entry => entry.DeltaUsage).Aggregate(TokenUsage.Zero, TokenUsage.Add);

    /// <summary>
    /// Models are grouped by trimmed name ignoring case; a blank model is reported as null.
    /// </summary>
    private static TokenPeriodEvidence Period(IReadOnlyList<TokenLedgerEntry> entries)
    {
        var usage = Sum(entries);
        var models = entries
            .GroupBy(entry => entry.Model?.Trim() ?? "", StringComparer.OrdinalIgnoreCase)
            .Select(group => new TokenModelUsage(group.Key.Length == 0 ? null! : group.Key, Sum(group)))
            .OrderByDescending(model => model.Usage.TotalTokens)
            .ToArray();
        return new TokenPeriodEvidence(
            true,
            CrossSourceVerificationState.Partial,
            usage,
            models,
            usage.InputTokens > 0 ? (double)usage.CachedInputTokens / usage.InputTokens : null);
    }
}

/// <summary>
/// What one rollout file gave: its size and write time when read, where the reading stopped and
/// the parser state there (so an appended file is read on from that point), the session_meta
/// start time and provider, and the token events.
/// </summary>
internal sealed record SessionLedgerFile(
    string Path,
    long Length,
    DateTimeOffset LastWriteTime,
    long Offset,
    TokenUsage? LastTotalUsage,
    int Sequence,
    string? Model,
    DateTimeOffset? StartedAt,
    string? ModelProvider,
    IReadOnlyList<TokenLedgerEntry> Events)
{
    /// <summary>
    /// An unchanged file returns the previous record; a grown one is read on from its offset; a
    /// shorter one, or one with no previous record, is read from the start.
    /// </summary>
    internal static SessionLedgerFile Scan(string path, SessionLedgerFile? previous, CancellationToken cancellationToken)
    {
        var info = new FileInfo(path);
        var lastWrite = new DateTimeOffset(info.LastWriteTimeUtc, TimeSpan.Zero);
        if (previous is not null && previous.Length == info.Length && previous.LastWriteTime == lastWrite)
        {
            return previous;
        }

        var resume = previous is not null && info.Length >= previous.Offset ? previous : null;
        var meta = resume is null ? ReadSessionMeta(path) : new SessionMeta(true, resume.StartedAt, resume.ModelProvider);
        var scan = LiveTokenMeter.ScanFile(
            path,
            resume?.Offset ?? 0,
            resume?.LastTotalUsage,
            resume?.Sequence ?? 0,
            resume?.Model,
            TokenUsageSource.RolloutTotalTokenUsage,
            cancellationToken);
        return new SessionLedgerFile(
            path,
            info.Length,
            lastWrite,
            scan.Offset,
            scan.LastTotalUsage,
            scan.Sequence,
            scan.Model,
            meta.StartedAt,
            meta.ModelProvider,
            resume is null ? scan.Entries : [.. resume.Events, .. scan.Entries]);
    }

    internal SessionLedgerEntry ToEntry()
    {
        var maxTurn = Events.MaxBy(entry => entry.DeltaUsage.TotalTokens);
        return new SessionLedgerEntry(
            LiveTokenMeter.ResolveSessionId(Path),
            Path,
            StartedAt ?? Events.FirstOrDefault(entry => entry.ObservedAt is not null)?.ObservedAt,
            LastWriteTime,
            Length,
            Events.Count,
            LastTotalUsage ?? TokenUsage.Zero,
            maxTurn?.DeltaUsage ?? TokenUsage.Zero,
            Events.Count > 0 ? TokenUsageConfidence.Exact : TokenUsageConfidence.Unknown,
            Model,
            ModelProvider);
    }

    /// <summary>
    /// The session_meta record opens a rollout file; only its first few lines are looked at. The
    /// start time is the payload's timestamp, else the line's.
    /// </summary>
    internal static SessionMeta ReadSessionMeta(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        using var reader = new StreamReader(stream);
        for (var index = 0; index < 5 && reader.ReadLine() is { } line; index++)
        {
            if (!line.Contains("\"session_meta\"", StringComparison.Ordinal))
            {
                continue;
            }

            try
            {
                using var document = JsonDocument.Parse(line);
                var root = document.RootElement;
                if (root.ValueKind != JsonValueKind.Object
                    || !root.TryGetProperty("payload", out var payload)
                    || payload.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                return new SessionMeta(
                    true,
                    ReadTime(payload) ?? ReadTime(root),
                    payload.TryGetProperty("model_provider", out var provider) && provider.ValueKind == JsonValueKind.String
                        ? provider.GetString()
                        : null);
            }
            catch (JsonException)
            {
            }
        }

        return new SessionMeta(false, null, null);
    }

    private static DateTimeOffset? ReadTime(JsonElement element) =>
        element.TryGetProperty("timestamp", out var value)
        && value.ValueKind == JsonValueKind.String
        && DateTimeOffset.TryParse(value.GetString(), out var time)
            ? time
            : null;
}

internal sealed record SessionMeta(bool Found, DateTimeOffset? StartedAt, string? ModelProvider);
