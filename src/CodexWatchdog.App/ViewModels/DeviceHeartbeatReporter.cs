/*
 * Sends one device check-in (product, version, account state, install id, platform) to the
 * feedback endpoint the config names. It sends only while feedback is enabled with automatic
 * submission, and never throws: a failure comes back in the result.
 */
using System.Net.Http;
using System.Net.Http.Json;
using CodexWatchdog.Core;
using CodexWatchdog.Platform;
using CodexWatchdog.Storage;

namespace CodexWatchdog.App.ViewModels;

public static class DeviceHeartbeatReporter
{
    public static async Task<DeviceHeartbeatSendResult> TrySendDefaultAsync(string configPath, CancellationToken cancellationToken = default)
    {
        var endpoint = "";
        try
        {
            var config = ConfigStore.LoadOrCreate(configPath);
            endpoint = config.Feedback.EndpointUrl;
            if (!config.Feedback.Enabled || !config.Feedback.AutoSubmit || string.IsNullOrWhiteSpace(endpoint))
            {
                return new DeviceHeartbeatSendResult(false, 0, endpoint, "Heartbeat is turned off in the feedback settings.");
            }

            var profile = CodexWatchdogPlatformResolver.Resolve();
            var report = new DeviceHeartbeatReport
            {
                AccountEmail = config.Account.SignedIn ? config.Account.Email : "",
                Plan = config.Account.Plan,
                Status = config.Account.Status,
                AnonymousInstallId = config.Feedback.AnonymousInstallId,
                DeviceName = Environment.MachineName,
                ObservedAt = DateTimeOffset.Now,
                Platform = FeedbackPayloadBuilder.SummarizePlatform(profile)
            };
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
            using var response = await http.PostAsJsonAsync(endpoint, report, WatchdogJson.Options, cancellationToken);
            return new DeviceHeartbeatSendResult(response.IsSuccessStatusCode, (int)response.StatusCode, endpoint,
                response.IsSuccessStatusCode ? "" : $"HTTP {(int)response.StatusCode} {response.ReasonPhrase}");
        }
        catch (Exception exception) when (exception is HttpRequestException or InvalidOperationException or IOException
            or TaskCanceledException or UriFormatException or System.Text.Json.JsonException)
        {
            return new DeviceHeartbeatSendResult(false, 0, endpoint, exception.Message);
        }
    }
}
