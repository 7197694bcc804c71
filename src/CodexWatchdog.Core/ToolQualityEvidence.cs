/*
 * Records tool-call quality counts and derives the failed share of tool events.
 */
namespace CodexWatchdog.Core;

public sealed record ToolQualityEvidence(
    int ToolEventCount,
    int CommandExecutionCount,
    int FailedToolEventCount,
    int ApprovalEventCount,
    int InterruptionEventCount,
    IReadOnlyList<EventTypeCount> FailureTypeCounts)
{
    public static ToolQualityEvidence Empty { get; } = new(0, 0, 0, 0, 0, Array.Empty<EventTypeCount>());

    /// <summary>
    /// Zero tool events yields 0, not NaN; 3 failed of 12 gives 0.25.
    /// </summary>
    public double FailureRatio => ToolEventCount > 0 ? (double)FailedToolEventCount / ToolEventCount : 0;
}
