/*
 * Defines the request and result records for installing the Optimize skills, with the result
 * deriving counts, readiness and a summary line from its per-skill items.
 */
using System.Linq;
using CodexWatchdog.Platform;

namespace CodexWatchdog.Storage;

/// <summary>
/// Every field is optional, and a null means the caller supplied no value.
/// </summary>
public sealed record OptimizeSkillInstallRequest(
    string? CodexHomePath = null,
    string? SkillsRootPath = null,
    string? ProjectRootPath = null,
    DateTimeOffset? Timestamp = null);

public sealed record OptimizeSkillInstallResult(
    string SkillsRootPath,
    string GlobalAgentsPath,
    string ProjectAgentsPath,
    IReadOnlyList<OptimizeSkillInstallItem> Items,
    bool GlobalAgentsUpdated,
    bool ProjectAgentsUpdated)
{
    /// <summary>
    /// The expected count comes from the catalog, not from Items, so AllReady is true only when the
    /// ready items match the catalog size.
    /// </summary>
    public int ExpectedCount => OptimizeSkillCatalog.Definitions.Count;

    public int ReadyCount => Items.Count(item => item.Ready);

    public int InstalledCount => Items.Count(item => item.State == OptimizeSkillInstallState.Installed);

    public int UpdatedCount => Items.Count(item => item.State == OptimizeSkillInstallState.Updated);

    public int ConflictBackedUpCount => Items.Count(item => item.State == OptimizeSkillInstallState.ConflictBackedUp);

    public bool AllReady => ReadyCount == ExpectedCount;

    /// <summary>
    /// AlreadyCurrent items alone do not count as a change. For example, Installed, AlreadyCurrent
    /// and ConflictBackedUp against a three-skill catalog give ReadyCount 3, AllReady true and
    /// Changed true.
    /// </summary>
    public bool Changed => InstalledCount > 0 || UpdatedCount > 0 || ConflictBackedUpCount > 0 || GlobalAgentsUpdated || ProjectAgentsUpdated;

    public string SummaryText =>
        $"Free Optimize skills {ReadyCount}/{ExpectedCount} ready; installed {InstalledCount}, updated {UpdatedCount}, conflicts backed up {ConflictBackedUpCount}.";
}

public sealed record OptimizeSkillInstallItem(
    string Name,
    string Version,
    OptimizeSkillInstallState State,
    string SkillPath,
    string? BackupPath = null)
{
    /// <summary>
    /// A conflict that was backed up still counts as ready, next to installed, updated and
    /// already-current skills; any other state is not ready.
    /// </summary>
    public bool Ready => State is OptimizeSkillInstallState.Installed
        or OptimizeSkillInstallState.Updated
        or OptimizeSkillInstallState.AlreadyCurrent
        or OptimizeSkillInstallState.ConflictBackedUp;
}
