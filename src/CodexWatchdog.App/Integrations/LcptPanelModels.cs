/*
 * Shared panel shapes: an exception carrying a reason code and an outcome-uncertain flag, and
 * immutable records for reply context, successful frames and activity entries.
 */
using System.Text.Json;

namespace CodexWatchdog.App.Integrations;

public sealed class LcptPanelException : Exception
{
    public LcptPanelException(
        string reason,
        bool outcomeUncertain = false)
        : base(reason)
    {
        Reason = reason;
        OutcomeUncertain = outcomeUncertain;
    }

    public string Reason { get; }
    public bool OutcomeUncertain { get; }
}

public sealed record LcptPanelContext(
    bool Paused,
    long CaptureRevision,
    string Runtime,
    DateTimeOffset ObservedAt);

/// <summary>
/// SessionEpoch records which connection produced this frame.
/// </summary>
public sealed record LcptPanelFrame(
    LcptPanelContext Context,
    JsonElement Result,
    long SessionEpoch);

public sealed record LcptActivity(
    string State,
    string Label,
    string ReasonCode,
    DateTimeOffset? UpdatedAt);
