using System.Text.Json;
using CodexWatchdog.Core;

namespace CodexWatchdog.Storage;

/// <summary>
/// The snapshot history: one SnapshotHistoryEntry as JSON per line, only ever appended to. Blank
/// or unparsable lines are skipped on read.
/// </summary>
public static class SnapshotHistoryStore
{
    public static void Append(string historyPath, SnapshotHistoryEntry entry)
    {
        var directory = Path.GetDirectoryName(historyPath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        File.AppendAllText(historyPath, JsonSerializer.Serialize(entry, WatchdogJson.Options) + Environment.NewLine);
    }

    /// <summary>
    /// Every readable entry in file order, oldest first; no file gives an empty list.
    /// </summary>
    public static IReadOnlyList<SnapshotHistoryEntry> ReadAll(string historyPath)
    {
        if (!File.Exists(historyPath))
        {
            return [];
        }

        return File.ReadLines(historyPath)
            .Select(TryDeserialize)
            .OfType<SnapshotHistoryEntry>()
            .ToArray();
    }

    /// <summary>
    /// At most maxEntries readable entries, newest line first.
    /// </summary>
    public static IReadOnlyList<SnapshotHistoryEntry> ReadLatest(string historyPath, int maxEntries)
    {
        if (maxEntries <= 0)
        {
            return [];
        }

        return ReadAll(historyPath).Reverse().Take(maxEntries).ToArray();
    }

    public static bool TryReadLatest(string historyPath, out SnapshotHistoryEntry? entry)
    {
        entry = ReadLatest(historyPath, 1).FirstOrDefault();
        return entry is not null;
    }

    private static SnapshotHistoryEntry? TryDeserialize(string line)
    {
        if (string.IsNullOrWhiteSpace(line))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<SnapshotHistoryEntry>(line, WatchdogJson.Options);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
