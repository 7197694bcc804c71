/*
 * Carries the inputs and outcomes of a stalled-conversation recovery as immutable records, plus a
 * flattened audit entry whose state is stored as text and whose target and thread appear only as
 * fingerprints. ConversationFingerprint turns an identifier into a SHA-256 hex digest and checks
 * that a stored value has that shape.
 */
using System.Security.Cryptography;
using System.Text;

namespace CodexWatchdog.Core;

public sealed record ConversationRecoveryContext(
    string BaseUrl,
    DateOnly Date,
    string LoopId,
    string TargetId,
    string RoundId,
    DateTimeOffset PendingSince);

public sealed record ChatGptDesktopStopResult(
    bool Requested,
    bool ForegroundVerified,
    string Reason);

public sealed record StalledConversationRecoveryResult(
    StalledConversationRecoveryState State,
    string Reason,
    bool StopRequested = false,
    bool StopVerified = false,
    bool ContinueAccepted = false);

public sealed record ConversationRecoveryAuditEntry
{
    public DateTimeOffset CreatedAt { get; init; }
    public string LoopId { get; init; } = "";
    public string RoundId { get; init; } = "";
    public string TargetFingerprint { get; init; } = "";
    public string ThreadFingerprint { get; init; } = "";
    public string State { get; init; } = "";
    public string Reason { get; init; } = "";
    public bool StopRequested { get; init; }
    public bool StopVerified { get; init; }
    public bool ContinueAccepted { get; init; }
    public int ContinueStatusCode { get; init; }
}

public static class ConversationFingerprint
{
    public static string Create(string value)
    {
        // Null, empty or whitespace-only input throws instead of hashing to a fingerprint that
        // would look valid.
        if (string.IsNullOrWhiteSpace(value))
            throw new ArgumentException(
                "Conversation fingerprint input is missing.",
                nameof(value));
        // The UTF-8 bytes hash to 32 bytes, which become 64 uppercase hex characters, so every
        // value returned here passes IsValid.
        return Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(value)));
    }

    /// <summary>
    /// Checks shape only: exactly 64 hex digits in either case, and null fails the pattern instead
    /// of throwing.
    /// </summary>
    public static bool IsValid(string value) =>
        value is { Length: 64 } && value.All(Uri.IsHexDigit);
}
