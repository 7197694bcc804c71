/*
 * Token counts as the agent's rollout files report them, one ledger entry per token_count event,
 * and the rolling and calendar-period trend built from those entries.
 */
namespace CodexWatchdog.Core;

public sealed record TokenUsage(
    long InputTokens,
    long CachedInputTokens,
    long OutputTokens,
    long ReasoningOutputTokens,
    long TotalTokens)
{
    public static TokenUsage Zero { get; } = new(0, 0, 0, 0, 0);

    public static TokenUsage Add(TokenUsage left, TokenUsage right) => new(
        left.InputTokens + right.InputTokens,
        left.CachedInputTokens + right.CachedInputTokens,
        left.OutputTokens + right.OutputTokens,
        left.ReasoningOutputTokens + right.ReasoningOutputTokens,
        left.TotalTokens + right.TotalTokens);

    /// <summary>
    /// Each count is floored at zero, so a total that went backwards (a new file, a reset) gives no
    /// negative delta.
    /// </summary>
    public static TokenUsage SubtractNonNegative(TokenUsage current, TokenUsage previous) => new(
        Math.Max(0, current.InputTokens - previous.InputTokens),
        Math.Max(0, current.CachedInputTokens - previous.CachedInputTokens),
        Math.Max(0, current.OutputTokens - previous.OutputTokens),
        Math.Max(0, current.ReasoningOutputTokens - previous.ReasoningOutputTokens),
        Math.Max(0, current.TotalTokens - previous.TotalTokens));
}

/// <summary>
/// Usage is the turn's own usage as reported (or the delta when none was reported); TotalUsage is
/// the session's running total; DeltaUsage is what this entry adds to it.
/// </summary>
public sealed record TokenLedgerEntry(
    string SessionId,
    string? TurnId,
    long Sequence,
    DateTimeOffset? ObservedAt,
    TokenUsageSource Source,
    TokenUsageConfidence Confidence,
    TokenUsage Usage,
    TokenUsage TotalUsage,
    TokenUsage DeltaUsage)
{
    public ChatGptDesktopActivitySurface Surface { get; init; } = ChatGptDesktopActivitySurface.Unknown;
    public string? Model { get; init; }
}

public sealed record TokenUsageTrend
{
    public static TokenUsageTrend Empty { get; } = new();

    public DateTimeOffset? LatestObservedAt { get; init; }
    public int LastHourEventCount { get; init; }
    public TokenUsage LastHourUsage { get; init; } = TokenUsage.Zero;
    public int Last24HoursEventCount { get; init; }
    public TokenUsage Last24HoursUsage { get; init; } = TokenUsage.Zero;
    public int CurrentDayEventCount { get; init; }
    public TokenUsage CurrentDayUsage { get; init; } = TokenUsage.Zero;
    public int CurrentWeekEventCount { get; init; }
    public TokenUsage CurrentWeekUsage { get; init; } = TokenUsage.Zero;
    public int CurrentMonthEventCount { get; init; }
    public TokenUsage CurrentMonthUsage { get; init; } = TokenUsage.Zero;
    public TokenUsage PeakTurnDeltaUsage { get; init; } = TokenUsage.Zero;
    public string PeakTurnSessionId { get; init; } = "";
    public CrossSourceVerificationState VerificationState { get; init; } = CrossSourceVerificationState.Unknown;
    public TokenPeriodEvidence CurrentDay { get; init; } = TokenPeriodEvidence.Unknown;
    public TokenPeriodEvidence CurrentWeek { get; init; } = TokenPeriodEvidence.Unknown;
    public TokenPeriodEvidence CurrentMonth { get; init; } = TokenPeriodEvidence.Unknown;
}
