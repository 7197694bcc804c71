/*
 * Builds the method-pack status line from a manifest, its config and the entitlement. The detail
 * text reflects only whether updates are enabled in the config, and the status line combines the
 * version with the number of methods.
 */
using CodexWatchdog.Core;

namespace CodexWatchdog.App.ViewModels;

public sealed record RepairMethodPackStatusSummaryViewModel(
    string Version,
    int MethodCount,
    bool UpdateEnabled,
    bool Entitled,
    string Detail)
{
    public static RepairMethodPackStatusSummaryViewModel FromManifest(
        RepairMethodPackManifest manifest,
        RepairMethodPackConfig config,
        ProductEntitlement entitlement)
    {
        var entitled = entitlement.AllowsBomMethodUpdates;
        var detail = config.Enabled
            ? "Method updates enabled."
            : "Method updates disabled.";
        return new RepairMethodPackStatusSummaryViewModel(
            string.IsNullOrWhiteSpace(manifest.LatestVersion) ? "2026.06.11.0" : manifest.LatestVersion,
            manifest.Methods.Length,
            config.Enabled,
            entitled,
            detail);
    }

    public string StatusText => $"{Version} / {MethodCount:N0} methods";

    public string DetailText => Detail;
}
