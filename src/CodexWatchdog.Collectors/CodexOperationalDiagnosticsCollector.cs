/*
 * Counts keywords in the desktop app's log files (the logs folder of its data folder): lines that
 * look like errors or warnings, and the known phrases the evaluators look for. No line is kept;
 * only counts leave this collector. Files written in the last 24 hours also add to the recent
 * window's counts.
 */
using CodexWatchdog.Core;

namespace CodexWatchdog.Collectors;

public sealed class CodexOperationalDiagnosticsCollector
{
    /// <summary>
    /// Only the tail of each log is read, so a huge log costs at most this many bytes.
    /// </summary>
    private const int TailBytes = 1024 * 1024;
    private const int TopLogFileCount = 5;
    private static readonly TimeSpan RecentWindow = TimeSpan.FromHours(24);

    /// <summary>
    /// The phrases SessionResumeEvaluator and OperationalDiagnosticsEvaluator count, matched
    /// ignoring case.
    /// </summary>
    private static readonly string[] Keywords =
    [
        "model provider",
        "thread/resume",
        "unknown conversation",
        "failed to load configuration",
        "possible cybersecurity risk",
        "trusted access for cyber"
    ];

    private static readonly string[] ErrorWords = ["error", "exception", "fatal", "panic"];

    private readonly string _appDataPath;

    public CodexOperationalDiagnosticsCollector(string appDataPath)
    {
        _appDataPath = appDataPath;
    }

    public async Task<CollectorOutput<CodexOperationalDiagnosticsEvidence>> CollectAsync(CancellationToken cancellationToken)
    {
        var started = DateTimeOffset.Now;
        var exists = !string.IsNullOrWhiteSpace(_appDataPath) && Directory.Exists(_appDataPath);
        var logDirectory = exists ? Path.Combine(_appDataPath, "logs") : "";
        var hasLogDirectory = exists && Directory.Exists(logDirectory);
        var warnings = new List<string>();
        var windowStart = started - RecentWindow;
        var files = new List<LogFileDiagnosticEntry>();
        var keywordCounts = new int[Keywords.Length];
        var recentKeywordCounts = new int[Keywords.Length];
        int recentFiles = 0, recentLines = 0, recentErrors = 0, recentWarnings = 0;

        foreach (var path in hasLogDirectory ? Directory.EnumerateFiles(logDirectory, "*.log", SearchOption.AllDirectories) : [])
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                var info = new FileInfo(path);
                var recent = info.LastWriteTime >= windowStart.LocalDateTime;
                var fileKeywords = new int[Keywords.Length];
                int lines = 0, errors = 0, warningLines = 0;
                foreach (var line in await ReadTailLinesAsync(path, cancellationToken))
                {
                    lines++;
                    if (ErrorWords.Any(word => line.Contains(word, StringComparison.OrdinalIgnoreCase)))
                    {
                        errors++;
                    }
                    else if (line.Contains("warn", StringComparison.OrdinalIgnoreCase))
                    {
                        warningLines++;
                    }

                    for (var index = 0; index < Keywords.Length; index++)
                    {
                        if (line.Contains(Keywords[index], StringComparison.OrdinalIgnoreCase))
                        {
                            fileKeywords[index]++;
                        }
                    }
                }

                files.Add(new LogFileDiagnosticEntry(info.Name, info.Length, lines, errors, warningLines, new DateTimeOffset(info.LastWriteTime)));
                for (var index = 0; index < Keywords.Length; index++)
                {
                    keywordCounts[index] += fileKeywords[index];
                    recentKeywordCounts[index] += recent ? fileKeywords[index] : 0;
                }

                if (recent)
                {
                    recentFiles++;
                    recentLines += lines;
                    recentErrors += errors;
                    recentWarnings += warningLines;
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                warnings.Add($"{Path.GetFileName(path)}: log scan skipped ({exception.GetType().Name})");
            }
        }

        var evidence = new CodexOperationalDiagnosticsEvidence(
            _appDataPath,
            exists,
            hasLogDirectory,
            files.Count,
            files.Sum(file => file.ScannedLineCount),
            files.Sum(file => file.ErrorLikeLineCount),
            files.Sum(file => file.WarningLikeLineCount),
            ToCounts(keywordCounts),
            files
                .OrderByDescending(file => file.ErrorLikeLineCount)
                .ThenByDescending(file => file.WarningLikeLineCount)
                .ThenByDescending(file => file.LastWriteTime)
                .Take(TopLogFileCount)
                .ToArray(),
            warnings)
        {
            RecentWindowStartedAt = windowStart,
            RecentLogFileCount = recentFiles,
            RecentScannedLineCount = recentLines,
            RecentErrorLikeLineCount = recentErrors,
            RecentWarningLikeLineCount = recentWarnings,
            RecentKeywordCounts = ToCounts(recentKeywordCounts)
        };
        var status = !exists ? CollectorStatus.Missing : warnings.Count > 0 ? CollectorStatus.Partial : CollectorStatus.Ok;
        return new CollectorOutput<CodexOperationalDiagnosticsEvidence>(
            new CollectorResult("codex.operational_diagnostics", status, started, DateTimeOffset.Now, exists ? 1 : 0, warnings),
            evidence);
    }

    private static DiagnosticKeywordCount[] ToCounts(int[] counts) =>
        Keywords
            .Select((keyword, index) => new DiagnosticKeywordCount(keyword, counts[index]))
            .Where(count => count.Count > 0)
            .ToArray();

    /// <summary>
    /// When the read starts inside the file, the first, partial line is dropped.
    /// </summary>
    private static async Task<List<string>> ReadTailLinesAsync(string path, CancellationToken cancellationToken)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        var skipFirst = stream.Length > TailBytes;
        if (skipFirst)
        {
            stream.Seek(-TailBytes, SeekOrigin.End);
        }

        using var reader = new StreamReader(stream);
        var lines = new List<string>();
        while (await reader.ReadLineAsync(cancellationToken) is { } line)
        {
            lines.Add(line);
        }

        return skipFirst ? lines.Skip(1).ToList() : lines;
    }
}
