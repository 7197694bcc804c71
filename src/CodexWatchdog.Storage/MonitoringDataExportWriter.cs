/*
 * Turns a monitoring export summary into either a JSON string or a Markdown report. WriteJson
 * serializes the summary with the shared watchdog options and blanks the token fields when usage
 * is unavailable. WriteMarkdown writes fixed sections in order: header, Status, Token Usage,
 * Project Pressure, Repair Suggestions and Targets. Small private helpers turn empty text,
 * booleans, rates and model shares into display strings. The two writers share no state, so either
 * can be called alone and in any order.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using CodexWatchdog.Core;

namespace CodexWatchdog.Storage;

public static class MonitoringDataExportWriter
{
    public static string WriteJson(MonitoringDataExportSummary summary)
    {
        // If serialization yields null, an empty object is used, so the null assignments and
        // ToJsonString below still have an object to work on.
        var jsonObject = JsonSerializer.SerializeToNode(summary, WatchdogJson.Options)?.AsObject()
            ?? new JsonObject();
        // When usage is unavailable, these keys are forced to JSON null, so readers see unknown
        // rather than whatever numbers the summary holds; keys that are not already present are
        // added.
        if (!summary.TokenUsageAvailable)
        {
            jsonObject["input_tokens"] = null;
            jsonObject["cached_input_tokens"] = null;
            jsonObject["output_tokens"] = null;
            jsonObject["reasoning_output_tokens"] = null;
            jsonObject["total_tokens"] = null;
            jsonObject["top_token_session_id"] = null;
            jsonObject["top_token_session_tokens"] = null;
        }

        return jsonObject.ToJsonString(WatchdogJson.Options);
    }

    public static string WriteMarkdown(MonitoringDataExportSummary summary)
    {
        var builder = new StringBuilder();
        builder.AppendLine($"# LCwd {summary.Period} Data");
        builder.AppendLine();
        builder.AppendLine($"- Period: {summary.Period}");
        // Both ends use the same pattern with offset, and the end is exclusive, so a one-day
        // window runs from midnight to the next midnight.
        builder.AppendLine($"- Window: {summary.WindowStart:yyyy-MM-dd HH:mm:ss zzz} to {summary.WindowEndExclusive:yyyy-MM-dd HH:mm:ss zzz}");
        builder.AppendLine($"- Time Zone: {summary.TimeZoneId}");
        builder.AppendLine($"- Entries: {summary.EntryCount:N0}");
        builder.AppendLine($"- Latest Snapshot: {Blank(summary.LatestSnapshotId)}");
        builder.AppendLine();
        builder.AppendLine("## Status");
        // Counts appear in the fixed order given in the label, e.g. 10/2/0/1/0; N0 adds
        // current-culture group separators.
        builder.AppendLine($"- OK/WARN/DEGRADED/CRITICAL/UNKNOWN: {summary.OkCount:N0}/{summary.WarnCount:N0}/{summary.DegradedCount:N0}/{summary.CriticalCount:N0}/{summary.UnknownStatusCount:N0}");
        builder.AppendLine($"- Total Findings: {summary.TotalFindingCount:N0}");
        builder.AppendLine($"- Max Findings: {summary.MaxFindingCount:N0}");
        builder.AppendLine();
        builder.AppendLine("## Token Usage");
        builder.AppendLine($"- Verification: {summary.TokenVerificationState}");
        // Mirrors the JSON writer: unavailable usage prints Unknown for every token line instead
        // of numbers.
        if (!summary.TokenUsageAvailable)
        {
            builder.AppendLine("- Total Tokens: Unknown");
            builder.AppendLine("- Input/Cached/Output/Reasoning: Unknown");
            builder.AppendLine("- Cache Hit Rate: Unknown");
            builder.AppendLine("- Model Mix: Unknown");
            builder.AppendLine("- Top Token Session: Unknown");
        }
        else
        {
            builder.AppendLine($"- Total Tokens: {summary.TotalTokens:N0}");
            builder.AppendLine($"- Input/Cached/Output/Reasoning: {summary.InputTokens:N0}/{summary.CachedInputTokens:N0}/{summary.OutputTokens:N0}/{summary.ReasoningOutputTokens:N0}");
            builder.AppendLine($"- Cache Hit Rate: {FormatRate(summary.CacheHitRate)}");
            builder.AppendLine($"- Model Mix: {FormatModelMix(summary.ModelUsages, summary.TotalTokens)}");
            // The session id falls back to none when blank, but the count in parentheses is
            // printed as-is.
            builder.AppendLine($"- Top Token Session: {Blank(summary.TopTokenSessionId)} ({summary.TopTokenSessionTokens:N0})");
        }
        builder.AppendLine();
        builder.AppendLine("## Project Pressure");
        builder.AppendLine($"- Latest Source Files: {summary.LatestProjectSourceFileCount:N0}");
        builder.AppendLine($"- Latest Source Bytes: {summary.LatestProjectSourceBytes:N0}");
        builder.AppendLine($"- CodeGraph: {FormatBool(summary.LatestCodeGraphAvailable)} / index {FormatBool(summary.LatestCodeGraphHasIndex)}");
        builder.AppendLine($"- Heavy Directories: {summary.LatestProjectHeavyDirectoryCount:N0}");
        builder.AppendLine();
        builder.AppendLine("## Repair Suggestions");
        builder.AppendLine($"- Total Suggestions: {summary.TotalRepairSuggestionCount:N0}");
        builder.AppendLine($"- Top Suggestion: {Blank(summary.TopRepairSuggestionId)}");
        builder.AppendLine($"- Suggested Action: {Blank(summary.TopRepairSuggestionActionId)}");
        builder.AppendLine();
        builder.AppendLine("## Targets");
        // An empty target list still gets a section with a single none line, so the section always
        // has content.
        if (summary.TargetIds.Count == 0)
        {
            builder.AppendLine("- none");
        }
        else
        {
            foreach (var id in summary.TargetIds)
            {
                builder.AppendLine($"- {id}");
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// Null, empty and whitespace-only text all print as none.
    /// </summary>
    private static string Blank(string value) =>
        string.IsNullOrWhiteSpace(value) ? "none" : value;

    private static string FormatBool(bool value) => value ? "yes" : "no";

    /// <summary>
    /// A null rate prints Unknown; otherwise P1 gives one decimal place, e.g. 0.423 becomes 42.3%
    /// (culture-formatted).
    /// </summary>
    private static string FormatRate(double? value) =>
        value.HasValue ? $"{value.Value:P1}" : "Unknown";

    private static string FormatModelMix(IReadOnlyList<TokenModelUsage> models, long totalTokens)
    {
        // A zero or negative total would make the division meaningless, so the whole mix becomes
        // Unknown, as it does for an empty model list.
        if (models.Count == 0 || totalTokens <= 0)
        {
            return "Unknown";
        }

        // Each share is that model's total divided by the period total, e.g. 250 of 1,000 tokens
        // prints as 25.0%; a blank model name prints as Unknown.
        return string.Join(", ", models.Select(item =>
            $"{(string.IsNullOrWhiteSpace(item.Model) ? "Unknown" : item.Model)} {item.Usage.TotalTokens / (double)totalTokens:P1}"));
    }
}
