/*
 * Holds one on/off switch, which is off by default.
 */
namespace CodexWatchdog.Core;

public sealed record LcptConfig
{
    public bool Enabled { get; init; }
}
