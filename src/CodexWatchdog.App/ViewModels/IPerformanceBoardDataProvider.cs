/*
 * Loads board data for a range, a nullable custom start, a nullable custom end named as exclusive,
 * and a surface filter. Loaded data can then be exported to a string.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CodexWatchdog.Core;
using CodexWatchdog.Platform;

namespace CodexWatchdog.App.ViewModels
{
    public interface IPerformanceBoardDataProvider
    {
        Task<PerformanceBoardData> LoadAsync(
            PerformanceBoardRange range,
            DateTimeOffset? customStart,
            DateTimeOffset? customEndExclusive,
            PerformanceBoardSurfaceFilter surfaceFilter,
            CancellationToken cancellationToken);

        Task<string> ExportAsync(PerformanceBoardData data, CancellationToken cancellationToken);
    }
}
