/*
 * Presents an update-check result for display. FromResult flattens the result to strings and
 * stores the decision by its enum name. StatusText then maps that name back to a label. The shared
 * Disabled instance is used when checks are turned off.
 */
using CodexWatchdog.Core;

namespace CodexWatchdog.App.ViewModels;

public sealed record UpdateStatusSummaryViewModel(
    bool Enabled,
    string Decision,
    string LatestVersion,
    string Detail)
{
    public static UpdateStatusSummaryViewModel Disabled { get; } = new(
        false,
        "Disabled",
        string.Empty,
        "Update checks are disabled.");

    public static UpdateStatusSummaryViewModel FromResult(UpdateCheckResult result)
    {
        return new UpdateStatusSummaryViewModel(
            Enabled: true,
            result.Decision.ToString(),
            result.LatestVersion,
            string.IsNullOrWhiteSpace(result.ReleaseNotes)
                ? result.Reason
                : result.Reason + " " + result.ReleaseNotes);
    }

    /// <summary>
    /// Enabled is checked first, so a disabled instance reads "Disabled" whatever its decision is.
    /// A decision name not listed here is shown as it stands.
    /// </summary>
    public string StatusText => (Enabled, Decision) switch
    {
        (false, _) => "Disabled",
        (_, nameof(UpdateDecision.UpdateAvailable)) => "Update available",
        (_, nameof(UpdateDecision.NoUpdate)) => "Up to date",
        (_, nameof(UpdateDecision.LocalCandidateNewer)) => "Local candidate",
        (_, nameof(UpdateDecision.Ignored)) => "Ignored",
        (_, nameof(UpdateDecision.UnsupportedPlatform)) => "No package",
        (_, nameof(UpdateDecision.InvalidManifest)) => "Manifest error",
        (_, nameof(UpdateDecision.NoFeedConfigured)) => "No feed",
        _ => Decision,
    };

    public string LatestVersionText => string.IsNullOrWhiteSpace(LatestVersion)
        ? "No version"
        : LatestVersion;

    public string DetailText => string.IsNullOrWhiteSpace(Detail)
        ? "No update detail."
        : Detail;
}
