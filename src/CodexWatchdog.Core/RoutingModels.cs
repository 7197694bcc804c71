/*
 * Immutable records carry the measurements of one project, with heavy-directory and code-graph
 * evidence nested inside the main pressure record.
 */
namespace CodexWatchdog.Core;

public sealed record ProjectHeavyDirectoryEvidence(
    string Name);

public sealed record ProjectCodeGraphEvidence(
    bool IsAvailable,
    string? ToolName,
    string Source,
    bool HasProjectIndex);

public sealed record ProjectPressureEvidence(
    string ProjectPath,
    bool Exists,
    int FileCount,
    int SourceFileCount,
    long SourceBytes,
    bool HasAgentsFile,
    long AgentsFileBytes,
    bool HasContextMap,
    long ContextMapBytes,
    DateTimeOffset? ContextMapLastWriteTime,
    bool HasFreshContextMap,
    IReadOnlyList<ProjectHeavyDirectoryEvidence> HeavyDirectories,
    ProjectCodeGraphEvidence CodeGraph,
    IReadOnlyList<string> Warnings)
{
    /// <summary>
    /// This mirrors CodeGraph.HasProjectIndex alone and ignores IsAvailable, so an available tool
    /// with no project index still gives false.
    /// </summary>
    public bool HasCodeGraphIndex => CodeGraph.HasProjectIndex;
};
