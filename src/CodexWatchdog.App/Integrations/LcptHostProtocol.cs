/*
 * Builds JSON request strings for a fixed set of host operations, picks a timeout for each, and
 * defines a record for status fields.
 */
using System.Text.Json;

namespace CodexWatchdog.App.Integrations;

public sealed record LcptHostSnapshot(
    string Version,
    string InstanceId,
    string State,
    bool Paused,
    bool Configured,
    string Runtime,
    bool DesktopRunning,
    long PendingCount);

public static class LcptHostProtocol
{
    public static readonly string[] Operations =
    ["status", "start", "pause", "resume", "open-config", "exit"];

    public static string Request(string operation)
    {
        // The match is ordinal and case-sensitive, so "Status" throws.
        if (!Operations.Contains(operation, StringComparer.Ordinal))
            throw new ArgumentException("Invalid LCpt operation.", nameof(operation));
        // The other operations serialize to an empty payload, such as
        // {"operation":"start","payload":{}}.
        return operation == "open-config"
            ? """{"operation":"open-config","payload":{"page":"settings"}}"""
            : JsonSerializer.Serialize(new { operation, payload = new { } });
    }

    /// <summary>
    /// Names are not validated here; unknown names get 90 seconds.
    /// </summary>
    public static TimeSpan Deadline(string operation) => operation switch
    {
        "status" => TimeSpan.FromSeconds(20),
        "pause" or "exit" => TimeSpan.FromSeconds(150),
        _ => TimeSpan.FromSeconds(90)
    };
}
