/*
 * Immutable records that carry the results of checking the host, the install source, the package,
 * an install or launch attempt, and capability state, each pairing its findings with a text
 * reason.
 */
namespace CodexWatchdog.Core;

public sealed record ChatGptDesktopHostObservation(
    bool IsWindows,
    Version? OsVersion,
    System.Runtime.InteropServices.Architecture Architecture);

public sealed record ChatGptDesktopSourceInspection(
    bool Verified,
    string Reason)
{
    /// <summary>
    /// Init-only and outside the positional parameters, so it keeps the enum's default value unless
    /// set in an object initializer.
    /// </summary>
    public ChatGptDesktopInstallBlocker Blocker { get; init; }
}

/// <summary>
/// Observed and Installed are separate flags, so an observation can be reported without the package
/// being installed.
/// </summary>
public sealed record ChatGptDesktopPackageObservation(
    bool Observed,
    bool Installed,
    string? StoreProductId,
    string? PackageName,
    string? PackageFamilyName,
    string? PackagePublisher,
    string? Version,
    System.Runtime.InteropServices.Architecture Architecture,
    string Status,
    string Reason);

public sealed record ChatGptDesktopInstallAttempt(
    bool Succeeded,
    ChatGptDesktopInstallBlocker Blocker,
    string Reason);

public sealed record ChatGptDesktopLaunchAttempt(
    bool Launched,
    string Reason);

public sealed record ChatGptDesktopCapabilityObservation(
    ChatGptDesktopCapabilityState State,
    string? HostKind,
    string? PackageVersion,
    string Reason);
