/*
 * Immutable record of preformatted strings for one diagnostic row, plus a confirmed-problem flag.
 */
namespace CodexWatchdog.App.ViewModels;

/// <summary>
/// Positional record, so equality compares all ten fields by value.
/// </summary>
public sealed record CwdDiagnosticRowViewModel(
    string StateText,
    string ProblemId,
    string RuleVersion,
    string ReasonCode,
    string EvidenceAgeText,
    string EvidenceQualityText,
    string EvidenceQualityDetail,
    string EvidenceIdsText,
    string LimitationText,
    bool IsConfirmedProblem);
