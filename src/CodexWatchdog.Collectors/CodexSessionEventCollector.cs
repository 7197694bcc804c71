/*
 * Reads every line of every rollout-*.jsonl file and tallies events by type, with no content kept.
 * An event's type is its payload's type (function_call, exec_command_end, token_count...), or the
 * line's own type when the payload has none. Tool quality counts tool calls (payload types ending
 * in "_call"), finished commands, failed tool results (a command ending with a non-zero exit code,
 * a patch not applied, an MCP call returning an error), approval requests and aborted turns.
 */
using System.Text.Json;
using CodexWatchdog.Core;

namespace CodexWatchdog.Collectors;

public sealed class CodexSessionEventCollector
{
    private const int TopSessionCount = 10;

    private readonly string _sessionsPath;

    public CodexSessionEventCollector(string sessionsPath)
    {
        _sessionsPath = sessionsPath;
    }

    public async Task<CollectorOutput<CodexSessionEventEvidence>> CollectAsync(CancellationToken cancellationToken)
    {
        var started = DateTimeOffset.Now;
        var exists = Directory.Exists(_sessionsPath);
        var warnings = new List<string>();
        var sessions = new List<SessionEventSummaryEntry>();
        foreach (var path in CodexSessionLedgerCollector.EnumerateRolloutFiles(_sessionsPath))
        {
            try
            {
                sessions.Add(await ReadSessionAsync(path, cancellationToken));
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                warnings.Add($"{Path.GetFileName(path)}: event scan skipped ({exception.GetType().Name})");
            }
        }

        var evidence = new CodexSessionEventEvidence(
            _sessionsPath,
            exists,
            sessions.Count,
            sessions.Sum(session => session.TotalLineCount),
            sessions.Sum(session => session.ParsedEventCount),
            sessions.Sum(session => session.InvalidJsonLineCount),
            SumQuality(sessions.Select(session => session.ToolQuality)),
            SumCounts(sessions.SelectMany(session => session.EventTypeCounts)),
            sessions
                .OrderByDescending(session => session.InvalidJsonLineCount)
                .ThenByDescending(session => session.ToolQuality.FailedToolEventCount)
                .ThenByDescending(session => session.LastObservedAt)
                .Take(TopSessionCount)
                .ToArray(),
            warnings);
        var status = !exists ? CollectorStatus.Missing : warnings.Count > 0 ? CollectorStatus.Partial : CollectorStatus.Ok;
        return new CollectorOutput<CodexSessionEventEvidence>(
            new CollectorResult("codex.session_events", status, started, DateTimeOffset.Now, sessions.Count, warnings),
            evidence);
    }

    private static async Task<SessionEventSummaryEntry> ReadSessionAsync(string path, CancellationToken cancellationToken)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        using var reader = new StreamReader(stream);
        var types = new List<string>();
        var failures = new List<string>();
        int lines = 0, invalid = 0, tools = 0, commands = 0, approvals = 0, interruptions = 0;
        DateTimeOffset? first = null, last = null;
        while (await reader.ReadLineAsync(cancellationToken) is { } line)
        {
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            lines++;
            try
            {
                using var document = JsonDocument.Parse(line);
                var root = document.RootElement;
                var payload = root.ValueKind == JsonValueKind.Object && root.TryGetProperty("payload", out var value) && value.ValueKind == JsonValueKind.Object
                    ? value
                    : default;
                var type = ReadString(payload, "type") ?? ReadString(root, "type") ?? "unknown";
                types.Add(type);
                if (ReadString(root, "timestamp") is { } text && DateTimeOffset.TryParse(text, out var time))
                {
                    first ??= time;
                    last = time;
                }

                tools += type.EndsWith("_call", StringComparison.Ordinal) ? 1 : 0;
                commands += type == "exec_command_end" ? 1 : 0;
                approvals += type.Contains("approval_request", StringComparison.Ordinal) ? 1 : 0;
                interruptions += type == "turn_aborted" ? 1 : 0;
                if (payload.ValueKind == JsonValueKind.Object && IsFailure(type, payload))
                {
                    failures.Add(type);
                }
            }
            catch (JsonException)
            {
                invalid++;
            }
        }

        var failureCounts = SumCounts(failures.Select(type => new EventTypeCount(type, 1)));
        return new SessionEventSummaryEntry(
            LiveTokenMeter.ResolveSessionId(path),
            Path.GetFileName(path),
            lines,
            types.Count,
            invalid,
            first,
            last,
            SumCounts(types.Select(type => new EventTypeCount(type, 1))),
            new ToolQualityEvidence(tools, commands, failures.Count, approvals, interruptions, failureCounts));
    }

    private static bool IsFailure(string type, JsonElement payload) => type switch
    {
        "exec_command_end" => payload.TryGetProperty("exit_code", out var code) && code.ValueKind == JsonValueKind.Number && code.TryGetInt32(out var exitCode) && exitCode != 0,
        "patch_apply_end" => payload.TryGetProperty("success", out var success) && success.ValueKind == JsonValueKind.False,
        "mcp_tool_call_end" => payload.TryGetProperty("result", out var result) && result.ValueKind == JsonValueKind.Object && result.TryGetProperty("Err", out _),
        _ => false
    };

    private static string? ReadString(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    private static EventTypeCount[] SumCounts(IEnumerable<EventTypeCount> counts) =>
        counts
            .GroupBy(count => count.EventType, StringComparer.Ordinal)
            .Select(group => new EventTypeCount(group.Key, group.Sum(count => count.Count)))
            .OrderByDescending(count => count.Count)
            .ThenBy(count => count.EventType, StringComparer.Ordinal)
            .ToArray();

    private static ToolQualityEvidence SumQuality(IEnumerable<ToolQualityEvidence> qualities)
    {
        var all = qualities.ToArray();
        return new ToolQualityEvidence(
            all.Sum(quality => quality.ToolEventCount),
            all.Sum(quality => quality.CommandExecutionCount),
            all.Sum(quality => quality.FailedToolEventCount),
            all.Sum(quality => quality.ApprovalEventCount),
            all.Sum(quality => quality.InterruptionEventCount),
            SumCounts(all.SelectMany(quality => quality.FailureTypeCounts)));
    }
}
