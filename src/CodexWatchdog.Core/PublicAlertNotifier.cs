/*
 * Defines immutable records for queued feedback reports, send tallies, findings with evidence and
 * health summaries, plus a redactor for shared text. Redact masks token-like strings first, then
 * Windows and Unix user-directory paths.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace CodexWatchdog.Core;

public sealed record QueuedFeedbackReport
{

    public FeedbackReport Report { get; init; } = new();
    /// <summary>
    /// Starts as "pending"; nothing here sets any other value.
    /// </summary>
    public string Status { get; init; } = "pending";
    public DateTimeOffset QueuedAt { get; init; }
    public DateTimeOffset? SentAt { get; init; }
    public string LastError { get; init; } = "";
}
public sealed record FeedbackSendResult(
    int Attempted,
    int Sent,
    int Failed,
    string EndpointUrl);
public static partial class FeedbackSanitizer
{
    /// <summary>
    /// Null, empty or whitespace-only input returns "" rather than null. For example, "key sk-abc
    /// in C:\Users\x\a.txt" becomes "key &lt;redacted:secret&gt; in &lt;redacted:path&gt;".
    /// </summary>
    public static string Redact(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "";
        }

        var text = SecretRegex().Replace(value, "<redacted:secret>");
        text = WindowsUserPathRegex().Replace(text, "<redacted:path>");
        text = UnixUserPathRegex().Replace(text, "<redacted:path>");
        return text;
    }

    [GeneratedRegex(@"(?i)\b(sk-[a-z0-9_\-]+|gh[pousr]_[a-z0-9_\-]+|cfut_[a-z0-9_\-]+)\b")]
    private static partial Regex SecretRegex();

    [GeneratedRegex(@"(?i)[a-z]:\\users\\[^\\\s]+\\[^\s""']*")]
    private static partial Regex WindowsUserPathRegex();

    /// <summary>
    /// A user-directory path is masked only when a slash follows the name, so a bare "/home/name"
    /// is left unchanged; matching runs to whitespace or a quote.
    /// </summary>
    [GeneratedRegex(@"(?i)/(users|home)/[^/\s]+/[^\s""']*")]
    private static partial Regex UnixUserPathRegex();
}
public sealed record Finding(
    string FindingId,
    string Title,
    FindingSeverity Severity,
    string Dimension,
    double Confidence,
    string Impact)
{
    public FindingEvidenceFact[] Evidence { get; init; } = [];
}
public sealed record HealthSummary(
    string Status,
    int Score,
    string Headline,
    string Detail,
    string PrimaryDimension,
    IReadOnlyList<string> ReasonCodes)
{
    public ProblemAdjudicationState ProblemState { get; init; }
    public CrossSourceVerificationState EvidenceVerificationState { get; init; }

}
