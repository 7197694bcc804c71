/*
 * Lists the backend console's six panels, each pinned to a fixed integer from zero to five.
 */
namespace CodexWatchdog.App.Views;

public enum BackendConsolePanel
{
    Console = 0,
    Evidence = 1,
    Actions = 2,
    Bom = 3,
    Settings = 4,
    Account = 5
}
