using System.Security.Cryptography;
using System.Text.RegularExpressions;
using CodexWatchdog.Core;

namespace CodexWatchdog.Storage;

/// <summary>
/// Reads a Codex error runbook or report and keeps only what a feedback report may carry: the
/// error kinds named in it (words ending in Error or Exception, and errno codes such as
/// ECONNRESET), the last exit code written as 0x plus eight hex digits, the last error line and
/// its target, all redacted, plus a SHA-256 of each source file. The file text itself is not sent.
/// </summary>
public static partial class CodexErrorFeedbackBuilder
{
    public static FeedbackCodexErrorReportSummary Build(string machineLabel, IReadOnlyList<string> sourcePaths)
    {
        var lines = new List<string>();
        var hashes = new List<string>();
        foreach (var path in sourcePaths)
        {
            var bytes = File.ReadAllBytes(path);
            hashes.Add(Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant());
            lines.AddRange(System.Text.Encoding.UTF8.GetString(bytes).Split('\n'));
        }

        var errorLines = lines.Where(line => ErrorKindRegex().IsMatch(line) || line.Contains("error", StringComparison.OrdinalIgnoreCase)).ToArray();
        var latest = errorLines.LastOrDefault()?.Trim() ?? "";
        var kinds = errorLines.SelectMany(line => ErrorKindRegex().Matches(line).Select(match => match.Value)).ToArray();
        var directKind = ErrorKindRegex().Matches(latest).Select(match => match.Value).LastOrDefault() ?? kinds.LastOrDefault() ?? "";
        var exitHex = lines.SelectMany(line => ExitHexRegex().Matches(line).Select(match => match.Value)).LastOrDefault() ?? "";
        var target = lines.Select(line => TargetRegex().Match(line)).Where(match => match.Success).Select(match => match.Groups[1].Value).LastOrDefault() ?? "";
        var latestMessage = Shorten(FeedbackSanitizer.Redact(latest));
        var summary = $"Codex error report from {FeedbackSanitizer.Redact(machineLabel)}: {(directKind.Length == 0 ? "unclassified error" : directKind)}"
            + (exitHex.Length == 0 ? "" : $" (exit {exitHex})")
            + (latestMessage.Length == 0 ? "." : $" - {latestMessage}");
        return new FeedbackCodexErrorReportSummary
        {
            ReportType = "codex_error_report",
            MachineLabel = FeedbackSanitizer.Redact(machineLabel),
            DirectErrorKind = directKind,
            ExitHex = exitHex.ToUpperInvariant().Replace("0X", "0x"),
            LatestTarget = Shorten(FeedbackSanitizer.Redact(target)),
            LatestMessage = latestMessage,
            SanitizedSummary = summary,
            BackgroundErrorKinds = kinds.Where(kind => kind != directKind).Distinct(StringComparer.Ordinal).ToArray(),
            SourceHashes = hashes.ToArray()
        };
    }

    public static FeedbackReport AttachToReport(FeedbackReport report, FeedbackCodexErrorReportSummary summary)
    {
        return report with { CodexErrorReport = summary };
    }

    private static string Shorten(string value) => value.Length <= 240 ? value : value[..240];

    [GeneratedRegex(@"\b([A-Z][A-Za-z]*(Error|Exception)|E(?!RROR\b)[A-Z]{4,})\b")]
    private static partial Regex ErrorKindRegex();

    [GeneratedRegex(@"\b0[xX][0-9A-Fa-f]{8}\b")]
    private static partial Regex ExitHexRegex();

    [GeneratedRegex(@"(?i)\btarget\s*[:=]\s*[""']?([^\s""',]+)")]
    private static partial Regex TargetRegex();
}
