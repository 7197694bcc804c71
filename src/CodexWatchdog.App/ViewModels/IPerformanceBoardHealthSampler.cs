/*
 * Attempts one health sample and returns a nullable SnapshotHistoryEntry, so callers must handle
 * null.
 */
using CodexWatchdog.Core;
using System.Threading;
using System.Threading.Tasks;

namespace CodexWatchdog.App.ViewModels
{
    public interface IPerformanceBoardHealthSampler
    {
        Task<SnapshotHistoryEntry?> TrySampleAsync(CancellationToken cancellationToken);
    }
}
