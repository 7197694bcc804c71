/*
 * Tallies evidence signals by their confidence label, matched ignoring case, and by their optional
 * cross-source verification state, recomputing each count from Signals on every read.
 */
namespace CodexWatchdog.Core;

public sealed record DataConfidenceSignal(
    string SignalId,
    string DisplayName,
    string Source,
    string Confidence,
    string CrossCheck,
    string PrivacyBoundary,
    bool Available,
    string Detail)
{
    public CrossSourceVerificationState? VerificationState { get; init; }
}

public sealed record DataConfidenceEvidence(
    IReadOnlyList<DataConfidenceSignal> Signals)
{
    public int SignalCount => Signals.Count;
    public int ExactCount => Count("Exact");
    public int ObservedCount => Count("Observed");
    public int InferredCount => Count("Inferred");
    public int MissingCount => Count("Missing");
    public int VerifiedCount => CountVerification(CrossSourceVerificationState.Verified);
    public int PartialCount => CountVerification(CrossSourceVerificationState.Partial);
    public int UnknownVerificationCount => CountVerification(CrossSourceVerificationState.Unknown);
    public int ConflictCount => CountVerification(CrossSourceVerificationState.Conflict);

    /// <summary>
    /// Labels outside the four named ones fall in no tally, so those four counts may sum below
    /// SignalCount.
    /// </summary>
    private int Count(string confidence)
    {
        return Signals.Count(signal => string.Equals(signal.Confidence, confidence, StringComparison.OrdinalIgnoreCase));
    }

    private int CountVerification(CrossSourceVerificationState state)
    {
        // A null VerificationState matches no state, so such signals are left out of every
        // verification count.
        return Signals.Count(signal => signal.VerificationState == state);
    }
}
