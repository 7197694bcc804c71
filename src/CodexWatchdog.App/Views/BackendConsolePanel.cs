/*
 * Lists the backend console's panels, each pinned to a fixed integer: the six the legacy window
 * shows, then Token and Overview, which the widget routes to the console's pages.
 */
namespace CodexWatchdog.App.Views;

public enum BackendConsolePanel
{
    Console = 0,
    Evidence = 1,
    Actions = 2,
    Bom = 3,
    Settings = 4,
    Account = 5,
    Token = 6,
    Overview = 7
}
