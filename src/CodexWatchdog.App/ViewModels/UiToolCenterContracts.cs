/*
 * Defines the UI's tool-center contract and a do-nothing implementation shared as a single
 * instance. Loading statuses hands back the caller's own dictionary, and running any tool reports
 * failure with the current status unchanged.
 */
using CodexWatchdog.Core;

namespace CodexWatchdog.App.ViewModels;

public interface IUiToolCenterService
{
    IReadOnlyDictionary<string, ToolRuntimeStatus> LoadLocalStatuses(
        IReadOnlyDictionary<string, ToolRuntimeStatus> currentStatuses);

    Task<UiToolCenterActionResult> RunAsync(
        string toolId,
        ToolRuntimeStatus currentStatus,
        CancellationToken cancellationToken);
}

public sealed record UiToolCenterActionResult(
    bool Succeeded,
    string Message,
    ToolRuntimeStatus Status);

public sealed class NoopUiToolCenterService : IUiToolCenterService
{
    /// <summary>
    /// The private constructor makes Instance the only way to obtain this object.
    /// </summary>
    private NoopUiToolCenterService()
    {
    }

    public static NoopUiToolCenterService Instance { get; } = new();

    public IReadOnlyDictionary<string, ToolRuntimeStatus> LoadLocalStatuses(
        IReadOnlyDictionary<string, ToolRuntimeStatus> currentStatuses)
    {
        return currentStatuses;
    }

    public Task<UiToolCenterActionResult> RunAsync(
        string toolId,
        ToolRuntimeStatus currentStatus,
        CancellationToken cancellationToken)
    {
        // Completes synchronously and ignores both toolId and the token, so cancellation has no
        // effect.
        return Task.FromResult(new UiToolCenterActionResult(
            Succeeded: false,
            Message: "Tool Center is not configured.",
            Status: currentStatus));
    }
}
