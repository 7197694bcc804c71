/*
 * Immutable records describe a command to launch with its time limit, and its started flag, exit
 * code, captured output and failure kind.
 */
using System.Collections.Generic;

namespace CodexWatchdog.Platform.Windows;

public sealed record WindowsCommandRequest(string FileName, IReadOnlyList<string> Arguments, TimeSpan Timeout);

public sealed record WindowsCommandResult(bool Started, int ExitCode, string StandardOutput, string StandardError, WindowsCommandFailureKind FailureKind);

/// <summary>
/// Why a command gave no usable result; None when it ran and exited with code 0.
/// </summary>
public enum WindowsCommandFailureKind
{
    None,
    NotStarted,
    TimedOut,
    NonZeroExitCode,
}
