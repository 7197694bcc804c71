/*
 * Holds a signal id paired with its expected value, immutably.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace CodexWatchdog.Core
{
    /// <summary>
    /// Equality is by value: both strings must match.
    /// </summary>
    public sealed record BuiltinFaultSignalRule(string SignalId, string ExpectedValue);
}
