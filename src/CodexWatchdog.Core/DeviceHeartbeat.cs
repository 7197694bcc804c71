/*
 * Describes a device check-in report, whose product, version and channel are filled from
 * ProductInfo when the record is created, and the server's reply to sending it.
 */
namespace CodexWatchdog.Core;

public sealed record DeviceHeartbeatReport
{
    public int SchemaVersion { get; init; } = 1;
    public string Product { get; init; } = ProductInfo.Manifest.Product;
    public string Version { get; init; } = ProductInfo.Version;
    public string Channel { get; init; } = ProductInfo.Channel;
    public string AccountEmail { get; init; } = "";
    public string Plan { get; init; } = "free";
    public string Status { get; init; } = "";
    public string AnonymousInstallId { get; init; } = "";
    public string DeviceName { get; init; } = "";
    /// <summary>
    /// ObservedAt has no default, so a report that never sets it carries default(DateTimeOffset).
    /// </summary>
    public DateTimeOffset ObservedAt { get; init; }
    public FeedbackPlatformSummary Platform { get; init; } = FeedbackPlatformSummary.Empty;
}

public sealed record DeviceHeartbeatSendResult(
    bool Accepted,
    int StatusCode,
    string EndpointUrl,
    string Error);
