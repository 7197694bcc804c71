/*
 * Immutable records for diagnostic data: observed signals, the judgment on each, per-log-file scan
 * counts and keyword hit counts.
 */
using System.Text.Json;

namespace CodexWatchdog.Core;

/// <summary>
/// The flags and status codes default to null, so callers can leave them out when a signal has
/// none.
/// </summary>
public sealed record CodexOfficialObservation(
    string EvidenceId,
    string SourceId,
    string ProtocolVersion,
    CodexOfficialSignalKind SignalKind,
    string Value,
    DateTimeOffset? ObservedAt,
    IReadOnlyList<string>? ActiveFlags = null,
    int? HttpStatusCode = null,
    int? RpcErrorCode = null);

/// <summary>
/// Failure, malfunction and retryable are separate flags, so any mix of them can be recorded.
/// </summary>
public sealed record CodexOfficialEvidenceMapping(
    ProblemEvidenceReference Evidence,
    string ProtocolVersion,
    CodexOfficialDisposition Disposition,
    string ReasonCode,
    bool IsOperationFailure,
    bool IsCodexMalfunction,
    bool Retryable,
    int? HttpStatusCode,
    int? RpcErrorCode);

public sealed record LogFileDiagnosticEntry(
    string FileName,
    long FileBytes,
    int ScannedLineCount,
    int ErrorLikeLineCount,
    int WarningLikeLineCount,
    DateTimeOffset? LastWriteTime);

public sealed record DiagnosticKeywordCount(string Keyword, int Count);
