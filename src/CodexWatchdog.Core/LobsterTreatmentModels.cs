namespace CodexWatchdog.Core;

/// <summary>
/// The wire identity of the two-stage treatment box; the values are LobsterTreatmentBoxProtocol's.
/// </summary>
public static class LobsterWirePolicy
{
    public const string ProtocolVersion = LobsterTreatmentBoxProtocol.Version;
    public const string BoxId = LobsterTreatmentBoxProtocol.BoxId;
    public const string AdjudicationRequest = LobsterTreatmentBoxProtocol.AdjudicationRequestMessageType;
    public const string AdjudicationResult = LobsterTreatmentBoxProtocol.AdjudicationResultMessageType;
}

public static class RuleVersion
{
    public const string Current = LobsterTreatmentCatalog.ProtocolVersion;
}

/// <summary>
/// One numbered rule of the mandatory treatment protocol.
/// </summary>
public sealed record LobsterProtocolRule(
    int Number,
    string RuleId,
    string Version,
    string Text);

/// <summary>
/// One candidate solution of a guidance entry; TargetSpecific marks a solution that acts on the
/// exact observed target rather than on shared state.
/// </summary>
public sealed record LobsterGuidanceSolution(
    string SolutionId,
    string Description,
    bool TargetSpecific,
    string ActionId,
    string SafetyLevel,
    bool RequiresOwnerConfirmation,
    bool RequiresBackup,
    bool RequiresRollback);

/// <summary>
/// Like LobsterHandoffVerificationClaimResult: the claim disposition with the claim record, the
/// terminal record already written, and the execution lease handed to the claimant.
/// </summary>
public sealed record LobsterVerificationClaimResult(
    LobsterVerificationClaimDisposition Disposition,
    LobsterTreatmentAuditRecord? Claim,
    LobsterTreatmentAuditRecord? Terminal,
    ILobsterVerificationExecutionLease? ExecutionLease)
{
    public ILobsterVerificationExecutionLease? ExecutionLease { get; set; } = ExecutionLease;
}

/// <summary>
/// Like TreatmentExperienceRecord, for one authorized two-stage step: what was reviewed, what ran
/// and how fresh verification judged it. Never eligible for upload.
/// </summary>
public sealed record LobsterTreatmentExperienceRecord
{
    public int SchemaVersion { get; init; } = 1;
    public required DateTimeOffset CreatedAt { get; init; }
    public string ProtocolVersion { get; init; } = LobsterTreatmentBoxProtocol.Version;
    public string RuleVersion { get; init; } = CodexWatchdog.Core.RuleVersion.Current;
    public string TargetId { get; init; } = "";
    public string RoundId { get; init; } = "";
    public string PackageSha256 { get; init; } = "";
    public string AdjudicationId { get; init; } = "";
    public string AuthorizationId { get; init; } = "";
    public string SituationId { get; init; } = "";
    public string ActionId { get; init; } = "";
    public IReadOnlyList<string> EvidenceIds { get; init; } = Array.Empty<string>();
    public IReadOnlyList<LobsterAdjudicationReview> ReviewDecisions { get; init; } = Array.Empty<LobsterAdjudicationReview>();
    public string ActionOutcome { get; init; } = "unknown";
    public string FreshVerificationState { get; init; } = "Unknown";
    public IReadOnlyList<LobsterReusableLessonCandidate> ReusableLessons { get; init; } = Array.Empty<LobsterReusableLessonCandidate>();
    public bool UploadEligible { get; init; }
}
