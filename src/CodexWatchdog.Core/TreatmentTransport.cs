/*
 * Declares the immutable message shape for a treatment box exchange and the context carried
 * between attempts. The request defaults to protocol cwd.box.v2, box cwd-treatment, the first
 * attempt, baseline escalation and metadata only, and every list starts empty rather than null.
 */
namespace CodexWatchdog.Core;
/// <summary>
/// Attempt, escalation and previous round details are positional and required, while situation and
/// evidence ids are optional init properties defaulting to empty.
/// </summary>
public sealed record CwdTreatmentBoxContext(int Attempt, string EscalationLevel, string PreviousRoundId, string PreviousOutcome, IReadOnlyList<string> PriorActionIds)
{
  public IReadOnlyList<string> SituationIds { get; init; } = [];
  public IReadOnlyList<string> EvidenceIds { get; init; } = [];
}
public sealed record CwdTreatmentBoxRequest
{
  public string ProtocolVersion { get; init; } = "cwd.box.v2";
  public string BoxId { get; init; } = "cwd-treatment";
  public string MessageType { get; init; } = "";
  public string TargetId { get; init; } = "";
  public string RoundId { get; init; } = "";
  public int Attempt { get; init; } = 1;
  public bool MetadataOnly { get; init; } = true;
  public IReadOnlyList<string> FindingIds { get; init; } = [];
  public IReadOnlyList<string> RecommendedMethodIds { get; init; } = [];
  public string EscalationLevel { get; init; } = "baseline";
  public string PreviousRoundId { get; init; } = "";
  public string PreviousOutcome { get; init; } = "";
  public IReadOnlyList<string> PriorActionIds { get; init; } = [];
  public IReadOnlyList<string> SituationIds { get; init; } = [];
  public IReadOnlyList<string> EvidenceIds { get; init; } = [];
  public string ControlAction { get; init; } = "";
}
