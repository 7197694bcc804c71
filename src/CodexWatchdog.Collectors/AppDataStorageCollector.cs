/*
 * Measures the desktop app's data folder: the size of its cache folders, the top-level folders
 * whose name holds "cache" (Cache, Code Cache, GPUCache, DawnCache and the like). Only sizes are
 * read, never file contents.
 */
using CodexWatchdog.Core;

namespace CodexWatchdog.Collectors;

/// <summary>
/// CacheBytes is in bytes; an absent folder gives Exists false and zero bytes.
/// </summary>
public sealed record AppDataStorageEvidence(string Path, bool Exists, long CacheBytes);

public sealed class AppDataStorageCollector
{
    private readonly string _appDataPath;

    public AppDataStorageCollector(string appDataPath)
    {
        _appDataPath = appDataPath;
    }

    public Task<CollectorOutput<AppDataStorageEvidence>> CollectAsync(CancellationToken cancellationToken)
    {
        var started = DateTimeOffset.Now;
        cancellationToken.ThrowIfCancellationRequested();
        var warnings = new List<string>();
        if (string.IsNullOrWhiteSpace(_appDataPath) || !Directory.Exists(_appDataPath))
        {
            return Task.FromResult(new CollectorOutput<AppDataStorageEvidence>(
                new CollectorResult("codex.appdata.storage", CollectorStatus.Missing, started, DateTimeOffset.Now, 0, warnings),
                new AppDataStorageEvidence(_appDataPath, false, 0)));
        }

        long cacheBytes = 0;
        foreach (var directory in SafeEnumerate(() => Directory.EnumerateDirectories(_appDataPath), _appDataPath, warnings))
        {
            if (System.IO.Path.GetFileName(directory).Contains("cache", StringComparison.OrdinalIgnoreCase))
            {
                cacheBytes += SumBytes(directory, warnings, cancellationToken);
            }
        }

        var evidence = new AppDataStorageEvidence(_appDataPath, true, cacheBytes);
        return Task.FromResult(new CollectorOutput<AppDataStorageEvidence>(
            new CollectorResult(
                "codex.appdata.storage",
                warnings.Count == 0 ? CollectorStatus.Ok : CollectorStatus.Partial,
                started,
                DateTimeOffset.Now,
                1,
                warnings),
            evidence));
    }

    /// <summary>
    /// Walks the tree with an explicit stack; a folder that cannot be listed adds a warning and is
    /// skipped, and symbolic links to folders are not followed.
    /// </summary>
    private static long SumBytes(string root, List<string> warnings, CancellationToken cancellationToken)
    {
        long total = 0;
        var pending = new Stack<string>();
        pending.Push(root);
        while (pending.Count > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var directory = pending.Pop();
            foreach (var child in SafeEnumerate(() => new DirectoryInfo(directory).EnumerateFileSystemInfos(), directory, warnings))
            {
                if (child is DirectoryInfo { LinkTarget: null })
                {
                    pending.Push(child.FullName);
                }
                else if (child is FileInfo file)
                {
                    total += file.Length;
                }
            }
        }

        return total;
    }

    private static IReadOnlyList<T> SafeEnumerate<T>(Func<IEnumerable<T>> enumerate, string directory, List<string> warnings)
    {
        try
        {
            return enumerate().ToArray();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            warnings.Add($"{System.IO.Path.GetFileName(directory)}: storage scan skipped ({exception.GetType().Name})");
            return Array.Empty<T>();
        }
    }
}
