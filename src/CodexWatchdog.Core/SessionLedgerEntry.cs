/*
 * Immutable record of one session's totals, whose cache hit ratio is recomputed from TotalUsage on
 * each read.
 */
using System;

namespace CodexWatchdog.Core;

public sealed record SessionLedgerEntry(
    string SessionId,
    string RolloutPath,
    DateTimeOffset? StartedAt,
    DateTimeOffset? LastActivityAt,
    long FileBytes,
    int TokenEventCount,
    TokenUsage TotalUsage,
    TokenUsage MaxTurnDeltaUsage,
    TokenUsageConfidence Confidence,
    string? Model = null,
    string? ModelProvider = null)
{
    /// <summary>
    /// Zero input tokens yield 0 rather than dividing by zero; the double cast keeps fractions, so
    /// 300 cached of 1200 input gives 0.25.
    /// </summary>
    public double CacheHitRatio => TotalUsage.InputTokens > 0
        ? (double)TotalUsage.CachedInputTokens / TotalUsage.InputTokens
        : 0;
}
