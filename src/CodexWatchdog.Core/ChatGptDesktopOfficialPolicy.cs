/*
 * Holds the fixed identity of the expected desktop app package and the predicates that decide
 * whether a host, an installed package and a reported capability fit it. IsCodexReady builds on
 * IsExactInstalledPackage, so the checks stack from package identity to capability agreement. Each
 * predicate returns false on null input instead of throwing.
 */
using System.Runtime.InteropServices;

namespace CodexWatchdog.Core;

public static class ChatGptDesktopOfficialPolicy
{
    /// <summary>
    /// This id differs from Source.StoreProductId, so a package observed under it fails the
    /// exact-package check.
    /// </summary>
    public const string ClassicStoreProductId = "9NT1R1C2HH7J";

    public static ChatGptDesktopOfficialSource Source { get; } = new(
        ProductName: "ChatGPT",
        PublisherDisplayName: "OpenAI",
        StoreProductId: "9PLM9XGG6VKS",
        StoreSource: "msstore",
        PackageName: "OpenAI.Codex",
        PackageFamilyName: "OpenAI.Codex_2p2nqsd0c76g0",
        PackagePublisher: "CN=50BDFD77-8903-4850-9FFE-6E8522F64D5B",
        ApplicationUserModelId: "OpenAI.Codex_2p2nqsd0c76g0!App",
        OfficialProductPage: "https://chatgpt.com/download/",
        OfficialInstallerUrl: "https://get.microsoft.com/installer/download/9PLM9XGG6VKS",
        PublisherUrl: "https://openai.com/codex/");

    /// <summary>
    /// Version compares component by component, so an observed 10.0 with no build part sorts below
    /// this value and is rejected.
    /// </summary>
    public static Version MinimumWindowsVersion { get; } = new(10, 0, 17763);

    public static bool IsSupportedHost(ChatGptDesktopHostObservation? observation)
    {
        return observation is not null
            && observation.IsWindows
            && observation.OsVersion >= MinimumWindowsVersion
            && observation.Architecture is Architecture.X64 or Architecture.Arm64;
    }

    public static bool IsExactInstalledPackage(ChatGptDesktopPackageObservation? observation)
    {
        return observation is not null
            && observation.Observed
            && observation.Installed
            && string.Equals(observation.StoreProductId, Source.StoreProductId, StringComparison.Ordinal)
            && string.Equals(observation.PackageName, Source.PackageName, StringComparison.Ordinal)
            && string.Equals(observation.PackageFamilyName, Source.PackageFamilyName, StringComparison.Ordinal)
            && string.Equals(observation.PackagePublisher, Source.PackagePublisher, StringComparison.Ordinal)
            && Version.TryParse(observation.Version, out Version? parsedVersion)
            && parsedVersion.Build >= 0
            && parsedVersion.Revision >= 0
            && observation.Architecture is Architecture.X64 or Architecture.Arm64
            && string.Equals(observation.Status, "Ok", StringComparison.Ordinal);
    }

    public static bool IsCodexReady(
        ChatGptDesktopPackageObservation? package,
        ChatGptDesktopCapabilityObservation? capability)
    {
        return IsExactInstalledPackage(package)
            && capability is not null
            && capability.State == ChatGptDesktopCapabilityState.CodexReady
            && string.Equals(capability.HostKind, "chatgpt_desktop_win", StringComparison.Ordinal)
            && string.Equals(capability.PackageVersion, package!.Version, StringComparison.Ordinal);
    }
}

/// <summary>
/// Of these fields, these checks compare only the store id, package name, family name and
/// publisher.
/// </summary>
public sealed record ChatGptDesktopOfficialSource(
    string ProductName,
    string PublisherDisplayName,
    string StoreProductId,
    string StoreSource,
    string PackageName,
    string PackageFamilyName,
    string PackagePublisher,
    string ApplicationUserModelId,
    string OfficialProductPage,
    string OfficialInstallerUrl,
    string PublisherUrl);
