using System.Net.Http.Json;
using CodexWatchdog.Core;

namespace CodexWatchdog.Storage;

/// <summary>
/// Posts each pending queued report as JSON to the feedback endpoint. A 2xx reply marks the entry
/// sent; any other reply or a network failure keeps it pending and records the error.
/// </summary>
public static class FeedbackSender
{
    public static async Task<FeedbackSendResult> SendPendingAsync(
        string queuePath,
        FeedbackConfig config,
        HttpClient httpClient,
        CancellationToken cancellationToken = default)
    {
        var entries = FeedbackQueueStore.ReadAll(queuePath).ToArray();
        int attempted = 0, sent = 0, failed = 0;
        for (var index = 0; index < entries.Length; index++)
        {
            var entry = entries[index];
            if (!string.Equals(entry.Status, "pending", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            attempted++;
            string error;
            try
            {
                using var response = await httpClient.PostAsJsonAsync(config.EndpointUrl, entry.Report, WatchdogJson.Options, cancellationToken);
                error = response.IsSuccessStatusCode ? "" : $"HTTP {(int)response.StatusCode} {response.ReasonPhrase}";
            }
            catch (Exception exception) when (exception is HttpRequestException or InvalidOperationException
                || exception is TaskCanceledException && !cancellationToken.IsCancellationRequested)
            {
                error = exception.Message;
            }

            if (error.Length == 0)
            {
                sent++;
                entries[index] = entry with { Status = "sent", SentAt = DateTimeOffset.Now, LastError = "" };
            }
            else
            {
                failed++;
                entries[index] = entry with { LastError = error };
            }
        }

        if (attempted > 0)
        {
            FeedbackQueueStore.WriteAll(queuePath, entries);
        }

        return new FeedbackSendResult(attempted, sent, failed, config.EndpointUrl);
    }
}
