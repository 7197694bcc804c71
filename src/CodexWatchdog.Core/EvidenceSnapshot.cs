/*
 * Builds one diagnostic snapshot as an immutable record. `CreateEmpty` starts it with a
 * timestamped id and a normalized collect mode. Every `With` method returns a modified copy
 * through a `with` expression and leaves the receiver unchanged, so callers must keep the returned
 * instance. Some array sections grow by one element per call, while the ledgers and repair
 * suggestions are replaced wholesale. A `with` copy is shallow, so arrays that were not touched
 * are shared between the old and new snapshot.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CodexWatchdog.Core;

public sealed record EvidenceSnapshot
{
    public int SchemaVersion { get; init; } = 17;
    public string SnapshotId { get; init; } = "";
    public DateTimeOffset CreatedAt { get; init; }
    /// <summary>
    /// The default of "quick" is the same value `CreateEmpty` falls back to for a blank mode.
    /// </summary>
    public string CollectMode { get; init; } = "quick";
    public HealthStatus OverallStatus { get; init; } = HealthStatus.Unknown;
    public ChatGptDesktopHostEvidence ChatGptDesktopHost { get; init; } = ChatGptDesktopHostEvidence.Unknown;
    /// <summary>
    /// Array sections start empty, so the `Concat` calls in the append methods have a sequence to
    /// extend on a freshly created instance.
    /// </summary>
    public CollectorResult[] CollectorResults { get; init; } = Array.Empty<CollectorResult>();
    public Finding[] Findings { get; init; } = Array.Empty<Finding>();
    public ProblemAdjudicationResult[] ProblemAdjudications { get; init; } = Array.Empty<ProblemAdjudicationResult>();
    public ProblemEvidenceContract[] ProblemEvidenceContracts { get; init; } = Array.Empty<ProblemEvidenceContract>();
    public CodexDiagnosticEvidenceFact[] DiagnosticEvidenceFacts { get; init; } = Array.Empty<CodexDiagnosticEvidenceFact>();
    public SessionLedgerEntry[] SessionLedger { get; init; } = Array.Empty<SessionLedgerEntry>();
    public TokenLedgerEntry[] TokenLedger { get; init; } = Array.Empty<TokenLedgerEntry>();
    public TokenUsageTrend TokenTrend { get; init; } = TokenUsageTrend.Empty;
    /// <summary>
    /// These sections have no initializer and hold their type's default until the matching `With`
    /// method sets them.
    /// </summary>
    public CodexConfigurationEvidence CodexConfiguration { get; init; }
    public CodexSessionEventEvidence SessionEvents { get; init; }
    public CodexSessionResumeEvidence SessionResume { get; init; }
    public PlatformEnvironmentEvidence PlatformEnvironment { get; init; }
    public WslHostBridgeEvidence WslHostBridge { get; init; }
    public ProbeRegistryEvidence ProbeRegistry { get; init; }
    public DataConfidenceEvidence DataConfidence { get; init; }
    public CodexOperationalDiagnosticsEvidence OperationalDiagnostics { get; init; }
    public CodexVoiceInputEvidence VoiceInput { get; init; }
    public HealthSummary HealthSummary { get; init; }
    public ProjectPressureEvidence ProjectPressure { get; init; }
    public RepairSuggestion[] RepairSuggestions { get; init; } = Array.Empty<RepairSuggestion>();

    public static EvidenceSnapshot CreateEmpty(string collectMode)
    {
        // A single clock read feeds both the id and `CreatedAt`, so the two always describe the
        // same instant.
        var now = DateTimeOffset.Now;
        return new EvidenceSnapshot
        {
            SnapshotId = $"snapshot-{now.UtcDateTime:yyyyMMddTHHmmssfffZ}",
            CreatedAt = now,
            CollectMode = string.IsNullOrWhiteSpace(collectMode) ? "quick" : collectMode.Trim().ToLowerInvariant(),
            OverallStatus = HealthStatus.Unknown
        };
    }

    public EvidenceSnapshot WithCollectorResult(CollectorResult result)
    {
        // A new array is allocated with the item at the end, leaving the receiver's array
        // untouched; n successive appends copy 1, 2, …, n elements.
        return this with { CollectorResults = CollectorResults.Concat(new[] { result }).ToArray() };
    }

    public EvidenceSnapshot WithChatGptDesktopHost(ChatGptDesktopHostEvidence evidence)
    {
        // Replaces the whole section; the previous value is not merged into the new one.
        return this with { ChatGptDesktopHost = evidence };
    }

    public EvidenceSnapshot WithFinding(Finding finding)
    {
        return this with { Findings = Findings.Concat(new[] { finding }).ToArray() };
    }

    public EvidenceSnapshot WithProblemAdjudication(ProblemAdjudicationResult adjudication)
    {
        return this with { ProblemAdjudications = ProblemAdjudications.Concat(new[] { adjudication }).ToArray() };
    }

    public EvidenceSnapshot WithProblemEvidenceContract(ProblemEvidenceContract contract)
    {
        return this with { ProblemEvidenceContracts = ProblemEvidenceContracts.Concat(new[] { contract }).ToArray() };
    }

    public EvidenceSnapshot WithDiagnosticEvidenceFact(CodexDiagnosticEvidenceFact fact)
    {
        return this with { DiagnosticEvidenceFacts = DiagnosticEvidenceFacts.Concat(new[] { fact }).ToArray() };
    }

    /// <summary>
    /// Both ledgers are replaced together from copies of the inputs, so later changes to the
    /// caller's lists do not reach the snapshot; a null list makes `ToArray` throw.
    /// </summary>
    public EvidenceSnapshot WithSessionLedger(IReadOnlyList<SessionLedgerEntry> sessions, IReadOnlyList<TokenLedgerEntry> tokenEntries)
    {
        return this with
        {
            SessionLedger = sessions.ToArray(),
            TokenLedger = tokenEntries.ToArray()
        };
    }

    public EvidenceSnapshot WithTokenTrend(TokenUsageTrend trend)
    {
        // The trend is stored as given and is not recomputed from the token ledger.
        return this with { TokenTrend = trend };
    }

    public EvidenceSnapshot WithCodexConfiguration(CodexConfigurationEvidence evidence)
    {
        return this with { CodexConfiguration = evidence };
    }

    public EvidenceSnapshot WithSessionEvents(CodexSessionEventEvidence evidence)
    {
        return this with { SessionEvents = evidence };
    }

    public EvidenceSnapshot WithSessionResume(CodexSessionResumeEvidence evidence)
    {
        return this with { SessionResume = evidence };
    }

    public EvidenceSnapshot WithPlatformEnvironment(PlatformEnvironmentEvidence evidence)
    {
        return this with { PlatformEnvironment = evidence };
    }

    public EvidenceSnapshot WithWslHostBridge(WslHostBridgeEvidence evidence)
    {
        return this with { WslHostBridge = evidence };
    }

    public EvidenceSnapshot WithProbeRegistry(ProbeRegistryEvidence evidence)
    {
        return this with { ProbeRegistry = evidence };
    }

    public EvidenceSnapshot WithDataConfidence(DataConfidenceEvidence evidence)
    {
        return this with { DataConfidence = evidence };
    }

    public EvidenceSnapshot WithOperationalDiagnostics(CodexOperationalDiagnosticsEvidence evidence)
    {
        return this with { OperationalDiagnostics = evidence };
    }

    public EvidenceSnapshot WithVoiceInput(CodexVoiceInputEvidence evidence)
    {
        return this with { VoiceInput = evidence };
    }

    public EvidenceSnapshot WithHealthSummary(HealthSummary summary)
    {
        return this with { HealthSummary = summary };
    }

    public EvidenceSnapshot WithProjectPressure(ProjectPressureEvidence evidence)
    {
        return this with { ProjectPressure = evidence };
    }

    public EvidenceSnapshot WithRepairSuggestions(IReadOnlyList<RepairSuggestion> suggestions)
    {
        // Unlike the findings and facts, repair suggestions are replaced rather than appended, so
        // each call discards any earlier list.
        return this with { RepairSuggestions = suggestions.ToArray() };
    }
}
