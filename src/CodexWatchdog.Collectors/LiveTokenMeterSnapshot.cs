/*
 * Snapshot of one usage window: start and observation times, summed token usage, ledger entries
 * and warnings.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using CodexWatchdog.Core;
using CodexWatchdog.Platform;

namespace CodexWatchdog.Collectors;

public sealed record LiveTokenMeterSnapshot(
    DateTimeOffset WindowStartedAt,
    DateTimeOffset ObservedAt,
    TokenUsage WindowUsage,
    IReadOnlyList<TokenLedgerEntry> Entries,
    IReadOnlyList<string> Warnings);
