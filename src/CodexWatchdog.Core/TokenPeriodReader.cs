/*
 * Records describe token usage for one period: optional total usage, per-model usage pairs, an
 * optional cache hit rate and a verification state.
 */
namespace CodexWatchdog.Core;

public sealed record TokenModelUsage(string Model, TokenUsage Usage);

public sealed record TokenPeriodEvidence(
    bool Available,
    CrossSourceVerificationState VerificationState,
    TokenUsage? Usage,
    IReadOnlyList<TokenModelUsage> ModelUsages,
    double? CacheHitRate)
{
    /// <summary>
    /// A single shared instance marks the evidence as unavailable, with unknown verification state,
    /// null usage and cache rate, and an empty model list.
    /// </summary>
    public static TokenPeriodEvidence Unknown { get; } = new(false, CrossSourceVerificationState.Unknown, null, [], null);
}
