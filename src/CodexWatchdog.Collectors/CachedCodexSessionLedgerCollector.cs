/*
 * The session ledger kept in a JSON cache file. CollectCachedAsync only reads the cache, so it is
 * quick enough for a UI thread; RefreshAsync reads on each rollout file from where the cache
 * stopped (an unchanged file is not opened, a rewritten one is read again), drops files that are
 * gone, writes the cache back and returns the fresh ledger. Both rebuild the trend at call time.
 */
using System.Text.Json;
using CodexWatchdog.Core;

namespace CodexWatchdog.Collectors;

public sealed class CachedCodexSessionLedgerCollector
{
    private const string CollectorId = "codex.session_ledger.cached";

    private readonly string _sessionsPath;
    private readonly string _cachePath;
    private readonly int _maxRecentSessions;
    private readonly TimeZoneInfo _deviceLocalTimeZone;

    public CachedCodexSessionLedgerCollector(
        string sessionsPath,
        string cachePath,
        int maxRecentSessions = CodexSessionLedgerCollector.DefaultMaxRecentSessions,
        TimeZoneInfo? deviceLocalTimeZone = null)
    {
        _sessionsPath = sessionsPath;
        _cachePath = cachePath;
        _maxRecentSessions = maxRecentSessions;
        _deviceLocalTimeZone = deviceLocalTimeZone ?? TimeZoneInfo.Local;
    }

    public async Task<CollectorOutput<CodexSessionLedgerEvidence>> CollectCachedAsync(CancellationToken cancellationToken = default)
    {
        var started = DateTimeOffset.Now;
        var warnings = new List<string>();
        var files = await ReadCacheAsync(warnings, cancellationToken);
        return CodexSessionLedgerCollector.BuildOutput(
            CollectorId, _sessionsPath, files, warnings, started, _maxRecentSessions, _deviceLocalTimeZone);
    }

    public async Task<CollectorOutput<CodexSessionLedgerEvidence>> RefreshAsync(CancellationToken cancellationToken = default)
    {
        var started = DateTimeOffset.Now;
        var warnings = new List<string>();
        var previous = (await ReadCacheAsync(warnings, cancellationToken))
            .ToDictionary(file => file.Path, StringComparer.Ordinal);
        var files = new List<SessionLedgerFile>();
        foreach (var path in CodexSessionLedgerCollector.EnumerateRolloutFiles(_sessionsPath))
        {
            cancellationToken.ThrowIfCancellationRequested();
            previous.TryGetValue(path, out var cached);
            try
            {
                files.Add(SessionLedgerFile.Scan(path, cached, cancellationToken));
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // The cached record, if any, stands until the file can be read again.
                warnings.Add($"{Path.GetFileName(path)}: token scan skipped ({exception.GetType().Name})");
                if (cached is not null)
                {
                    files.Add(cached);
                }
            }
        }

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_cachePath))!);
            // Written beside the cache and then moved over it, so a reader never sees half a file.
            var temporaryPath = $"{_cachePath}.{Guid.NewGuid():N}.tmp";
            await File.WriteAllTextAsync(
                temporaryPath,
                JsonSerializer.Serialize(new SessionLedgerCache(_sessionsPath, files), WatchdogJson.Options),
                cancellationToken);
            File.Move(temporaryPath, _cachePath, overwrite: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            warnings.Add($"token cache not written ({exception.GetType().Name})");
        }

        return CodexSessionLedgerCollector.BuildOutput(
            CollectorId, _sessionsPath, files, warnings, started, _maxRecentSessions, _deviceLocalTimeZone);
    }

    /// <summary>
    /// No cache yet, or one made for another sessions folder, reads as empty; an unreadable one
    /// also adds a warning.
    /// </summary>
    private async Task<IReadOnlyList<SessionLedgerFile>> ReadCacheAsync(List<string> warnings, CancellationToken cancellationToken)
    {
        if (!File.Exists(_cachePath))
        {
            return [];
        }

        try
        {
            await using var stream = new FileStream(_cachePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            var cache = await JsonSerializer.DeserializeAsync<SessionLedgerCache>(stream, WatchdogJson.Options, cancellationToken);
            return cache is not null && string.Equals(cache.SessionsPath, _sessionsPath, StringComparison.Ordinal)
                ? cache.Files
                : [];
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            warnings.Add($"token cache unreadable ({exception.GetType().Name})");
            return [];
        }
    }
}

internal sealed record SessionLedgerCache(string SessionsPath, IReadOnlyList<SessionLedgerFile> Files);
