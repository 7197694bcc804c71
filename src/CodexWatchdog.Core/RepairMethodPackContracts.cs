/*
 * Immutable, init-only records that describe a repair method and report the outcome of checking a
 * method pack for updates.
 */
namespace CodexWatchdog.Core;

public sealed record RepairMethodDefinition
{
    public string MethodId { get; init; } = "";

    public string Title { get; init; } = "";

    /// <summary>
    /// The array members default to empty arrays rather than null, so a record built without them
    /// can be enumerated directly.
    /// </summary>
    public string[] AppliesToFindingIds { get; init; } = Array.Empty<string>();

    public string[] AppliesToDimensions { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Unless set, a method carries safety level A2 and requires owner confirmation.
    /// </summary>
    public string SafetyLevel { get; init; } = "A2";

    public bool RequiresOwnerConfirmation { get; init; } = true;

    public string Trigger { get; init; } = "";

    public string Handling { get; init; } = "";

    public string[] Steps { get; init; } = Array.Empty<string>();

    public string[] DoNotDo { get; init; } = Array.Empty<string>();
}

public sealed record RepairMethodPackCheckResult
{
    /// <summary>
    /// Left unset, Decision holds the enum's zero value.
    /// </summary>
    public RepairMethodPackDecision Decision { get; init; }

    public bool UpdateAvailable { get; init; }

    public bool NotifyUser { get; init; }

    public string InstalledVersion { get; init; } = "";

    public string LatestVersion { get; init; } = "";

    public string Summary { get; init; } = "";

    public string Reason { get; init; } = "";

    public string UserMessage { get; init; } = "";
}

/// <summary>
/// A repair-method pack as the feed serves it and the local cache stores it.
/// </summary>
public sealed record RepairMethodPackManifest
{
    public string LatestVersion { get; init; } = "";
    public DateTimeOffset PublishedAt { get; init; }
    public string Summary { get; init; } = "";
    public RepairMethodDefinition[] Methods { get; init; } = Array.Empty<RepairMethodDefinition>();
}
