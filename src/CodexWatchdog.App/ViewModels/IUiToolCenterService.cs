/*
 * Refreshes tool statuses synchronously from the current status map keyed by tool id. Runs one
 * tool asynchronously, given its id and current status.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CodexWatchdog.Core;

namespace CodexWatchdog.App.ViewModels
{
    public interface IUiToolCenterService
    {
        IReadOnlyDictionary<string, ToolRuntimeStatus> LoadLocalStatuses(IReadOnlyDictionary<string, ToolRuntimeStatus> currentStatuses);
        Task<UiToolCenterActionResult> RunAsync(string toolId, ToolRuntimeStatus currentStatus, CancellationToken cancellationToken);
    }
}
