/*
 * Assembles the performance board's data and turns parts of it into display rows.
 * LocalPerformanceBoardDataProvider reads session and token ledger evidence from a collector, the
 * latest 720 snapshot history entries and recent action history. It combines them through
 * PerformanceBoardDataBuilder. After each async load it may start two fire-and-forget jobs: a
 * ledger refresh, and a throttled health sample that appends a snapshot entry for later loads to
 * read. Interlocked flags keep each job to one run at a time. The trend and model-share records
 * convert board rows into labels, bar sizes and brushes.
 */
using System.IO;
using System.Text.Json;
using Avalonia.Media;
using CodexWatchdog.Collectors;
using CodexWatchdog.Core;
using CodexWatchdog.Platform;
using CodexWatchdog.Platform.Windows;
using CodexWatchdog.Storage;

namespace CodexWatchdog.App.ViewModels;

public interface IPerformanceBoardDataProvider
{
    PerformanceBoardData LoadCached(PerformanceBoardRange range, PerformanceBoardSurfaceFilter surfaceFilter);
    Task<PerformanceBoardData> LoadAsync(
        PerformanceBoardRange range,
        DateTimeOffset? customStart,
        DateTimeOffset? customEndExclusive,
        PerformanceBoardSurfaceFilter surfaceFilter,
        CancellationToken cancellationToken);
    Task<string> ExportAsync(PerformanceBoardData data, CancellationToken cancellationToken);
}

public interface IPerformanceBoardHealthSampler
{
    Task<SnapshotHistoryEntry?> TrySampleAsync(CancellationToken cancellationToken);
}

public sealed class LocalPerformanceBoardHealthSampler : IPerformanceBoardHealthSampler
{
    private readonly CodexWatchdogPlatformProfile _profile;

    public LocalPerformanceBoardHealthSampler(CodexWatchdogPlatformProfile profile)
    {
        _profile = profile;
    }

    /// <summary>
    /// Runs a "quick" health check against the profile's Codex home and the discovered app-data
    /// path. It turns the snapshot into a history entry whose target id comes from today's local
    /// date, then appends it to the same snapshot history file the data provider reads. The token
    /// only reaches the health check; the append is not cancellable.
    /// </summary>
    public async Task<SnapshotHistoryEntry?> TrySampleAsync(CancellationToken cancellationToken)
    {
        var appData = CodexAppDataDiscovery.Discover(_profile.CodexAppDataCandidates);
        var runner = new HealthCheckRunner(PlatformProcessSnapshotSourceFactory.Create(_profile));
        var result = await runner.RunAsync(
            new HealthCheckOptions("quick", _profile.CodexHomePath, appData.Path, "", _profile),
            cancellationToken).ConfigureAwait(false);
        var entry = SnapshotHistoryEntry.FromSnapshot(
            result.Snapshot,
            result.OverallStatus,
            BomRepairTargetPolicy.BuildTargetId(DateOnly.FromDateTime(DateTime.Now)));
        SnapshotHistoryStore.Append(_profile.SnapshotHistoryPath, entry);
        return entry;
    }
}

public sealed class LocalPerformanceBoardDataProvider : IPerformanceBoardDataProvider
{
    private readonly CodexWatchdogPlatformProfile _profile;
    private readonly TimeZoneInfo _timeZone;
    private readonly IPerformanceBoardHealthSampler _healthSampler;
    private readonly TimeSpan _healthSampleInterval;
    private readonly Func<CancellationToken, Task<CollectorOutput<CodexSessionLedgerEvidence>>> _ledgerCollector;
    private readonly Func<CancellationToken, Task>? _backgroundLedgerRefresh;
    private readonly CachedCodexSessionLedgerCollector? _cachedCollector;
    /// <summary>
    /// Each flag is 0 when idle and 1 while its background job runs, swapped with Interlocked so
    /// overlapping loads start at most one refresh and one sample.
    /// </summary>
    private int _backgroundRefreshInFlight;
    private int _backgroundHealthSampleInFlight;
    /// <summary>
    /// MinValue makes the first eligible load sample at once, since now minus MinValue exceeds any
    /// interval.
    /// </summary>
    private DateTimeOffset _lastHealthSampleAttempt = DateTimeOffset.MinValue;

    public LocalPerformanceBoardDataProvider(
        CodexWatchdogPlatformProfile? profile = null,
        TimeZoneInfo? timeZone = null,
        IPerformanceBoardHealthSampler? healthSampler = null,
        TimeSpan? healthSampleInterval = null,
        Func<CancellationToken, Task<CollectorOutput<CodexSessionLedgerEvidence>>>? ledgerCollector = null,
        Func<CancellationToken, Task>? backgroundLedgerRefresh = null)
    {
        _profile = profile ?? CodexWatchdogPlatformResolver.Resolve();
        _timeZone = timeZone ?? MonitoringDataExportBuilder.ResolveDeviceLocalTimeZone();
        _healthSampler = healthSampler ?? new LocalPerformanceBoardHealthSampler(_profile);
        _healthSampleInterval = healthSampleInterval ?? TimeSpan.FromMinutes(5);
        // The cached collector is built only when no collector is injected, with its token cache
        // file under local application data. With an injected collector and no refresh delegate,
        // no background refresh ever runs.
        if (ledgerCollector is null)
        {
            _cachedCollector = new CachedCodexSessionLedgerCollector(
                _profile.CodexSessionsPath,
                Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "CodexWatchdog",
                    "performance-token-cache.json"));
        }

        // When ledgerCollector is null, the branch above has already set _cachedCollector, so its
        // cached read becomes the load path.
        _ledgerCollector = ledgerCollector ?? _cachedCollector!.CollectCachedAsync;
        _backgroundLedgerRefresh = backgroundLedgerRefresh
            ?? (ledgerCollector is null ? cancellationToken => _cachedCollector!.RefreshAsync(cancellationToken) : null);
    }

    public PerformanceBoardData LoadCached(PerformanceBoardRange range, PerformanceBoardSurfaceFilter surfaceFilter)
    {
        // This blocks the caller until the cached read finishes; the read runs on the thread pool,
        // so a caller on the UI thread does not wait on a continuation queued behind itself. With
        // an injected collector there is no cached collector, so the board is built from empty
        // sessions and token events.
        var evidence = _cachedCollector is null
            ? null
            : Task.Run(() => _cachedCollector.CollectCachedAsync(CancellationToken.None)).GetAwaiter().GetResult();
        // Sorted oldest first by CreatedAt, matching the history read in LoadCoreAsync so both
        // load paths build from the same shape of data.
        var history = SnapshotHistoryStore.ReadLatest(_profile.SnapshotHistoryPath, maxEntries: 720)
            .OrderBy(entry => entry.CreatedAt)
            .ToArray();
        return BuildBoard(evidence?.Evidence.Sessions ?? [], evidence?.Evidence.TokenEvents ?? [], history, range, DateTimeOffset.Now, null, null, surfaceFilter);
    }

    public Task<PerformanceBoardData> LoadAsync(
        PerformanceBoardRange range,
        DateTimeOffset? customStart,
        DateTimeOffset? customEndExclusive,
        PerformanceBoardSurfaceFilter surfaceFilter,
        CancellationToken cancellationToken)
    {
        // Moves the whole load, including the synchronous file reads and board building, off the
        // caller's thread; the token passed to Task.Run only stops a load that is cancelled before
        // it starts.
        return Task.Run(async () => await LoadCoreAsync(range, customStart, customEndExclusive, surfaceFilter, cancellationToken).ConfigureAwait(false), cancellationToken);
    }

    private async Task<PerformanceBoardData> LoadCoreAsync(
        PerformanceBoardRange range,
        DateTimeOffset? customStart,
        DateTimeOffset? customEndExclusive,
        PerformanceBoardSurfaceFilter surfaceFilter,
        CancellationToken cancellationToken)
    {
        var evidence = await _ledgerCollector(cancellationToken).ConfigureAwait(false);
        // Started after the cached read has returned, so this board uses evidence from before the
        // refresh; anything the refresh produces can only show up on a later load.
        StartBackgroundLedgerRefresh();
        var history = SnapshotHistoryStore.ReadLatest(_profile.SnapshotHistoryPath, maxEntries: 720)
            .OrderBy(entry => entry.CreatedAt)
            .ToArray();
        var loadedAt = DateTimeOffset.Now;
        var board = BuildBoard(evidence.Evidence.Sessions, evidence.Evidence.TokenEvents, history, range, loadedAt, customStart, customEndExclusive, surfaceFilter);
        if (ShouldSampleHealth(board, loadedAt))
        {
            StartBackgroundHealthSample(loadedAt);
        }

        return board;
    }

    private void StartBackgroundLedgerRefresh()
    {
        // Exchange writes 1 and returns the old value, so a 1 means a refresh is already running
        // and this call starts nothing. The task is discarded, so the empty catch keeps failures
        // from going unobserved. The finally resets the flag even after a failure, so later loads
        // can try again.
        if (_backgroundLedgerRefresh is null || Interlocked.Exchange(ref _backgroundRefreshInFlight, 1) == 1)
        {
            return;
        }

        _ = Task.Run(async () =>
        {
            try
            {
                await _backgroundLedgerRefresh(CancellationToken.None).ConfigureAwait(false);
            }
            catch
            {
            }
            finally
            {
                Interlocked.Exchange(ref _backgroundRefreshInFlight, 0);
            }
        });
    }

    private void StartBackgroundHealthSample(DateTimeOffset now)
    {
        if (Interlocked.Exchange(ref _backgroundHealthSampleInFlight, 1) == 1)
        {
            return;
        }

        // Stamped when the sample starts, not when it ends, so a slow or failing sample still
        // waits out the full interval (5 minutes by default) before another try. It is written
        // only by the caller that won the flag.
        _lastHealthSampleAttempt = now;
        _ = Task.Run(async () =>
        {
            try
            {
                await _healthSampler.TrySampleAsync(CancellationToken.None).ConfigureAwait(false);
            }
            catch
            {
            }
            finally
            {
                Interlocked.Exchange(ref _backgroundHealthSampleInFlight, 0);
            }
        });
    }

    public Task<string> ExportAsync(PerformanceBoardData data, CancellationToken cancellationToken)
    {
        // Cancellation is checked once up front; the directory creation and file write that follow
        // run synchronously, and the returned task is already complete.
        cancellationToken.ThrowIfCancellationRequested();
        var root = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "CodexWatchdog",
            "exports");
        Directory.CreateDirectory(root);
        // The name is the lowercased range name plus the local time to the second, so exports of
        // different ranges never collide by name.
        var path = Path.Combine(root, $"performance-board-{data.Range.ToString().ToLowerInvariant()}-{DateTimeOffset.Now:yyyyMMdd-HHmmss}.json");
        File.WriteAllText(path, JsonSerializer.Serialize(data, WatchdogJson.Options));
        return Task.FromResult(path);
    }

    private PerformanceBoardData BuildBoard(
        IReadOnlyList<SessionLedgerEntry> sessions,
        IReadOnlyList<TokenLedgerEntry> tokenEvents,
        IReadOnlyList<SnapshotHistoryEntry> history,
        PerformanceBoardRange range,
        DateTimeOffset now,
        DateTimeOffset? customStart,
        DateTimeOffset? customEndExclusive,
        PerformanceBoardSurfaceFilter surfaceFilter)
    {
        var board = PerformanceBoardDataBuilder.Build(sessions, tokenEvents, history, range, now, _timeZone, customStart, customEndExclusive, surfaceFilter);
        // Takes the first of up to 64 entries, in the order ReadLatest returns them, that is
        // either reversible or tied to a parent operation; the result is null if none qualifies.
        var restoreEntry = ActionHistoryStore.ReadLatest(
                _profile.ActionHistoryPath,
                count: 64)
            .FirstOrDefault(entry => entry.Reversible || !string.IsNullOrWhiteSpace(entry.ParentOperationId));
        return board with { LatestRestoreEntry = restoreEntry };
    }

    /// <summary>
    /// Samples only when the board has token events but reports NO_SNAPSHOT, the window contains
    /// the current time, and the interval has passed. With the 5-minute default and a last attempt
    /// at 10:00, a load at 10:03 skips and one at 10:05 samples. A custom past range never triggers
    /// a sample.
    /// </summary>
    private bool ShouldSampleHealth(PerformanceBoardData board, DateTimeOffset now)
        => board.TokenEventCount > 0
            && string.Equals(board.StatusText, "NO_SNAPSHOT", StringComparison.OrdinalIgnoreCase)
            && board.WindowStart <= now
            && now < board.WindowEndExclusive
            && now - _lastHealthSampleAttempt >= _healthSampleInterval;
}

public sealed class PerformanceBoardRangeOption : System.ComponentModel.INotifyPropertyChanged
{
    private bool _selected;

    public PerformanceBoardRangeOption(PerformanceBoardRange range, string label)
    {
        Range = range;
        Label = label;
        // NaturalWeek starts selected and every other range starts unselected, so a list built
        // from all ranges begins with one selection.
        _selected = range == PerformanceBoardRange.NaturalWeek;
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    public PerformanceBoardRange Range { get; }
    public string Label { get; }

    public bool Selected
    {
        get => _selected;
        set
        {
            // Raises PropertyChanged only on a real change, so setting the same value twice does
            // not notify bindings again.
            if (_selected == value)
            {
                return;
            }

            _selected = value;
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Selected)));
        }
    }
}

public sealed record PerformanceBoardTrendPointViewModel(
    string Label,
    string TokenText,
    double BarHeight,
    IBrush Brush)
{
    public static IReadOnlyList<PerformanceBoardTrendPointViewModel> From(
        IReadOnlyList<PerformanceBoardTrendPoint> points,
        bool localizeChinese = false)
    {
        if (points.Count == 0)
        {
            return [];
        }

        // The floor of 1 keeps the division below defined when every point has zero tokens, in
        // which case every ratio is 0.
        var max = Math.Max(1L, points.Max(point => point.TokenUsage.TotalTokens));
        return points.Select(point =>
        {
            // Each bar is scaled against the busiest point, up to 112 units tall, with a floor of
            // 4 so zero-token points stay visible. For example, with a maximum of 50,000 tokens, a
            // point at 41,000 gets ratio 0.82, height 91.84 and the top brush band; a point at 0
            // gets height 4.
            var ratio = (double)point.TokenUsage.TotalTokens / max;
            return new PerformanceBoardTrendPointViewModel(
                LocalizeLabel(point.Label, localizeChinese),
                TokenLedgerSummaryViewModel.FormatCompact(point.TokenUsage.TotalTokens),
                Math.Max(4, ratio * 112),
                ResolveTrendBrush(ratio));
        }).ToArray();
    }

    /// <summary>
    /// Only the seven English weekday abbreviations are mapped; any other label, such as a date or
    /// hour, passes through unchanged.
    /// </summary>
    private static string LocalizeLabel(string label, bool localizeChinese)
        => !localizeChinese
            ? label
            : label switch
            {
                "Mon" => "周一",
                "Tue" => "周二",
                "Wed" => "周三",
                "Thu" => "周四",
                "Fri" => "周五",
                "Sat" => "周六",
                "Sun" => "周日",
                _ => label
            };

    /// <summary>
    /// Three bands: a ratio of 0.82 or more, 0.58 up to 0.82, and everything below.
    /// </summary>
    private static IBrush ResolveTrendBrush(double ratio)
        => ratio >= 0.82
            ? SolidColorBrush.Parse("#B23B32")
            : ratio >= 0.58
                ? SolidColorBrush.Parse("#B06B24")
                : SolidColorBrush.Parse("#245C7A");
}

public sealed record PerformanceBoardModelShareViewModel(
    string ModelText,
    string TokenText,
    string ShareText,
    double BarWidth,
    IBrush Brush)
{
    /// <summary>
    /// Rows keep their input order. The bar width maps SharePercent onto 220 units with a minimum
    /// of 4. The brush depends only on position: the first three rows each get their own brush, and
    /// every row from the fourth on shares one.
    /// </summary>
    public static IReadOnlyList<PerformanceBoardModelShareViewModel> From(IReadOnlyList<PerformanceBoardModelShare> rows)
        => rows.Select((row, index) => new PerformanceBoardModelShareViewModel(
                row.ModelText,
                TokenLedgerSummaryViewModel.FormatCompact(row.Usage.TotalTokens),
                row.ShareText,
                Math.Max(4, row.SharePercent / 100 * 220),
                index switch
                {
                    0 => SolidColorBrush.Parse("#245C7A"),
                    1 => SolidColorBrush.Parse("#4F7C58"),
                    2 => SolidColorBrush.Parse("#B06B24"),
                    _ => SolidColorBrush.Parse("#6F665B")
                }))
            .ToArray();
}
