/*
 * Per-provider thread counts from two sources under CodexHomePath: the SQLite state database and
 * JSONL session metadata.
 */
namespace CodexWatchdog.Core;

public sealed record CodexSessionResumeEvidence(
    string CodexHomePath,
    bool Exists,
    bool HasStateDatabase,
    int SqliteThreadCount,
    IReadOnlyList<ProviderIndexCount> SqliteProviderCounts,
    int JsonlSessionMetaCount,
    IReadOnlyList<ProviderIndexCount> JsonlProviderCounts,
    IReadOnlyList<string> Warnings);

/// <summary>
/// Entry type used by both provider lists.
/// </summary>
public sealed record ProviderIndexCount(string Provider, int ThreadCount);
