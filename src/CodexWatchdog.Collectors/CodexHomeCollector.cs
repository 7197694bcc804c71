/*
 * Takes a snapshot of a data folder: whether it exists, whether two fixed files are present, and a
 * recursive scan of its sessions subfolder for rollout-*.jsonl logs, with their total size and the
 * largest one. The snapshot is returned with a run record named codex.home. The status is Missing
 * with zero evidence when the folder is absent, otherwise Success with one. All work runs
 * synchronously, so the returned task is already complete, and cancellation is checked only once,
 * before any disk access.
 */
using CodexWatchdog.Core;

namespace CodexWatchdog.Collectors;

/// <summary>
/// Sizes are in bytes. When no logs are found, the largest-log fields keep their defaults: an empty
/// path and a null time.
/// </summary>
public sealed record CodexHomeEvidence(
    string Path,
    bool Exists,
    bool HasStateDatabase,
    bool HasGlobalState,
    int SessionFileCount,
    long SessionBytes,
    long MaxSessionBytes,
    string MaxSessionPath = "",
    DateTimeOffset? MaxSessionLastWriteTime = null);

public sealed class CodexHomeCollector
{
    private readonly string _codexHomePath;

    public CodexHomeCollector(string codexHomePath)
    {
        _codexHomePath = codexHomePath;
    }

    public Task<CollectorOutput<CodexHomeEvidence>> CollectAsync(CancellationToken cancellationToken)
    {
        var started = DateTimeOffset.Now;
        cancellationToken.ThrowIfCancellationRequested();

        // An absent folder returns early with every flag false and every count zero.
        if (!Directory.Exists(_codexHomePath))
        {
            return Task.FromResult(new CollectorOutput<CodexHomeEvidence>(
                BuildResult(CollectorStatus.Missing, started, 0),
                new CodexHomeEvidence(_codexHomePath, false, false, false, 0, 0, 0)));
        }

        var stateDb = Path.Combine(_codexHomePath, "state_5.sqlite");
        var globalState = Path.Combine(_codexHomePath, ".codex-global-state.json");
        var sessionsRoot = Path.Combine(_codexHomePath, "sessions");
        // A missing sessions folder gives an empty array, so the count and sums become zero
        // instead of throwing.
        var sessionFiles = Directory.Exists(sessionsRoot)
            ? Directory.EnumerateFiles(sessionsRoot, "rollout-*.jsonl", SearchOption.AllDirectories).ToArray()
            : Array.Empty<string>();
        var sessionInfos = sessionFiles.Select(path => new FileInfo(path)).ToArray();
        var totalSessionBytes = sessionInfos.Sum(file => file.Length);
        // The sort is stable, so among equal sizes the first file enumerated wins. For example,
        // sizes 10, 30 and 30 give a total of 70 and the first 30-byte file.
        var maxSessionFile = sessionInfos.OrderByDescending(file => file.Length).FirstOrDefault();

        var evidence = new CodexHomeEvidence(
            Path: _codexHomePath,
            Exists: true,
            HasStateDatabase: File.Exists(stateDb),
            HasGlobalState: File.Exists(globalState),
            SessionFileCount: sessionFiles.Length,
            SessionBytes: totalSessionBytes,
            MaxSessionBytes: maxSessionFile?.Length ?? 0,
            MaxSessionPath: maxSessionFile?.FullName ?? "",
            MaxSessionLastWriteTime: maxSessionFile is null ? null : new DateTimeOffset(maxSessionFile.LastWriteTime));

        return Task.FromResult(new CollectorOutput<CodexHomeEvidence>(
            BuildResult(CollectorStatus.Ok, started, 1),
            evidence));
    }

    /// <summary>
    /// FinishedAt is read when this is called, so the recorded span covers the whole scan.
    /// </summary>
    private static CollectorResult BuildResult(CollectorStatus status, DateTimeOffset started, int evidenceCount) =>
        new(
            CollectorId: "codex.home",
            Status: status,
            StartedAt: started,
            FinishedAt: DateTimeOffset.Now,
            EvidenceCount: evidenceCount,
            Warnings: Array.Empty<string>());
}
