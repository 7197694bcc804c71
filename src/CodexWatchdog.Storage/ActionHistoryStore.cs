/*
 * Keeps an action history as a JSON Lines file. Append writes one serialized entry per line,
 * creating the parent directory first. ReadLatest walks the lines from last to first, skips blank
 * or unparsable lines, and returns up to count of the newest entries.
 */
using System.Text.Json;
using CodexWatchdog.Core;

namespace CodexWatchdog.Storage;

public static class ActionHistoryStore
{
    public static void Append(string historyPath, ActionHistoryEntry entry)
    {
        var parent = Path.GetDirectoryName(historyPath);
        if (!string.IsNullOrWhiteSpace(parent))
            Directory.CreateDirectory(parent);

        File.AppendAllText(historyPath, JsonSerializer.Serialize(entry, WatchdogJson.Options) + Environment.NewLine);
    }

    public static IReadOnlyList<ActionHistoryEntry> ReadLatest(string historyPath, int count)
    {
        if (count <= 0 || !File.Exists(historyPath))
            return [];

        // Reverse buffers every line before Take can stop, so the whole file is read even when
        // count is 1.
        return File.ReadLines(historyPath)
            .Reverse()
            .Select(TryDeserialize)
            .Where(entry => entry is not null)
            .Cast<ActionHistoryEntry>()
            .Take(count)
            .ToArray();
    }

    private static ActionHistoryEntry? TryDeserialize(string line)
    {
        if (string.IsNullOrWhiteSpace(line))
            return null;

        try
        {
            return JsonSerializer.Deserialize<ActionHistoryEntry>(line, WatchdogJson.Options);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
