/*
 * Picks a process-listing source from the platform profile: Windows gets its own source, Linux,
 * macOS and FreeBSD share the ps-based one, and any other kind gets a source whose list is always
 * empty.
 */
using CodexWatchdog.Collectors;
using System.Collections.Generic;

namespace CodexWatchdog.Platform.Windows;

public static class PlatformProcessSnapshotSourceFactory
{
    public static IProcessSnapshotSource Create(CodexWatchdogPlatformProfile profile)
    {
        // Checked before the kind switch, so a profile that disables enumeration yields the empty
        // source even for a supported kind.
        if (!profile.SupportsProcessEnumeration)
        {
            return new UnavailableProcessSnapshotSource();
        }

        return profile.Kind switch
        {
            CodexWatchdogPlatformKind.Windows => new WindowsProcessSnapshotSource(),
            CodexWatchdogPlatformKind.Linux => new UnixProcessSnapshotSource(),
            CodexWatchdogPlatformKind.MacOS => new UnixProcessSnapshotSource(),
            CodexWatchdogPlatformKind.FreeBSD => new UnixProcessSnapshotSource(),
            _ => new UnavailableProcessSnapshotSource(),
        };
    }
}

internal sealed class UnavailableProcessSnapshotSource : IProcessSnapshotSource
{
    public Task<IReadOnlyList<ProcessSnapshot>> ListAsync(CancellationToken cancellationToken)
    {
        return Task.FromResult<IReadOnlyList<ProcessSnapshot>>(Array.Empty<ProcessSnapshot>());
    }
}
