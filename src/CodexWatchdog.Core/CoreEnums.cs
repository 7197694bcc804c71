/*
 * Enums for action safety levels, desktop app setup and capability, diagnostic decisions and
 * hand-off progress, and network probe results, readiness and route. Most give 0 to Unknown, so a
 * default value reads as unknown. The diagnostic and network enums instead give 0 to their first
 * real value, and ChatGptDesktopInstallBlocker gives 0 to None and puts Unknown last.
 */
namespace CodexWatchdog.Core;

/// <summary>
/// Levels are numbered 1 to 5 after Unknown, so comparing their numbers follows declaration order.
/// </summary>
public enum ActionSafetyLevel
{
    Unknown = 0,
    A1 = 1,
    A2 = 2,
    A3 = 3,
    A4 = 4,
    A5 = 5,
}

public enum ChatGptDesktopActivitySurface
{
    Unknown = 0,
    Codex = 1,
    Chat = 2,
    Work = 3,
}

public enum ChatGptDesktopCapabilityState
{
    Unknown = 0,
    NeedsSignIn = 1,
    CodexUnavailable = 2,
    CodexReady = 3,
}

public enum ChatGptDesktopHostKind
{
    Unknown = 0,
    ChatGptDesktop = 1,
}

public enum ChatGptDesktopInstallBlocker
{
    None = 0,
    UserDeclined = 1,
    Compatibility = 2,
    StoreUnavailable = 3,
    PolicyBlocked = 4,
    NetworkUnavailable = 5,
    PrivilegeRequired = 6,
    TimedOut = 7,
    Unknown = 8,
}

public enum ChatGptDesktopSetupState
{
    Unknown = 0,
    UnsupportedHost = 1,
    SourceUnavailable = 2,
    Absent = 3,
    NeedsConfirmation = 4,
    InstallBlocked = 5,
    InstalledNeedsSignIn = 6,
    InstalledCodexUnavailable = 7,
    Ready = 8,
}

/// <summary>
/// 0 is Confirmed, so a decision that was never set reads as Confirmed, not as
/// InsufficientEvidence.
/// </summary>
public enum CodexDiagnosticDecision
{
    Confirmed = 0,
    Corrected = 1,
    Rejected = 2,
    InsufficientEvidence = 3,
}

/// <summary>
/// 0 is Exported, so a default state is Exported.
/// </summary>
public enum CodexDiagnosticHandoffState
{
    Exported = 0,
    NeedsUserConfirmation = 1,
    AwaitingReceipt = 2,
    ReceiptInvalid = 3,
    VerificationUnknown = 4,
    Resolved = 5,
    Unresolved = 6,
}

public enum CodexNetworkProbeOutcome
{
    HttpResponse = 0,
    DnsFailure = 1,
    TlsFailure = 2,
    ConnectionFailure = 3,
    Timeout = 4,
    Unknown = 5,
}

/// <summary>
/// 0 is Ready, so a default readiness value is Ready and Unknown must be set explicitly.
/// </summary>
public enum CodexNetworkReadiness
{
    Ready = 0,
    Degraded = 1,
    CodexRouteUnavailable = 2,
    Unknown = 3,
}

public enum CodexNetworkRouteKind
{
    SystemProxy = 0,
    Direct = 1,
}
