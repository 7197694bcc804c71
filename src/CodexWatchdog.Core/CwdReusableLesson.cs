/*
 * Defines a lesson record whose review state defaults to unreviewed.
 */
namespace CodexWatchdog.Core;

public sealed record CwdReusableLesson(
    string LessonId,
    string SituationId,
    string MethodId,
    string Outcome,
    IReadOnlyList<string> EvidenceRefs)
{
    public string ReviewState { get; init; } = "unreviewed_codex_report";
}
