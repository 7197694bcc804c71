/*
 * Describes the product's identity, its current and next version, release channel, build and
 * status, with defaults for every field.
 */
using System.Text.Json.Serialization;

namespace CodexWatchdog.Core;

public sealed record ProductVersionManifest
{
    public string Product { get; init; } = "CodexWatchdog";
    public string DisplayName { get; init; } = "LCwd";
    /// <summary>
    /// With System.Text.Json, a field left out of the JSON keeps the default written here.
    /// </summary>
    public string Version { get; init; } = "0.1.6";
    public string NextVersion { get; init; } = "0.1.7";
    public string OptimizeSkillLibraryVersion { get; init; } = "";
    public string OptimizeSkillLibraryReview { get; init; } = "required-per-version";
    public string Channel { get; init; } = "stable";
    public int Build { get; init; } = 1;
    public string Status { get; init; } = "candidate";
}
