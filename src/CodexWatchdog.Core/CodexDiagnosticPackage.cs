/*
 * Defines immutable records for a diagnostic handoff. CodexDiagnosticPackage carries a target's
 * preliminary problem classification, its evidence facts and string ids for questions and
 * suggestions. CodexDiagnosticPackageDocument pairs a Markdown rendering with a SHA-256 string
 * supplied by its creator.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace CodexWatchdog.Core;

/// <summary>Privacy-minimized LCwd neutral diagnostic handoff.</summary>
public sealed record CodexDiagnosticPackage
{
    public string ProtocolVersion { get; init; } = "cwd.diagnostic.package.v2";
    public string PackageId { get; init; } = "";
    public string TargetId { get; init; } = "";
    public int Attempt { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
    public string ProblemId { get; init; } = "";
    public string RuleVersion { get; init; } = "";
    /// <summary>
    /// Every collection defaults to an empty array rather than null, so readers can enumerate
    /// without null checks when a creator leaves it unset.
    /// </summary>
    public IReadOnlyList<string> RequiredEvidenceIds { get; init; } = Array.Empty<string>();
    public double MaximumEvidenceAgeSeconds { get; init; }
    public double PersistenceWindowSeconds { get; init; }
    public bool BaselineRequired { get; init; }
    public ProblemAdjudicationState PreliminaryState { get; init; }
    public string ReasonCode { get; init; } = "";
    public DateTimeOffset EvaluatedAt { get; init; }
    public IReadOnlyList<CodexDiagnosticEvidenceFact> Evidence { get; init; }
        = Array.Empty<CodexDiagnosticEvidenceFact>();
    public IReadOnlyList<string> VerificationQuestionIds { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> AdvisorySuggestionIds { get; init; } = Array.Empty<string>();
    public IReadOnlyList<CodexFaultCaseReference> FaultCaseReferences { get; init; }
        = Array.Empty<CodexFaultCaseReference>();
    /// <summary>
    /// These defaults label the classification as preliminary and the content as metadata only, and
    /// their init setters let a creator override them.
    /// </summary>
    public string ClassificationAuthority { get; init; } = "preliminary_not_diagnosis";
    public string PrivacyBoundary { get; init; } = "metadata_only";
}

public sealed record CodexDiagnosticPackageDocument(string Markdown, string PackageSha256);
