/*
 * Declares the data carried by a step result message: a lesson candidate record and a step result
 * record that ties action results and reusable lessons to a round, package hash and authorization.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;

namespace CodexWatchdog.Core;

public sealed record LobsterReusableLessonCandidate(string LessonId, string SituationId, string ActionId, string Outcome, IReadOnlyList<string> EvidenceRefs, string ReviewState);

public sealed record LobsterStepResult
{
    /// <summary>
    /// The protocol, box and message-type defaults apply unless an initializer overrides them.
    /// </summary>
    public string ProtocolVersion { get; init; } = "cwd.box.v3";
    public string BoxId { get; init; } = "cwd-treatment";
    public string MessageType { get; init; } = "step_result";
    /// <summary>
    /// Identifiers default to empty strings, never null.
    /// </summary>
    public string TargetId { get; init; } = "";
    public string RoundId { get; init; } = "";
    public string PackageSha256 { get; init; } = "";
    public string AdjudicationId { get; init; } = "";
    public string AuthorizationId { get; init; } = "";
    public string AuthorizationSha256 { get; init; } = "";
    /// <summary>
    /// Left unset, this holds default(DateTimeOffset), the minimum value.
    /// </summary>
    public DateTimeOffset AuthorizationExpiresAt { get; init; }
    /// <summary>
    /// Empty arrays keep both lists non-null when omitted.
    /// </summary>
    public IReadOnlyList<LobsterStepActionResult> ActionResults { get; init; } = Array.Empty<LobsterStepActionResult>();
    public IReadOnlyList<LobsterReusableLessonCandidate> ReusableLessons { get; init; } = Array.Empty<LobsterReusableLessonCandidate>();
}
