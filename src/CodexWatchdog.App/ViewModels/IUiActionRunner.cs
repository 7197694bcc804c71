/*
 * Defines a synchronous contract that runs one tool action, named by its id string, and returns
 * its result.
 */
namespace CodexWatchdog.App.ViewModels;

public interface IUiActionRunner
{
    UiActionRunResult Run(string toolId);
}
