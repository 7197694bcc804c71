/*
 * Holds immutable settings records for update checks, repair-method packs and feedback reporting,
 * each built with its defaults by CreateDefault, plus one shared JSON options instance.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CodexWatchdog.Core;

public sealed record UpdateConfig
{
    /// <summary>
    /// Off by default, unlike the pack and feedback configs, which start enabled.
    /// </summary>
    public bool Enabled { get; init; }
    public string FeedUrl { get; init; } = "";
    public string Channel { get; init; } = "stable";
    public int CheckIntervalHours { get; init; } = 24;
    public string[] IgnoredVersions { get; init; } = Array.Empty<string>();

    public static UpdateConfig CreateDefault() => new();
}

public sealed record RepairMethodPackConfig
{
    public bool Enabled { get; init; } = true;
    public string FeedUrl { get; init; } = "";
    public string Channel { get; init; } = "stable";
    public int CheckIntervalHours { get; init; } = 24;
    public string InstalledVersion { get; init; } = "2026.06.11.0";
    public string CachePath { get; init; } = "";

    public static RepairMethodPackConfig CreateDefault() => new();
}

public sealed record FeedbackConfig
{
    public bool Enabled { get; init; } = true;
    public bool AutoSubmit { get; init; } = true;
    public string EndpointUrl { get; init; } = "https://feedback.example/api/feedback";
    /// <summary>
    /// Each new instance draws a fresh 32-hex-digit id; deserialization overwrites it with the
    /// stored value, so the id stays stable only once saved.
    /// </summary>
    public string AnonymousInstallId { get; init; } = Guid.NewGuid().ToString("N");
    public int MaxQueuedReports { get; init; } = 200;

    public static FeedbackConfig CreateDefault() => new();
}

public static class WatchdogJson
{
    /// <summary>
    /// Names go out in snake_case, so CheckIntervalHours is written as check_interval_hours.
    /// </summary>
    public static JsonSerializerOptions Options { get; } = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        WriteIndented = false,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    static WatchdogJson()
    {
        // Runs once before first use, so enums are written as their names.
        Options.Converters.Add(new JsonStringEnumConverter());
    }
}
