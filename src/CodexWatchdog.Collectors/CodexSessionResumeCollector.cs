/*
 * Counts threads per model provider in the two places the agent keeps them: the threads table of
 * its state database (state_5.sqlite, opened read-only) and the session_meta record that opens
 * each rollout file. A blank provider is counted as "(empty)".
 */
using CodexWatchdog.Core;
using Microsoft.Data.Sqlite;

namespace CodexWatchdog.Collectors;

public sealed class CodexSessionResumeCollector
{
    private const string EmptyProvider = "(empty)";

    private readonly string _codexHomePath;

    public CodexSessionResumeCollector(string codexHomePath)
    {
        _codexHomePath = codexHomePath;
    }

    public async Task<CollectorOutput<CodexSessionResumeEvidence>> CollectAsync(CancellationToken cancellationToken)
    {
        var started = DateTimeOffset.Now;
        var exists = Directory.Exists(_codexHomePath);
        var databasePath = Path.Combine(_codexHomePath, "state_5.sqlite");
        var hasDatabase = exists && File.Exists(databasePath);
        var warnings = new List<string>();
        var sqliteProviders = new List<ProviderIndexCount>();
        if (hasDatabase)
        {
            try
            {
                await using var connection = new SqliteConnection(new SqliteConnectionStringBuilder
                {
                    DataSource = databasePath,
                    Mode = SqliteOpenMode.ReadOnly,
                    Pooling = false
                }.ToString());
                await connection.OpenAsync(cancellationToken);
                await using var command = connection.CreateCommand();
                command.CommandText = "SELECT model_provider, COUNT(*) FROM threads GROUP BY model_provider";
                await using var reader = await command.ExecuteReaderAsync(cancellationToken);
                while (await reader.ReadAsync(cancellationToken))
                {
                    sqliteProviders.Add(new ProviderIndexCount(
                        reader.IsDBNull(0) ? EmptyProvider : ProviderName(reader.GetString(0)),
                        reader.GetInt32(1)));
                }
            }
            catch (SqliteException exception)
            {
                warnings.Add($"state_5.sqlite: threads not read (SQLite error {exception.SqliteErrorCode})");
            }
        }

        var jsonlProviders = new List<string>();
        foreach (var path in CodexSessionLedgerCollector.EnumerateRolloutFiles(Path.Combine(_codexHomePath, "sessions")))
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                var meta = SessionLedgerFile.ReadSessionMeta(path);
                if (meta.Found)
                {
                    jsonlProviders.Add(ProviderName(meta.ModelProvider));
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                warnings.Add($"{Path.GetFileName(path)}: session_meta not read ({exception.GetType().Name})");
            }
        }

        var evidence = new CodexSessionResumeEvidence(
            _codexHomePath,
            exists,
            hasDatabase,
            sqliteProviders.Sum(provider => provider.ThreadCount),
            Merge(sqliteProviders),
            jsonlProviders.Count,
            Merge(jsonlProviders.Select(provider => new ProviderIndexCount(provider, 1))),
            warnings);
        var status = !exists ? CollectorStatus.Missing : warnings.Count > 0 ? CollectorStatus.Partial : CollectorStatus.Ok;
        return new CollectorOutput<CodexSessionResumeEvidence>(
            new CollectorResult("codex.session_resume", status, started, DateTimeOffset.Now, exists ? 1 : 0, warnings),
            evidence);
    }

    private static string ProviderName(string? provider) =>
        string.IsNullOrWhiteSpace(provider) ? EmptyProvider : provider.Trim();

    /// <summary>
    /// Providers that differ only by case or spacing are merged; the largest comes first.
    /// </summary>
    private static ProviderIndexCount[] Merge(IEnumerable<ProviderIndexCount> counts) =>
        counts
            .GroupBy(count => count.Provider, StringComparer.OrdinalIgnoreCase)
            .Select(group => new ProviderIndexCount(group.Key, group.Sum(count => count.ThreadCount)))
            .OrderByDescending(count => count.ThreadCount)
            .ThenBy(count => count.Provider, StringComparer.OrdinalIgnoreCase)
            .ToArray();
}
