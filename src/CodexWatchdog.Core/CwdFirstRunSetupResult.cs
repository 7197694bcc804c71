/*
 * Immutable first-run setup outcome combining the ChatGPT desktop and bootstrap results with
 * confirmation flags.
 */
namespace CodexWatchdog.Core;
public sealed record CwdFirstRunSetupResult(
    CwdFirstRunSetupState State,
    string Reason,
    ChatGptDesktopSetupResult ChatGpt,
    CwdBootstrapRunResult Bootstrap,
    bool RequiresConfirmation,
    bool CanInitializeCwd);
