using System.Text.Json;
using CodexWatchdog.Core;

namespace CodexWatchdog.Storage;

public static class ToolUsageLedgerStore
{
    /// <summary>
    /// One JSON object per line; the file is only ever appended to.
    /// </summary>
    public static void Append(string ledgerPath, ToolUsageEvent entry)
    {
        var directory = Path.GetDirectoryName(ledgerPath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // Sanitize folds newlines in the summary so each event stays on one line.
        var line = JsonSerializer.Serialize(Sanitize(entry), WatchdogJson.Options)
                   + Environment.NewLine;
        File.AppendAllText(ledgerPath, line);
    }

    public static IReadOnlyList<ToolUsageEvent> ReadLatest(string ledgerPath, int count)
    {
        // Zero or negative count, or no file, gives an empty list.
        if (count <= 0 || !File.Exists(ledgerPath))
        {
            return [];
        }

        // Reads newest first; blank or unparsable lines are skipped and do not count towards the
        // limit. The whole file is buffered by Reverse.
        return File.ReadLines(ledgerPath)
            .Reverse()
            .Select(TryDeserialize)
            .Where(entry => entry is not null)
            .Cast<ToolUsageEvent>()
            .Take(count)
            .ToArray();
    }

    private static ToolUsageEvent Sanitize(ToolUsageEvent entry)
    {
        return entry with
        {
            ToolId = entry.ToolId.Trim(),
            Action = entry.Action.Trim(),
            Result = entry.Result.Trim(),
            EffectSummary = TrimSingleLine(entry.EffectSummary, maxLength: 240)
        };
    }

    private static ToolUsageEvent? TryDeserialize(string line)
    {
        if (string.IsNullOrWhiteSpace(line))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<ToolUsageEvent>(line, WatchdogJson.Options);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static string TrimSingleLine(string value, int maxLength)
    {
        var singleLine = value
            .Replace("\r", " ", StringComparison.Ordinal)
            .Replace("\n", " ", StringComparison.Ordinal)
            .Trim();
        // Summaries are cut to 240 characters after line breaks become spaces.
        return singleLine.Length <= maxLength ? singleLine : singleLine[..maxLength];
    }
}
