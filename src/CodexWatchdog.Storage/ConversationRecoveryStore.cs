/*
 * Keeps the latest conversation activity sample as one JSON file that each save overwrites, and
 * appends recovery audit entries as one JSON envelope per line to a second file. Both write paths
 * validate first and throw ArgumentException, and the same checks run again on read. The sample
 * read returns null unless the stored sample is valid and every id and fingerprint matches
 * exactly. The audit read skips lines that fail to parse or validate, and HasSuccessfulRecovery
 * filters its result by round.
 */
using System.Text.Json;
using CodexWatchdog.Core;

namespace CodexWatchdog.Storage;

/// <summary>
/// Persists exact-target conversation activity baselines and bounded recovery audit envelopes.
/// These records are optional evidence only; callers must treat unreadable or invalid files as missing
/// without deleting the owner-scoped files.
/// </summary>
public sealed class ConversationRecoveryStore : IConversationRecoveryStore
{
    /// <summary>
    /// Bounds Reason in ValidateAudit, so a 257-character reason is rejected on append and skipped
    /// on read.
    /// </summary>
    private const int MaxReasonLength = 256;
    private readonly string _statePath;
    private readonly string _auditPath;

    public ConversationRecoveryStore(string statePath, string auditPath)
    {
        // Resolving both paths once, at construction, pins them to the working directory of that
        // moment.
        _statePath = Path.GetFullPath(statePath);
        _auditPath = Path.GetFullPath(auditPath);
    }

    public ConversationActivitySample? ReadLatestSample(
        string loopId,
        string roundId,
        string targetFingerprint,
        string threadFingerprint)
    {
        if (!File.Exists(_statePath))
            return null;
        try
        {
            var sample = JsonSerializer.Deserialize<ConversationActivitySample>(
                File.ReadAllText(_statePath),
                WatchdogJson.Options);
            // An invalid stored sample gives the same null as a mismatched one, and the file is
            // left in place.
            return sample is not null && IsValidSample(sample)
                && string.Equals(sample.LoopId, loopId, StringComparison.Ordinal)
                && string.Equals(sample.RoundId, roundId, StringComparison.Ordinal)
                && string.Equals(sample.TargetFingerprint, targetFingerprint, StringComparison.Ordinal)
                && string.Equals(sample.ThreadFingerprint, threadFingerprint, StringComparison.Ordinal)
                ? sample
                : null;
        }
        catch (Exception exc) when (exc is JsonException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public void SaveLatestSample(ConversationActivitySample sample)
    {
        if (!IsValidSample(sample)) throw new ArgumentException("Conversation activity sample is invalid.", nameof(sample));
        EnsureParent(_statePath);
        // The whole file is replaced, so only one sample exists across all loops and rounds;
        // saving for another loop makes ReadLatestSample return null for the previous one.
        File.WriteAllText(_statePath, JsonSerializer.Serialize(sample, WatchdogJson.Options));
    }

    /// <summary>
    /// ValidateAudit already forces StopVerified and ContinueAccepted for the
    /// RecoveredAwaitingResult state, so any entry that loads in that state for the round satisfies
    /// this check.
    /// </summary>
    public bool HasSuccessfulRecovery(string loopId, string roundId)
        => ReadRecoveries(loopId).Any(entry =>
            string.Equals(entry.RoundId, roundId, StringComparison.Ordinal)
            && entry.StopVerified
            && entry.ContinueAccepted
            && string.Equals(entry.State, "RecoveredAwaitingResult", StringComparison.Ordinal));

    public void AppendRecovery(ConversationRecoveryAuditEntry entry)
    {
        ValidateAudit(entry);
        EnsureParent(_auditPath);
        // The fixed record type tag lets TryDeserialize discard lines carrying any other tag.
        var envelope = new ConversationRecoveryAuditEnvelope("conversation_recovery", entry);
        File.AppendAllText(_auditPath, JsonSerializer.Serialize(envelope, WatchdogJson.Options)
            + Environment.NewLine);
    }

    public IReadOnlyList<ConversationRecoveryAuditEntry> ReadRecoveries(string loopId)
    {
        // An invalid loop id yields an empty list rather than an exception.
        if (!CwdTreatmentBoxProtocol.IsValidCorrelationId(loopId) || !File.Exists(_auditPath))
            return Array.Empty<ConversationRecoveryAuditEntry>();
        // Null results from TryDeserialize pass through Cast and are dropped by Where; OrderBy is
        // stable, so entries with equal CreatedAt keep file order.
        return File.ReadLines(_auditPath)
            .Select(TryDeserialize)
            .Cast<ConversationRecoveryAuditEntry>()
            .Where(entry => entry is not null && string.Equals(entry.LoopId, loopId, StringComparison.Ordinal))
            .OrderBy(static entry => entry.CreatedAt)
            .ToArray();
    }

    private static ConversationRecoveryAuditEntry? TryDeserialize(string line)
    {
        if (string.IsNullOrWhiteSpace(line)) return null;
        try
        {
            var envelope = JsonSerializer.Deserialize<ConversationRecoveryAuditEnvelope>(line, WatchdogJson.Options);
            // Requires the exact tag and a non-null entry before validation runs.
            if (envelope is not { RecordType: "conversation_recovery", Entry: { } entry })
                return null;
            ValidateAudit(entry);
            return entry;
        }
        catch (Exception exc) when (exc is JsonException or ArgumentException or IOException) { return null; }
    }

    private static bool IsValidSample(ConversationActivitySample sample)
        => sample is not null
            && CwdTreatmentBoxProtocol.IsValidCorrelationId(sample.LoopId)
            && CwdTreatmentBoxProtocol.IsValidCorrelationId(sample.RoundId)
            && ConversationFingerprint.IsValid(sample.TargetFingerprint)
            && ConversationFingerprint.IsValid(sample.ThreadFingerprint)
            && Enum.IsDefined(typeof(ConversationBoxState), sample.BoxState)
            && sample.RolloutLength >= 0L
            && sample.ObservedAt != default
            && sample.PendingSince != default
            && sample.RolloutLastWriteUtc != default;

    /// <summary>
    /// The state check round-trips the name: a numeric string such as "3" may parse, but its
    /// ToString differs, so it is rejected. ContinueAccepted requires StopVerified and a 2xx
    /// status: 204 passes, 302 fails.
    /// </summary>
    private static void ValidateAudit(ConversationRecoveryAuditEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        if (!CwdTreatmentBoxProtocol.IsValidCorrelationId(entry.LoopId)
            || !CwdTreatmentBoxProtocol.IsValidCorrelationId(entry.RoundId)
            || !ConversationFingerprint.IsValid(entry.TargetFingerprint)
            || !ConversationFingerprint.IsValid(entry.ThreadFingerprint)
            || !Enum.TryParse<StalledConversationRecoveryState>(entry.State, ignoreCase: false, out var state)
            || !string.Equals(state.ToString(), entry.State, StringComparison.Ordinal)
            || string.IsNullOrWhiteSpace(entry.Reason)
            || entry.Reason.Length > MaxReasonLength
            || entry.Reason.Any(char.IsControl)
            || entry.ContinueStatusCode is < 0 or > 999
            || (entry.StopVerified && !entry.StopRequested)
            || (entry.ContinueAccepted && (!entry.StopVerified || entry.ContinueStatusCode < 200 || entry.ContinueStatusCode >= 300))
            || (string.Equals(entry.State, "RecoveredAwaitingResult", StringComparison.Ordinal)
                && (!entry.StopRequested || !entry.StopVerified || !entry.ContinueAccepted)))
        {
            throw new ArgumentException("Conversation recovery audit entry is invalid.", nameof(entry));
        }
    }

    private static void EnsureParent(string path)
    {
        var parent = Path.GetDirectoryName(path);
        // A root-level path has no parent directory, so nothing is created for it.
        if (!string.IsNullOrWhiteSpace(parent))
            Directory.CreateDirectory(parent);
    }

    private sealed record ConversationRecoveryAuditEnvelope(
        string RecordType,
        ConversationRecoveryAuditEntry Entry);
}
