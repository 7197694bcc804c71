using System.Security.Cryptography;

namespace CodexWatchdog.Core;

/// <summary>
/// Evidence boundary for a future supervised launcher. Package identity and process metadata alone are not proof that a
/// conversation target is attached or trustworthy, so this type never authorizes an action by itself.
/// </summary>
public interface IChatGptDesktopPackageClient
{
    Task<ChatGptDesktopSourceInspection> InspectSourceAsync(CancellationToken cancellationToken);
    Task<ChatGptDesktopPackageObservation> DetectInstalledAsync(CancellationToken cancellationToken);
    /// <summary>
    /// The userConfirmed flag is passed through so the client can refuse to install or launch
    /// without explicit consent.
    /// </summary>
    Task<ChatGptDesktopInstallAttempt> InstallAsync(bool userConfirmed, CancellationToken cancellationToken);
    Task<ChatGptDesktopLaunchAttempt> LaunchAsync(bool userConfirmed, CancellationToken cancellationToken);
}

/// <summary>Read-only evidence boundary for metadata that survives installation and launch.</summary>
public interface IChatGptDesktopHostEnvironment
{
    ChatGptDesktopHostObservation Observe();
}

public interface IChatGptDesktopCapabilityProbe
{
    Task<ChatGptDesktopCapabilityObservation> ProbeAsync(CancellationToken cancellationToken);
}

/// <summary>
/// Takes target metadata, so a stop request is addressed to one specific desktop target.
/// </summary>
public interface IChatGptDesktopStopOperator
{
    Task<ChatGptDesktopStopResult> RequestStopAsync(
        ChatGptDesktopTargetMetadata target,
        CancellationToken cancellationToken);
}
