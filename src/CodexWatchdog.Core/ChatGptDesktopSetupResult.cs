/*
 * Immutable setup-check outcome where only State and Reason are required. Source, package and
 * capability default to null, flags to false, and Blocker to its enum's zero value.
 */
namespace CodexWatchdog.Core;

public sealed record ChatGptDesktopSetupResult(
    ChatGptDesktopSetupState State,
    string Reason,
    ChatGptDesktopOfficialSource? Source = null,
    ChatGptDesktopPackageObservation? Package = null,
    ChatGptDesktopCapabilityObservation? Capability = null,
    bool RequiresConfirmation = false,
    bool CanInitializeCwd = false,
    ChatGptDesktopInstallBlocker Blocker = default);
