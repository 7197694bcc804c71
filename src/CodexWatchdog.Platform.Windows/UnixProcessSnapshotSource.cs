/*
 * Lists processes on Unix-like hosts by running ps and parsing its text into snapshots. ListAsync
 * calls an injectable runner, by default one that starts /bin/ps, and passes the text to
 * ParsePsOutput. ParsePsOutput is public and static, so text can be parsed without starting a
 * process. If ps cannot be started, the runner returns empty text, which gives an empty list.
 */
using CodexWatchdog.Core;
using CodexWatchdog.Collectors;
using System.Diagnostics;
using System;
using System.Collections.Generic;

namespace CodexWatchdog.Platform.Windows;

public sealed class UnixProcessSnapshotSource : IProcessSnapshotSource
{
    private readonly Func<CancellationToken, Task<string>> _runPsAsync;

    public UnixProcessSnapshotSource()
        : this(RunPsAsync)
    {
    }

    /// <summary>
    /// Lets callers supply the ps text, for example fixed sample output, instead of starting a
    /// process.
    /// </summary>
    public UnixProcessSnapshotSource(Func<CancellationToken, Task<string>> runPsAsync)
    {
        _runPsAsync = runPsAsync;
    }

    public async Task<IReadOnlyList<ProcessSnapshot>> ListAsync(CancellationToken cancellationToken)
    {
        var output = await _runPsAsync(cancellationToken);
        return ParsePsOutput(output);
    }

    public static IReadOnlyList<ProcessSnapshot> ParsePsOutput(string output)
    {
        if (string.IsNullOrWhiteSpace(output))
        {
            return Array.Empty<ProcessSnapshot>();
        }

        var snapshots = new List<ProcessSnapshot>();
        foreach (var line in output.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
        {
            var trimmed = line.Trim();
            // Skips a header row that starts with PID, even though the trailing = in the ps format
            // normally suppresses headers.
            if (trimmed.Length == 0 || trimmed.StartsWith("PID ", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Splits into at most five fields: pid, ppid, rss, comm, and the rest kept whole with
            // its spaces. For example, "42 1 2048 /usr/bin/sh sh -c ls" gives the command line "sh
            // -c ls".
            var fields = trimmed.Split(' ', 5, StringSplitOptions.RemoveEmptyEntries);
            if (fields.Length < 4 || !int.TryParse(fields[0], out var pid))
            {
                continue;
            }

            int? parentPid = int.TryParse(fields[1], out var parsedParentPid) ? parsedParentPid : null;
            // An RSS value that does not parse becomes 0. The value is in kilobytes, so 2048
            // becomes 2,097,152 bytes below.
            var rssKb = long.TryParse(fields[2], out var parsedRssKb) ? parsedRssKb : 0L;
            var commandPath = fields[3];
            var commandLine = fields.Length >= 5 ? fields[4] : commandPath;
            snapshots.Add(new ProcessSnapshot(
                pid,
                parentPid,
                Path.GetFileName(commandPath),
                commandPath,
                commandLine,
                rssKb * 1024L,
                StartedAt: null));
        }

        return snapshots;
    }

    private static async Task<string> RunPsAsync(CancellationToken cancellationToken)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = "/bin/ps",
            ArgumentList = { "-axo", "pid=,ppid=,rss=,comm=,command=" },
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };

        Process? process;
        try
        {
            process = Process.Start(startInfo);
        }
        catch
        {
            return "";
        }

        if (process == null)
        {
            return "";
        }

        try
        {
            var output = await process.StandardOutput.ReadToEndAsync(cancellationToken);
            await process.WaitForExitAsync(cancellationToken);
            return output;
        }
        catch (OperationCanceledException)
        {
            try
            {
                process.Kill(entireProcessTree: true);
            }
            catch
            {
            }

            throw;
        }
        finally
        {
            process.Dispose();
        }
    }
}
