/*
 * Immutable records carry the outcome of each bootstrap step (preparation, detection, mutation,
 * verification), each pairing its flags with a free-text Reason. A journal stamps a run with its
 * manifest identity and keeps one state entry per component.
 */
namespace CodexWatchdog.Core;

public sealed record CwdBootstrapPreparation(
    bool Available,
    string PayloadSha256,
    string Reason);

public sealed record CwdBootstrapDetection(
    bool Installed,
    string? Version,
    string PayloadSha256,
    string Reason);

public sealed record CwdBootstrapMutation(
    bool Succeeded,
    bool Changed,
    string? RollbackToken,
    string Reason);

public sealed record CwdBootstrapVerification(
    bool Verified,
    string Reason);

/// <summary>
/// The detected values and RollbackToken are nullable, so an entry may leave them unset.
/// </summary>
public sealed record CwdBootstrapJournalEntry(
    string ComponentId,
    CwdBootstrapComponentState State,
    string? DetectedVersion,
    string? DetectedPayloadSha256,
    string? RollbackToken,
    string Reason,
    DateTimeOffset UpdatedAt);

/// <summary>
/// Record equality compares Entries with its type's default equality, which for most lists means by
/// reference.
/// </summary>
public sealed record CwdBootstrapJournal(
    string ManifestId,
    string ManifestVersion,
    string ManifestSha256,
    string RunId,
    CwdBootstrapRunState State,
    IReadOnlyList<CwdBootstrapJournalEntry> Entries,
    DateTimeOffset UpdatedAt);
