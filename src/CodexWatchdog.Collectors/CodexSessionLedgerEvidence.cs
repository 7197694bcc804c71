/*
 * Bundles the session-log evidence into one positional record, so the whole result travels as a
 * single value.
 */
using CodexWatchdog.Core;

namespace CodexWatchdog.Collectors;

public sealed record CodexSessionLedgerEvidence(
    string SessionsPath,
    bool Exists,
    int SessionCount,
    int SessionsWithTokenUsageCount,
    long TotalSessionBytes,
    TokenUsage AggregateTotalUsage,
    TokenUsageTrend TokenTrend,
    IReadOnlyList<SessionLedgerEntry> Sessions,
    IReadOnlyList<SessionLedgerEntry> TopTokenSessions,
    IReadOnlyList<TokenLedgerEntry> RecentTokenEvents,
    IReadOnlyList<string> Warnings)
{
    /// <summary>
    /// Starts as the same list as RecentTokenEvents, and an object initializer or with-expression
    /// can set it to a different list.
    /// </summary>
    public IReadOnlyList<TokenLedgerEntry> TokenEvents { get; init; } = RecentTokenEvents;
}
