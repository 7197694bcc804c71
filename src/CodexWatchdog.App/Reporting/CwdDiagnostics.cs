/*
 * The App's own warning log: a failure a window swallows so the user can go on is written to the
 * trace listeners and to the standard error stream with its source and the exception.
 */
using System;
using System.Diagnostics;

namespace CodexWatchdog.App.Reporting;

public static class CwdDiagnostics
{
    public static void Warning(string source, string message, Exception exception)
    {
        var line = $"{DateTimeOffset.Now:O} WARN [{source}] {message} {exception.GetType().Name}: {exception.Message}";
        Trace.TraceWarning(line);
        Console.Error.WriteLine(line);
    }
}
