/*
 * Turns a catalog entry and an optional local install record into one display status, and holds
 * the fixed default tool list. From reports store verification from the entry alone and local
 * availability from the install flags and health text. The default entries share one factory, so
 * they have the same version, platform and package path pattern, and FindDefault looks them up by
 * id.
 */
using System.Collections.Generic;
using System.Linq;

namespace CodexWatchdog.Core;

public sealed record ToolRuntimeStatus(
    string Id,
    string Name,
    ToolAvailabilityState State,
    string Version,
    bool ProRequired,
    bool StoreVerified,
    string StoreStatus,
    string LocalStatus,
    ToolUsageEvent? LatestUsage)
{
    public static ToolRuntimeStatus From(ToolStoreItem item, ToolInstallRecord? install, ToolUsageEvent? latestUsage)
    {
        // Store verification depends only on the catalog entry, so it is reported the same way
        // whether or not the tool is installed.
        var storeVerified = IsStoreVerified(item);
        if (install is null)
        {
            return new ToolRuntimeStatus(
                item.Id,
                item.Name,
                ToolAvailabilityState.NotInstalled,
                item.Version,
                false,
                storeVerified,
                storeVerified ? "Store verified" : "Store pending verification",
                "Not installed",
                latestUsage);
        }

        // Ready needs all three of enabled, verified and a health status equal to "ready" ignoring
        // case; enabled and verified with health "degraded" gives EnabledUnavailable, and any
        // disabled install gives InstalledOff whatever its other flags.
        var state = install.Enabled && install.Verified && string.Equals(install.HealthStatus, "ready", System.StringComparison.OrdinalIgnoreCase)
            ? ToolAvailabilityState.Ready
            : install.Enabled
                ? ToolAvailabilityState.EnabledUnavailable
                : ToolAvailabilityState.InstalledOff;

        var localStatus = state switch
        {
            ToolAvailabilityState.Ready => "Ready",
            ToolAvailabilityState.EnabledUnavailable => "Enabled, unavailable",
            ToolAvailabilityState.InstalledOff => "Installed, off",
            _ => "Not installed"
        };

        // A blank or whitespace install version falls back to the catalog version.
        return new ToolRuntimeStatus(
            item.Id,
            item.Name,
            state,
            string.IsNullOrWhiteSpace(install.Version) ? item.Version : install.Version,
            false,
            storeVerified,
            storeVerified ? "Store verified" : "Store pending verification",
            localStatus,
            latestUsage);
    }

    private static bool IsStoreVerified(ToolStoreItem item)
    {
        // An unparsable or relative package URL fails the check here instead of throwing, and the
        // host comparison ignores case.
        return item.Sha256.Length == 64
            && System.Uri.TryCreate(item.PackageUrl, System.UriKind.Absolute, out var uri)
            && string.Equals(uri.Host, "cwd-store.example", System.StringComparison.OrdinalIgnoreCase);
    }
}

public static class ToolStoreCatalog
{
    private const string PlaceholderSha256 = "0000000000000000000000000000000000000000000000000000000000000000";

    public static ToolStoreItem FindDefault(string id)
    {
        // Matching ignores case, so "CSD" finds the "csd" entry; First throws
        // InvalidOperationException when no entry matches.
        return DefaultItems.First(item => string.Equals(item.Id, id, System.StringComparison.OrdinalIgnoreCase));
    }

    public static IReadOnlyList<ToolStoreItem> DefaultItems { get; } = new[]
    {
        Create("bom", "BoM", "BoM Light ChatGPT Desktop repair handoff."),
        Create("codegraph", "CodeGraph", "Large-project code index and focused symbol lookup."),
        Create("opentun", "OpenTun", "Codex network tunnel and proxy route diagnostics."),
        Create("csd", "CSd", "Codex service diagnostics and backup health checks."),
        Create("codexswitch", "CodexSwitch", "Codex provider, profile, model, and account-route checks.")
    };

    /// <summary>
    /// For id "csd" and name "CSd" this yields version 0.1.0, a package path ending
    /// tools/csd/0.1.0/win-x64.zip, executable CSd.exe and status command "CSd.exe status".
    /// </summary>
    private static ToolStoreItem Create(string id, string name, string description)
    {
        return new ToolStoreItem(
            id,
            name,
            "0.1.0",
            "stable",
            "win-x64",
            false,
            $"https://cwd-store.example/tools/{id}/0.1.0/win-x64.zip",
            PlaceholderSha256,
            name + ".exe",
            name + ".exe status",
            description,
            "");
    }
}
