/*
 * Serializes work on a file path across threads and processes. It takes an in-process monitor
 * first, then a named OS mutex, and both are keyed by a scope and the normalized path. TryExecute
 * runs the caller's delegate only while it holds both locks, and it returns false instead of
 * waiting longer than the timeout.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;

namespace CodexWatchdog.Storage;

internal static class LobsterPathMutex
{
    /// <summary>
    /// Holds one lock object per "scope|path" key, compared case-insensitively, so threads of this
    /// process queue here before they reach the named mutex.
    /// </summary>
    private static readonly ConcurrentDictionary<string, object> ProcessGates = new(StringComparer.OrdinalIgnoreCase);
    internal static TimeSpan WaitTimeout { get; } = TimeSpan.FromMilliseconds(300);

    internal static string GetName(string path, string scope)
    {
        var normalized = NormalizePath(path);
        // Hashing keeps path separators and length out of the mutex name, and the same scope and
        // path give the same name in every process.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(scope + "|" + normalized)))
            .ToLowerInvariant();
        var prefix = OperatingSystem.IsWindows() ? "Local\\" : "";
        return prefix + "CodexWatchdog.Lobster." + scope + "." + hash;
    }

    internal static bool TryExecute<T>(string path, string scope, Func<T> action, out T result)
    {
        var normalized = NormalizePath(path);
        var gate = ProcessGates.GetOrAdd(scope + "|" + normalized, _ => new object());
        result = default!;
        // Gives up after 300 ms; the finally that calls Monitor.Exit is only reached once the
        // monitor is held.
        if (!Monitor.TryEnter(gate, WaitTimeout)) return false;
        try
        {
            using var mutex = new Mutex(false, GetName(normalized, scope));
            var owned = false;
            try
            {
                try { owned = mutex.WaitOne(WaitTimeout); }
                catch (AbandonedMutexException) { owned = true; }
                if (!owned) return false;
                result = action();
                return true;
            }
            finally { if (owned) mutex.ReleaseMutex(); }
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException or IOException or WaitHandleCannotBeOpenedException or PlatformNotSupportedException)
        {
            return false;
        }
        finally { Monitor.Exit(gate); }
    }

    private static string NormalizePath(string path)
    {
        // Trims trailing separators so "dir/" and "dir" share a key; on Windows the key is also
        // uppercased.
        var full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return OperatingSystem.IsWindows() ? full.ToUpperInvariant() : full;
    }
}
