/*
 * Abstracts asynchronous listing of process snapshots, so callers can substitute any source.
 */
namespace CodexWatchdog.Collectors;

public interface IProcessSnapshotSource
{
    Task<IReadOnlyList<ProcessSnapshot>> ListAsync(CancellationToken cancellationToken);
}
