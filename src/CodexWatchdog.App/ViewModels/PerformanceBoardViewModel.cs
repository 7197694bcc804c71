/*
 * Backs a board of token-usage and health evidence: it keeps the chosen date range, surface filter
 * and event filter, plus one loaded PerformanceBoardData, and turns that data into localized
 * texts, clamped gauge values and filtered rows. The range and surface commands and the refresh
 * command all go through LoadAsync. LoadAsync sets IsBusy, asks the provider for data using the
 * current range and SelectedSurface, and replaces Board. Replacing Board raises change notices for
 * every derived property and re-evaluates command availability. The event filter only re-slices
 * rows already loaded. Export hands the current Board to the provider.
 */
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Linq;
using System.Windows.Input;
using Avalonia.Media;
using CodexWatchdog.Core;

namespace CodexWatchdog.App.ViewModels;

/// <summary>
/// Every derived text reads Board and _zh at get time, so bindings only refresh when a matching
/// PropertyChanged is raised.
/// </summary>
public sealed class PerformanceBoardViewModel : INotifyPropertyChanged
{
    private readonly IPerformanceBoardDataProvider _provider;
    /// <summary>
    /// Set once in the constructor; each label picks its Chinese or English text from this flag, so
    /// the language cannot change without building a new instance.
    /// </summary>
    private readonly bool _zh;
    /// <summary>
    /// Starts on the natural week, the same range CreateDefault uses for its cached load, so the
    /// label and the preloaded data agree.
    /// </summary>
    private PerformanceBoardRange _selectedRange = PerformanceBoardRange.NaturalWeek;
    private PerformanceBoardData _board;
    private bool _isBusy;
    private PerformanceBoardEventFilter _eventFilter;
    private PerformanceBoardSurfaceFilter _selectedSurface;
    private string _statusLine = "";
    private string _exportStatusText = "";
    /// <summary>
    /// Null until a load succeeds; failed or cancelled loads leave it unchanged, so LastRefreshText
    /// keeps showing the last good sample time.
    /// </summary>
    private DateTimeOffset? _lastRefreshAt;

    public PerformanceBoardViewModel(
        IPerformanceBoardDataProvider provider,
        string languagePreference,
        PerformanceBoardData? initialBoard = null)
    {
        _provider = provider;
        // The preference is resolved against the current UI culture; any result other than "zh"
        // gives English labels.
        _zh = LocalizationPreference.Resolve(languagePreference, CultureInfo.CurrentUICulture) == "zh";
        // Without an initial board, an empty board for the default range is used, so every
        // Board-derived getter has data to read from the start.
        _board = initialBoard ?? EmptyBoard(_selectedRange);

        // RangeLabel finds labels in this list with First, so any range SelectedRange can hold
        // must appear here or the lookup throws. Custom is listed, but no command in this class
        // selects it.
        RangeOptions =
        [
            new PerformanceBoardRangeOption(PerformanceBoardRange.Today, _zh ? "今日" : "Today"),
            new PerformanceBoardRangeOption(PerformanceBoardRange.NaturalWeek, _zh ? "自然周" : "Week"),
            new PerformanceBoardRangeOption(PerformanceBoardRange.NaturalMonth, _zh ? "自然月" : "Month"),
            new PerformanceBoardRangeOption(PerformanceBoardRange.Last30Days, _zh ? "近30天" : "Last 30d"),
            new PerformanceBoardRangeOption(PerformanceBoardRange.Custom, _zh ? "自定义" : "Custom")
        ];
        // This must run after RangeOptions is assigned, because it marks the option that matches
        // the initial range as selected.
        NotifyRangeChanged();
        // The range, surface and refresh commands are blocked while IsBusy is set. This prevents a
        // second load from starting over one that is still running.
        RefreshCommand = new AsyncRelayCommand(() => RefreshAsync(CancellationToken.None), () => !IsBusy);
        // Export also requires at least one token event. Because NotifyBoardChanged re-raises
        // command states, the button follows each newly loaded board.
        ExportCommand = new AsyncRelayCommand(() => ExportAsync(CancellationToken.None), () => !IsBusy && TokenEventCount > 0);
        SelectTodayCommand = new AsyncRelayCommand(() => SelectRangeAsync(PerformanceBoardRange.Today, CancellationToken.None), () => !IsBusy);
        SelectWeekCommand = new AsyncRelayCommand(() => SelectRangeAsync(PerformanceBoardRange.NaturalWeek, CancellationToken.None), () => !IsBusy);
        SelectMonthCommand = new AsyncRelayCommand(() => SelectRangeAsync(PerformanceBoardRange.NaturalMonth, CancellationToken.None), () => !IsBusy);
        SelectLast30DaysCommand = new AsyncRelayCommand(() => SelectRangeAsync(PerformanceBoardRange.Last30Days, CancellationToken.None), () => !IsBusy);
        SelectTotalSurfaceCommand = SurfaceCommand(PerformanceBoardSurfaceFilter.Total);
        SelectCodexSurfaceCommand = SurfaceCommand(PerformanceBoardSurfaceFilter.Codex);
        SelectChatSurfaceCommand = SurfaceCommand(PerformanceBoardSurfaceFilter.Chat);
        SelectWorkSurfaceCommand = SurfaceCommand(PerformanceBoardSurfaceFilter.Work);
        SelectUnknownSurfaceCommand = SurfaceCommand(PerformanceBoardSurfaceFilter.Unknown);
        // The event-filter commands run synchronously and are always executable. They only change
        // EventFilter and never reload, so they are left out of RaiseCommandStatesChanged.
        SelectAllEventsCommand = new RelayCommand(() => EventFilter = PerformanceBoardEventFilter.All, () => true);
        SelectHeavyEventsCommand = new RelayCommand(() => EventFilter = PerformanceBoardEventFilter.Heavy, () => true);
        SelectAnomalyEventsCommand = new RelayCommand(() => EventFilter = PerformanceBoardEventFilter.Anomaly, () => true);
    }

    /// <summary>
    /// Loads the cached week/Total board synchronously, so the first view shows cached data before
    /// any refresh command runs.
    /// </summary>
    public static PerformanceBoardViewModel CreateDefault(string languagePreference)
    {
        var provider = new LocalPerformanceBoardDataProvider();
        return new PerformanceBoardViewModel(
            provider,
            languagePreference,
            provider.LoadCached(PerformanceBoardRange.NaturalWeek, PerformanceBoardSurfaceFilter.Total));
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public IReadOnlyList<PerformanceBoardRangeOption> RangeOptions { get; }

    public ICommand RefreshCommand { get; }

    public ICommand ExportCommand { get; }

    public ICommand SelectTodayCommand { get; }

    public ICommand SelectWeekCommand { get; }

    public ICommand SelectMonthCommand { get; }

    public ICommand SelectLast30DaysCommand { get; }

    public ICommand SelectTotalSurfaceCommand { get; }

    public ICommand SelectCodexSurfaceCommand { get; }

    public ICommand SelectChatSurfaceCommand { get; }

    public ICommand SelectWorkSurfaceCommand { get; }

    public ICommand SelectUnknownSurfaceCommand { get; }

    public ICommand SelectAllEventsCommand { get; }

    public ICommand SelectHeavyEventsCommand { get; }

    public ICommand SelectAnomalyEventsCommand { get; }

    public PerformanceBoardRange SelectedRange
    {
        get => _selectedRange;
        private set
        {
            // The range label and the option Selected flags are only re-synced on a real change,
            // because SetProperty returns false when the value is equal.
            if (SetProperty(ref _selectedRange, value))
            {
                NotifyRangeChanged();
            }
        }
    }

    public PerformanceBoardData Board
    {
        get => _board;
        private set
        {
            if (SetProperty(ref _board, value))
            {
                NotifyBoardChanged();
            }
        }
    }

    /// <summary>
    /// Only the texts that name the surface are notified here; the board for the new surface
    /// arrives later through SelectSurfaceAsync.
    /// </summary>
    public PerformanceBoardSurfaceFilter SelectedSurface
    {
        get => _selectedSurface;
        private set
        {
            if (SetProperty(ref _selectedSurface, value))
            {
                OnPropertyChanged(nameof(SelectedSurfaceText));
                OnPropertyChanged(nameof(MainConclusionText));
            }
        }
    }

    /// <summary>
    /// Each busy transition re-queries CanExecute, which locks and then unlocks the range, surface,
    /// refresh and export commands around a load or export.
    /// </summary>
    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (SetProperty(ref _isBusy, value))
            {
                RaiseCommandStatesChanged();
                OnPropertyChanged(nameof(BusyText));
            }
        }
    }

    /// <summary>
    /// Changing the filter only re-evaluates FilteredEventRows over the current Board; no provider
    /// call happens.
    /// </summary>
    public PerformanceBoardEventFilter EventFilter
    {
        get => _eventFilter;
        private set
        {
            if (SetProperty(ref _eventFilter, value))
            {
                OnPropertyChanged(nameof(EventFilterText));
                OnPropertyChanged(nameof(FilteredEventRows));
            }
        }
    }

    public string StatusLine
    {
        get => _statusLine;
        private set => SetProperty(ref _statusLine, value);
    }

    public string ExportStatusText
    {
        get => _exportStatusText;
        private set => SetProperty(ref _exportStatusText, value);
    }

    public string TitleText => _zh ? "ChatGPT 健康看板" : "ChatGPT Health Board";
    public string SubtitleText => _zh ? "ChatGPT Desktop · 健康证据" : "ChatGPT Desktop · health evidence";
    public string TodayLabel => _zh ? "今日" : "Today";
    public string NaturalWeekLabel => _zh ? "自然周" : "Week";
    public string NaturalMonthLabel => _zh ? "自然月" : "Month";
    public string Last30DaysLabel => _zh ? "近30天" : "Last 30d";
    public string TotalSurfaceLabel => _zh ? "总计" : "Total";
    public string CodexSurfaceLabel => "Codex";
    public string ChatSurfaceLabel => "Chat";
    public string WorkSurfaceLabel => "Work";
    public string UnknownSurfaceLabel => _zh ? "未知" : "Unknown";
    public string SurfaceLabel => _zh ? "分区" : "Surface";
    public string SelectedSurfaceText => SelectedSurface switch
    {
        PerformanceBoardSurfaceFilter.Codex => CodexSurfaceLabel,
        PerformanceBoardSurfaceFilter.Chat => ChatSurfaceLabel,
        PerformanceBoardSurfaceFilter.Work => WorkSurfaceLabel,
        PerformanceBoardSurfaceFilter.Unknown => UnknownSurfaceLabel,
        _ => TotalSurfaceLabel
    };
    public string RefreshLabel => _zh ? "刷新" : "Refresh";
    public string ExportLabel => _zh ? "导出" : "Export";
    public string LiveUpdateText => _zh ? "后台采集" : "Background collection";
    public string TotalTokenLabel => _zh ? "Token 总量" : "Total tokens";
    public string CacheHitLabel => _zh ? "缓存命中率" : "Cache hit rate";
    public string TaskCountLabel => _zh ? "任务数" : "Tasks";
    public string AnomalyCountLabel => _zh ? "异常数" : "Anomalies";
    public string RiskStatusLabel => _zh ? "健康状态" : "Health status";
    public string SelectedRangeText => RangeLabel(SelectedRange);
    /// <summary>
    /// With no token events, "Unknown" is shown instead of a zero total, so a lack of evidence is
    /// not mistaken for zero usage.
    /// </summary>
    public string TotalTokenText => Board.TokenEventCount <= 0 ? (_zh ? "未知" : "Unknown") : TokenLedgerSummaryViewModel.FormatCompact(Board.TokenUsage.TotalTokens);
    /// <summary>
    /// The outer condition picks the language and the inner one picks Unknown or the full number.
    /// Both branches append the board's window text, for example "12,345 tokens · &lt;window&gt;".
    /// </summary>
    public string TotalTokenDetailText => _zh ? Board.TokenEventCount <= 0 ? $"未知 · {Board.WindowText}" : $"{TokenLedgerSummaryViewModel.FormatNumber(Board.TokenUsage.TotalTokens)} token · {Board.WindowText}" : Board.TokenEventCount <= 0 ? $"Unknown · {Board.WindowText}" : $"{TokenLedgerSummaryViewModel.FormatNumber(Board.TokenUsage.TotalTokens)} tokens · {Board.WindowText}";
    public string CacheHitText => Board.CacheHitRateText;
    /// <summary>
    /// The rate is scaled to a percentage for gauges; a CacheHitRate of 0.42 becomes 42.
    /// </summary>
    public double CacheHitPercent => Board.CacheHitRate * 100;
    public string CacheHitDetailText => _zh ? "cached input / input" : "cached input / input";
    public string TaskCountText => Board.TaskCount.ToString("N0", CultureInfo.InvariantCulture);
    public string TaskDetailText => _zh ? $"会话 {Board.TaskCount:N0} · 事件 {Board.TokenEventCount:N0}" : $"sessions {Board.TaskCount:N0} · events {Board.TokenEventCount:N0}";
    public string AnomalyCountText => Board.AnomalyCount.ToString("N0", CultureInfo.InvariantCulture);
    /// <summary>
    /// Anomaly counts are clamped to 0..20 for the gauge. For example, 35 anomalies reads as 20 and
    /// a negative count reads as 0.
    /// </summary>
    public int AnomalyPressureValue => Math.Min(20, Math.Max(0, Board.AnomalyCount));
    /// <summary>
    /// Clamped to 0..100; 250 events shows as 100.
    /// </summary>
    public int TokenEventPressureValue => Math.Min(100, Math.Max(0, Board.TokenEventCount));
    /// <summary>
    /// Clamped to 0..10, so evidence quality is full once ten events exist; 7 events gives 7.
    /// </summary>
    public int CollectionQualityValue => Math.Min(10, Math.Max(0, Board.TokenEventCount));
    public string AnomalyDetailText => _zh ? $"snapshot {Board.SnapshotCount:N0} · non-OK" : $"snapshots {Board.SnapshotCount:N0} · non-OK";
    public string InputLabel => _zh ? "输入" : "Input";
    public string CachedLabel => _zh ? "缓存" : "Cached";
    public string OutputLabel => _zh ? "输出" : "Output";
    public string ReasoningLabel => _zh ? "推理" : "Reasoning";
    public string ContextPressureLabel => _zh ? "上下文压力" : "Context pressure";
    public string CacheEfficiencyLabel => _zh ? "缓存效率" : "Cache efficiency";
    public string StabilityLabel => _zh ? "稳定性" : "Stability";
    public string CollectionQualityLabel => _zh ? "证据质量" : "Evidence quality";
    public string ModelPerformanceLabel => _zh ? "模型用量" : "Model usage";
    public string RestoreEntryLabel => _zh ? "最近还原点" : "Latest restore point";
    public string RestoreEntryText => Board.LatestRestoreEntry is not null
        ? $"{Board.LatestRestoreEntry.ToolId} · {Board.LatestRestoreEntry.RollbackStatus}"
        : (_zh ? "暂无可还原记录" : "No restorable action");
    public string EventDetailLabel => _zh ? "任务 / 异常明细" : "Task / anomaly details";
    public string EventFilterLabel => _zh ? "筛选" : "Filter";
    public string TimeLabel => _zh ? "时间" : "Time";
    public string ModelLabel => _zh ? "模型" : "Model";
    public string SessionLabel => _zh ? "会话" : "Session";
    public string TokenLabel => _zh ? "Token" : "Token";
    public string StatusLabel => _zh ? "状态" : "Status";
    public string ErrorTypeLabel => _zh ? "问题" : "Issue";
    public string CloseLabel => _zh ? "关闭" : "Close";
    public string AllEventsLabel => _zh ? "全部" : "All";
    public string HeavyEventsLabel => _zh ? "重 token" : "Heavy";
    public string AnomalyEventsLabel => _zh ? "异常" : "Anomaly";
    public string InputTokenText => TokenText(Board.TokenUsage.InputTokens);
    public string CachedInputTokenText => TokenText(Board.TokenUsage.CachedInputTokens);
    public string OutputTokenText => TokenText(Board.TokenUsage.OutputTokens);
    public string ReasoningTokenText => TokenText(Board.TokenUsage.ReasoningOutputTokens);
    public int TokenEventCount => Board.TokenEventCount;

    public string DataQualityText => Board.TokenEventCount <= 0
        ? (_zh ? "当前范围没有可用的精确事件" : "No exact token events in this range")
        : (_zh ? "精确 token_count 增量事件" : "Exact token_count delta events");

    public string BusyText => IsBusy ? (_zh ? "刷新中" : "Refreshing") : (_zh ? "待命" : "Idle");

    /// <summary>
    /// The format applies to the nullable value's time of day; the null case is handled first, so
    /// "Not refreshed" is shown before any successful load.
    /// </summary>
    public string LastRefreshText => _lastRefreshAt is null
        ? (_zh ? "尚未刷新" : "Not refreshed")
        : (_zh ? $"最后采样 {_lastRefreshAt:HH:mm:ss}" : $"Last sample {_lastRefreshAt:HH:mm:ss}");

    /// <summary>
    /// A new list is built on every read; NotifyBoardChanged is what tells bindings to read it
    /// again after a load.
    /// </summary>
    public IReadOnlyList<PerformanceBoardTrendPointViewModel> TrendPoints
        => PerformanceBoardTrendPointViewModel.From(Board.TrendPoints, _zh);

    public IReadOnlyList<PerformanceBoardModelShareViewModel> ModelShares
        => PerformanceBoardModelShareViewModel.From(Board.ModelShares);

    /// <summary>
    /// Heavy keeps rows with at least 1,000,000 total tokens; 999,999 is excluded. Anomaly keeps
    /// rows whose issue text is neither blank nor "-". All returns the board's own row list
    /// unfiltered.
    /// </summary>
    public IReadOnlyList<PerformanceBoardEventRow> FilteredEventRows => EventFilter switch
    {
        PerformanceBoardEventFilter.Heavy => Board.EventRows.Where(row => row.TotalTokens >= 1_000_000).ToArray(),
        PerformanceBoardEventFilter.Anomaly => Board.EventRows.Where(row => !string.IsNullOrWhiteSpace(row.IssueText) && row.IssueText != "-").ToArray(),
        _ => Board.EventRows
    };

    public string EventFilterText => EventFilter switch
    {
        PerformanceBoardEventFilter.Heavy => _zh ? "重 token" : "Heavy",
        PerformanceBoardEventFilter.Anomaly => _zh ? "异常" : "Anomaly",
        _ => _zh ? "全部" : "All"
    };

    public IBrush StatusBrush => ResolveStatusBrush(Board.StatusText);

    /// <summary>
    /// The match is on the upper-cased status, so "no_data" maps as well. An empty status shows as
    /// Unknown, and any other status is shown as-is in its original case.
    /// </summary>
    public string StatusBadgeText => Board.StatusText.ToUpperInvariant() switch
    {
        "NO_SNAPSHOT" => _zh ? "未采样" : "No snapshot",
        "NO_DATA" => _zh ? "无数据" : "No data",
        "" => _zh ? "未识别" : "Unknown",
        _ => Board.StatusText
    };

    /// <summary>
    /// Checks run in order: missing events first, then anomalies. So 0 events with 3 anomalies
    /// still reads "insufficient evidence", not "anomaly".
    /// </summary>
    public string MainConclusionText => Board.TokenEventCount <= 0
        ? (_zh ? $"{SelectedSurfaceText} 当前范围证据不足，状态保持未知。" : $"{SelectedSurfaceText} has insufficient evidence in this range; status remains Unknown.")
        : Board.AnomalyCount > 0
            ? (_zh ? $"{SelectedSurfaceText} 存在异常记录，需要结合证据复查。" : $"{SelectedSurfaceText} has anomaly records that need evidence review.")
            : (_zh ? $"{SelectedSurfaceText} 当前证据链可用，健康状态可追踪。" : $"{SelectedSurfaceText} evidence is available and health is traceable.");

    public async Task RefreshAsync(CancellationToken cancellationToken)
    {
        await LoadAsync(SelectedRange, cancellationToken);
    }

    /// <summary>
    /// The range is set before loading so the label updates at once. If the load fails, the new
    /// range stays selected while Board keeps the previous range's data.
    /// </summary>
    public async Task SelectRangeAsync(PerformanceBoardRange range, CancellationToken cancellationToken)
    {
        SelectedRange = range;
        await LoadAsync(range, cancellationToken);
    }

    /// <summary>
    /// Like SelectRangeAsync, the surface is committed first; LoadAsync reads SelectedSurface, so
    /// the order matters.
    /// </summary>
    public async Task SelectSurfaceAsync(PerformanceBoardSurfaceFilter surface, CancellationToken cancellationToken)
    {
        SelectedSurface = surface;
        await LoadAsync(SelectedRange, cancellationToken);
    }

    /// <summary>
    /// With no events, only a message is set and the provider is never called, even when this is
    /// invoked directly rather than through the command.
    /// </summary>
    public async Task ExportAsync(CancellationToken cancellationToken)
    {
        if (Board.TokenEventCount <= 0)
        {
            ExportStatusText = _zh ? "没有可导出的精确事件" : "No exact events to export";
            return;
        }

        // No catch follows, so a provider failure propagates to the caller; the finally still
        // clears IsBusy.
        IsBusy = true;
        try
        {
            // ConfigureAwait(true) resumes on the captured context, so the property change raised
            // by this assignment happens there.
            ExportStatusText = await _provider.ExportAsync(Board, cancellationToken).ConfigureAwait(true);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Shared by refresh, range and surface selection. On failure the previous Board is kept and
    /// only StatusLine shows the error message.
    /// </summary>
    private async Task LoadAsync(PerformanceBoardRange range, CancellationToken cancellationToken)
    {
        IsBusy = true;
        StatusLine = _zh ? "正在读取缓存健康证据..." : "Reading cached health evidence...";
        try
        {
            // Range and surface come from the caller and the current state; the two null arguments
            // are passed as-is. Resuming on the captured context keeps the property changes that
            // follow on that context.
            var loaded = await _provider.LoadAsync(range, null, null, SelectedSurface, cancellationToken).ConfigureAwait(true);
            Board = loaded;
            // This field bypasses SetProperty, so LastRefreshText has to be notified by hand two
            // lines below.
            _lastRefreshAt = DateTimeOffset.Now;
            StatusLine = Board.DataQualityText;
            OnPropertyChanged(nameof(LastRefreshText));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            StatusLine = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Throws if the range has no entry in RangeOptions.
    /// </summary>
    private string RangeLabel(PerformanceBoardRange range)
        => RangeOptions.First(option => option.Range == range).Label;

    private ICommand SurfaceCommand(PerformanceBoardSurfaceFilter surface)
        => new AsyncRelayCommand(() => SelectSurfaceAsync(surface, CancellationToken.None), () => !IsBusy);

    /// <summary>
    /// Shared by the four token breakdown texts, which show Unknown rather than 0 when the board
    /// has no events.
    /// </summary>
    private string TokenText(long value)
        => Board.TokenEventCount <= 0
            ? (_zh ? "未知" : "Unknown")
            : TokenLedgerSummaryViewModel.FormatCompact(value);

    /// <summary>
    /// Matching ignores case. Any unmatched status uses the same gray as NO_SNAPSHOT/NO_DATA, and a
    /// new brush is parsed on each read.
    /// </summary>
    private static IBrush ResolveStatusBrush(string status)
        => status.ToUpperInvariant() switch
        {
            "OK" => SolidColorBrush.Parse("#4F7C58"),
            "WARN" or "DEGRADED" => SolidColorBrush.Parse("#B06B24"),
            "CRITICAL" => SolidColorBrush.Parse("#B23B32"),
            "NO_SNAPSHOT" or "NO_DATA" => SolidColorBrush.Parse("#6F665B"),
            _ => SolidColorBrush.Parse("#6F665B")
        };

    /// <summary>
    /// Each option's Selected flag is recomputed so that exactly the option matching SelectedRange
    /// is marked, for each range in the list.
    /// </summary>
    private void NotifyRangeChanged()
    {
        OnPropertyChanged(nameof(SelectedRangeText));
        foreach (var option in RangeOptions)
        {
            option.Selected = option.Range == SelectedRange;
        }
    }

    /// <summary>
    /// Lists every property derived from Board; a new Board-based property must be added here, or
    /// bindings will keep its stale value after a load.
    /// </summary>
    private void NotifyBoardChanged()
    {
        OnPropertyChanged(nameof(TotalTokenText));
        OnPropertyChanged(nameof(TotalTokenDetailText));
        OnPropertyChanged(nameof(CacheHitText));
        OnPropertyChanged(nameof(CacheHitPercent));
        OnPropertyChanged(nameof(CacheHitDetailText));
        OnPropertyChanged(nameof(TaskCountText));
        OnPropertyChanged(nameof(TaskDetailText));
        OnPropertyChanged(nameof(AnomalyCountText));
        OnPropertyChanged(nameof(AnomalyPressureValue));
        OnPropertyChanged(nameof(TokenEventPressureValue));
        OnPropertyChanged(nameof(CollectionQualityValue));
        OnPropertyChanged(nameof(AnomalyDetailText));
        OnPropertyChanged(nameof(InputTokenText));
        OnPropertyChanged(nameof(CachedInputTokenText));
        OnPropertyChanged(nameof(OutputTokenText));
        OnPropertyChanged(nameof(ReasoningTokenText));
        OnPropertyChanged(nameof(TokenEventCount));
        OnPropertyChanged(nameof(DataQualityText));
        OnPropertyChanged(nameof(TrendPoints));
        OnPropertyChanged(nameof(ModelShares));
        OnPropertyChanged(nameof(RestoreEntryText));
        OnPropertyChanged(nameof(FilteredEventRows));
        OnPropertyChanged(nameof(StatusBrush));
        OnPropertyChanged(nameof(StatusBadgeText));
        OnPropertyChanged(nameof(MainConclusionText));
        // Export availability depends on TokenEventCount, so command states must be re-queried
        // whenever the board changes.
        RaiseCommandStatesChanged();
    }

    /// <summary>
    /// Only commands that implement ICanRaiseCanExecuteChanged are notified; others are skipped
    /// without error.
    /// </summary>
    private void RaiseCommandStatesChanged()
    {
        foreach (var command in new[]
        {
            RefreshCommand,
            ExportCommand,
            SelectTodayCommand,
            SelectWeekCommand,
            SelectMonthCommand,
            SelectLast30DaysCommand,
            SelectTotalSurfaceCommand,
            SelectCodexSurfaceCommand,
            SelectChatSurfaceCommand,
            SelectWorkSurfaceCommand,
            SelectUnknownSurfaceCommand
        })
        {
            if (command is ICanRaiseCanExecuteChanged raiseChanged)
            {
                raiseChanged.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Uses EqualityComparer&lt;T&gt;.Default, so assigning a value equal to the current one raises
    /// nothing and returns false. Callers rely on that result to skip their extra notices.
    /// </summary>
    private bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    /// <summary>
    /// The window starts and ends at the same instant, with zero usage, zero for the count argument
    /// and empty trend, share and row collections.
    /// </summary>
    private static PerformanceBoardData EmptyBoard(PerformanceBoardRange range)
    {
        var now = DateTimeOffset.Now;
        return new PerformanceBoardData(
            range,
            now,
            now,
            TokenUsage.Zero,
            0,
            Array.Empty<PerformanceBoardTrendPoint>(),
            Array.Empty<PerformanceBoardModelShare>(),
            Array.Empty<PerformanceBoardEventRow>()
        );
    }
}
