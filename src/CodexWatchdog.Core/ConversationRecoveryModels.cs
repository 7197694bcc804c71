using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace CodexWatchdog.Core;

/// <summary>
/// Closed external-event input. It lets tests and fail-closed adapters assert exact coverage without exposing a tool-call API
/// or giving the continuous observer authority to invoke actions.
/// </summary>
public interface IConversationActivitySource
{
    /// <summary>
    /// Returns one sample for the given target and box state; the caller supplies observedAt so
    /// samples line up with its own clock.
    /// </summary>
    Task<ConversationActivitySample> CaptureAsync(
        ConversationRecoveryContext context,
        ChatGptDesktopTargetMetadata target,
        ConversationBoxState boxState,
        DateTimeOffset observedAt,
        CancellationToken cancellationToken);
}

public interface ICodexNetworkHealthProbe
{
    Task<CodexNetworkHealthAssessment> CheckAsync(CancellationToken cancellationToken);
}

/// <summary>Separates real elapsed backoff from mechanics that must be observed immediately.</summary>
public interface IConversationRecoveryClock
{
    /// <summary>
    /// Exposing time through this interface lets tests advance the clock without real waiting.
    /// </summary>
    DateTimeOffset UtcNow { get; }

    Task DelayAsync(TimeSpan delay, CancellationToken cancellationToken);
}

/// <summary>
/// Durable records persist only hashed locators and a comparable opaque progress digest. No source text,
/// screenshot bytes, thread title, or desktop process/window metadata is stored.
/// </summary>
public interface IConversationRecoveryStore
{
    /// <summary>
    /// Samples are looked up by all four keys, so a change to any fingerprint starts a fresh
    /// baseline.
    /// </summary>
    ConversationActivitySample? ReadLatestSample(
        string loopId,
        string roundId,
        string targetFingerprint,
        string threadFingerprint);

    void SaveLatestSample(ConversationActivitySample sample);

    /// <summary>
    /// Lets the caller skip a round that has already recovered, so recovery runs at most once per
    /// loop and round.
    /// </summary>
    bool HasSuccessfulRecovery(string loopId, string roundId);

    void AppendRecovery(ConversationRecoveryAuditEntry entry);

    IReadOnlyList<ConversationRecoveryAuditEntry> ReadRecoveries(string loopId);
}
