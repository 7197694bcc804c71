/*
 * Immutable records that carry a versioned library of built-in fault cases with their signal rules
 * and guidance text, plus a compact reference to one matched case.
 */
using System.Security;
using System.Text.Encodings.Web;

namespace CodexWatchdog.Core;

/// <summary>
/// Record equality compares Cases by list reference, not by content.
/// </summary>
public sealed record BuiltinFaultLibrarySnapshot(
    string SchemaVersion,
    string LibraryVersion,
    string ProductVersion,
    DateTimeOffset PublishedAt,
    IReadOnlyList<BuiltinFaultCase> Cases);

/// <summary>
/// Signal rules come in required, corroborating and exclusion lists, bounded by a minimum
/// corroborating count and a signal age limit.
/// </summary>
public sealed record BuiltinFaultCase(
    string CaseId,
    int Revision,
    string Title,
    string Scope,
    string Status,
    string SourceKind,
    string SourceReference,
    string SourceSha256,
    string SourceDocument,
    string Authority,
    bool MatchEligible,
    int MaxSignalAgeSeconds,
    IReadOnlyList<BuiltinFaultSignalRule> RequiredSignals,
    IReadOnlyList<BuiltinFaultSignalRule> CorroboratingSignals,
    int MinimumCorroboratingSignals,
    IReadOnlyList<BuiltinFaultSignalRule> ExclusionSignals,
    IReadOnlyList<string> AdvisorySteps,
    IReadOnlyList<string> VerificationSteps,
    IReadOnlyList<string> Limitations);

/// <summary>
/// Ties a match to one case revision, library version and source hash, with the ids of the matched
/// signals.
/// </summary>
public sealed record CodexFaultCaseReference(
    string CaseId,
    int Revision,
    string LibraryVersion,
    string SourceSha256,
    string Authority,
    IReadOnlyList<string> MatchedSignalIds);
