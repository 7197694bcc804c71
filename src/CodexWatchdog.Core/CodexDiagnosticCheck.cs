/*
 * Declares immutable records for a diagnostic handoff check's outcome, single evidence facts with
 * tier, role and observation time, and catalog items pairing an identifier with guidance.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace CodexWatchdog.Core;

public sealed record CodexDiagnosticCheckResult(
    CodexDiagnosticHandoffState State,
    string Reason,
    CwdDiagnosticBoxReceipt? Receipt,
    ProblemAdjudicationResult? Verification,
    bool CanOfferAnotherAttempt);

public sealed record CodexDiagnosticEvidenceFact(
    string EvidenceId,
    string SourceId,
    string FieldId,
    string Value,
    string Unit,
    ProblemEvidenceTier Tier,
    ProblemEvidenceRole Role,
    DateTimeOffset ObservedAt)
{
    /// <summary>
    /// Defaults to "metadata_only" unless an object initializer sets it, and cannot change after
    /// construction.
    /// </summary>
    public string PrivacyBoundary { get; init; } = "metadata_only";
}

public sealed record CodexDiagnosticCatalogItem(string ItemId, string Guidance);
