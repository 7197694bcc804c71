using System.Text.Json;
using CodexWatchdog.Core;

namespace CodexWatchdog.Storage;

/// <summary>
/// The feedback queue: one QueuedFeedbackReport as JSON per line. A report stays "pending" until
/// a send succeeds and marks it "sent"; a failed send keeps it pending with LastError set.
/// Unparsable lines are skipped on read and dropped when the queue is rewritten.
/// </summary>
public static class FeedbackQueueStore
{
    public static QueuedFeedbackReport Enqueue(string queuePath, FeedbackReport report)
    {
        var entry = new QueuedFeedbackReport { Report = report, QueuedAt = DateTimeOffset.Now };
        var directory = Path.GetDirectoryName(queuePath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        File.AppendAllText(queuePath, JsonSerializer.Serialize(entry, WatchdogJson.Options) + Environment.NewLine);
        return entry;
    }

    public static IReadOnlyList<QueuedFeedbackReport> ReadAll(string queuePath)
    {
        if (!File.Exists(queuePath))
        {
            return [];
        }

        return File.ReadLines(queuePath)
            .Select(TryDeserialize)
            .OfType<QueuedFeedbackReport>()
            .ToArray();
    }

    public static IReadOnlyList<QueuedFeedbackReport> ReadPending(string queuePath)
    {
        return ReadAll(queuePath)
            .Where(entry => string.Equals(entry.Status, "pending", StringComparison.OrdinalIgnoreCase))
            .ToArray();
    }

    /// <summary>
    /// Replaces the whole queue through a temporary file beside it, so a reader never sees half of it.
    /// </summary>
    internal static void WriteAll(string queuePath, IEnumerable<QueuedFeedbackReport> entries)
    {
        var temporaryPath = queuePath + ".tmp";
        File.WriteAllLines(temporaryPath, entries.Select(entry => JsonSerializer.Serialize(entry, WatchdogJson.Options)));
        File.Move(temporaryPath, queuePath, overwrite: true);
    }

    private static QueuedFeedbackReport? TryDeserialize(string line)
    {
        if (string.IsNullOrWhiteSpace(line))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<QueuedFeedbackReport>(line, WatchdogJson.Options);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
