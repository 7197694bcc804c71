using System.Text.Json;
using System.Text.Json.Serialization;

namespace CodexWatchdog.Core;

/// <summary>
/// The wire identity of the diagnostic box; the values are CwdDiagnosticBoxProtocol's.
/// </summary>
public static class CwdDiagnosticBoxLayout
{
    public const string BoxProtocolVersion = CwdDiagnosticBoxProtocol.Version;
    public const string BoxId = CwdDiagnosticBoxProtocol.BoxId;
}

/// <summary>
/// A diagnostic receipt that passed CwdDiagnosticBoxProtocol.TryParseReceipt: the correlation
/// fields come from the expected request, the rest from the receipt. It is an unverified
/// self-report until a fresh verification checks it.
/// </summary>
public sealed record CwdDiagnosticBoxReceipt
{
    public string PackageId { get; init; } = "";
    public string PackageSha256 { get; init; } = "";
    public string TargetId { get; init; } = "";
    public string ProblemId { get; init; } = "";
    public string RuleVersion { get; init; } = "";
    public int Attempt { get; init; }
    public CodexDiagnosticDecision Decision { get; init; }
    public string CorrectedProblemId { get; init; } = "";
    public string ReasonCode { get; init; } = "";
    public IReadOnlyList<string> EvidenceRefs { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> CauseIds { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> ActionIds { get; init; } = Array.Empty<string>();
    public bool ChangeAttempted { get; init; }
    public bool BackupAvailable { get; init; }
    public bool RollbackAvailable { get; init; }
    public IReadOnlyList<string> VerificationRequestIds { get; init; } = Array.Empty<string>();
    public CodexReportedDiagnosticResult ReportedResult { get; init; }
    public string NextStepCode { get; init; } = "";
    public string StopReasonCode { get; init; } = "";
    public bool NeedsOwnerConfirmation { get; init; }
}
