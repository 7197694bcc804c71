/*
 * Immutable pair of a collector result and its typed evidence.
 */
using CodexWatchdog.Core;

namespace CodexWatchdog.Collectors;

public sealed record CollectorOutput<TEvidence>(CollectorResult Result, TEvidence Evidence);
