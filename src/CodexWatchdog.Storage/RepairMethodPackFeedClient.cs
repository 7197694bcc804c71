/*
 * Downloads a repair method pack manifest from a feed URL and deserializes it with the shared
 * watchdog JSON options.
 */
using CodexWatchdog.Core;

namespace CodexWatchdog.Storage;

public static class RepairMethodPackFeedClient
{
    public static async Task<RepairMethodPackManifest> ReadManifestAsync(string feedUrl, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(feedUrl))
        {
            throw new InvalidOperationException("Repair method feed URL is required.");
        }

        var text = await UpdateFeedClient.ReadTextAsync(feedUrl, cancellationToken);
        // A JSON null body deserializes to null, which becomes an exception, so callers never
        // receive a null manifest.
        return System.Text.Json.JsonSerializer.Deserialize<RepairMethodPackManifest>(text, WatchdogJson.Options)
            ?? throw new InvalidOperationException("Repair method manifest is empty.");
    }
}
