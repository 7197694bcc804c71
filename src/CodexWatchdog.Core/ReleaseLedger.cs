/*
 * Immutable records for one release candidate and for the result of writing its manifest. Because
 * the properties are init-only, an entry is changed by copying it with a `with` expression.
 * Records compare by value across all their fields.
 */
using System.Text.Json;

namespace CodexWatchdog.Core;

public sealed record ReleaseLedgerEntry
{
    public string Product { get; init; } = "CodexWatchdog";
    public string CurrentVersion { get; init; } = "";
    public string CandidateVersion { get; init; } = "";
    public string Channel { get; init; } = "stable";
    public string Platform { get; init; } = "windows";
    public string PackagePath { get; init; } = "";
    public string ManifestPath { get; init; } = "";
    public string Sha256 { get; init; } = "";
    public long SizeBytes { get; init; }
    public string OptimizeSkillLibraryVersion { get; init; } = "";
    public bool OptimizeSkillLibraryReviewed { get; init; }
    public bool OwnerConfirmed { get; init; }
    /// <summary>
    /// Takes the local time with its offset when the entry is built, unless the caller sets it. Two
    /// entries that are otherwise the same but created at different moments are therefore unequal.
    /// </summary>
    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.Now;
}

public sealed record ReleaseManifestWriteResult
{
    public string CurrentVersion { get; init; } = "";
    public string CandidateVersion { get; init; } = "";
    public string ManifestPath { get; init; } = "";
    public string LedgerPath { get; init; } = "";
    public string Sha256 { get; init; } = "";
    public long SizeBytes { get; init; }
    public string OptimizeSkillLibraryVersion { get; init; } = "";
    public bool OptimizeSkillLibraryReviewed { get; init; }
}
