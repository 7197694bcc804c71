/*
 * Lists processes on Windows through the WMI Win32_Process class, which gives each process its
 * parent id, executable path, command line, working set and creation time. On any other OS the
 * list is empty.
 */
using System.Management;
using CodexWatchdog.Collectors;

namespace CodexWatchdog.Platform.Windows;

public sealed class WindowsProcessSnapshotSource : IProcessSnapshotSource
{
    private const string Query =
        "SELECT ProcessId, ParentProcessId, Name, ExecutablePath, CommandLine, WorkingSetSize, CreationDate FROM Win32_Process";

    public Task<IReadOnlyList<ProcessSnapshot>> ListAsync(CancellationToken cancellationToken)
    {
        return Task.FromResult(OperatingSystem.IsWindows() ? List(cancellationToken) : Array.Empty<ProcessSnapshot>());
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static IReadOnlyList<ProcessSnapshot> List(CancellationToken cancellationToken)
    {
        var snapshots = new List<ProcessSnapshot>();
        using var searcher = new ManagementObjectSearcher(Query);
        using var results = searcher.Get();
        foreach (var item in results)
        {
            cancellationToken.ThrowIfCancellationRequested();
            using var process = (ManagementObject)item;
            // Protected processes hide their path and command line from other users; they stay in
            // the list with empty text.
            var creationDate = process["CreationDate"] as string;
            snapshots.Add(new ProcessSnapshot(
                Convert.ToInt32(process["ProcessId"]),
                process["ParentProcessId"] is { } parent ? Convert.ToInt32(parent) : null,
                Path.GetFileNameWithoutExtension(process["Name"] as string ?? ""),
                process["ExecutablePath"] as string ?? "",
                process["CommandLine"] as string ?? "",
                process["WorkingSetSize"] is { } workingSet ? Convert.ToInt64(workingSet) : 0,
                string.IsNullOrEmpty(creationDate) ? null : new DateTimeOffset(ManagementDateTimeConverter.ToDateTime(creationDate))));
        }

        return snapshots;
    }
}
