/*
 * Immutable records describe tools offered by a store feed, the tools installed locally with their
 * verification and health state, usage events, and the store's feed settings. A manifest groups
 * the store items under a version string, while the registry holds the install records.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CodexWatchdog.Core;

/// <summary>
/// Signature is the only optional parameter, so callers can build an item without one and get an
/// empty string.
/// </summary>
public sealed record ToolStoreItem(
    string Id,
    string Name,
    string Version,
    string Channel,
    string Platform,
    bool ProRequired,
    string PackageUrl,
    string Sha256,
    string Entry,
    string HealthCheck,
    string Description,
    string Signature = "");

public sealed record ToolInstallRegistry(IReadOnlyList<ToolInstallRecord> Tools)
{
    /// <summary>
    /// The property is initialised once, so every use of Empty returns the same instance over an
    /// empty list.
    /// </summary>
    public static ToolInstallRegistry Empty { get; } = new([]);
}

public sealed record ToolInstallRecord(
    string Id,
    string Name,
    string Version,
    string Platform,
    string InstallPath,
    string EntryPath,
    bool Enabled,
    bool Verified,
    string HealthStatus,
    DateTimeOffset InstalledAt);

public sealed record ToolUsageEvent(DateTimeOffset CreatedAt, string ToolId, string Action, string Result, int DurationMs, string EffectSummary);

/// <summary>
/// Same shape as the update and method-pack settings: the store is off until enabled.
/// </summary>
public sealed record ToolStoreConfig
{
    public bool Enabled { get; init; }
    public string FeedUrl { get; init; } = "";
    /// <summary>
    /// Channel starts as "stable" even when a feed is never set.
    /// </summary>
    public string Channel { get; init; } = "stable";

    public static ToolStoreConfig CreateDefault() => new();
}

public sealed record ToolStoreManifest(
    string Version,
    IReadOnlyList<ToolStoreItem> Tools);
