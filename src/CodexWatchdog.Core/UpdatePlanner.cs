/*
 * Turns the update settings, a feed manifest, the installed version and a platform name into one
 * update decision. The checks run in a fixed order and the first that matches returns, so a later
 * rule is only reached when every earlier one has passed. Setting only, feed presence, version
 * parsing and comparison, the owner's ignore list and finally asset lookup each map to their own
 * decision.
 */
namespace CodexWatchdog.Core;

public static class UpdatePlanner
{
    public static UpdateCheckResult Evaluate(
        UpdateConfig config,
        UpdateManifest manifest,
        string currentVersion,
        string platform,
        bool explicitFeed = false)
    {
        // When explicitFeed is true, both the enabled flag and the configured feed address are
        // bypassed, so a caller supplying its own manifest still gets a full evaluation.
        if (!config.Enabled && !explicitFeed)
        {
            return new UpdateCheckResult
            {
                Decision = UpdateDecision.Disabled,
                CurrentVersion = currentVersion,
                LatestVersion = manifest.LatestVersion,
                Reason = "Update checking is disabled."
            };
        }

        if (string.IsNullOrWhiteSpace(config.FeedUrl) && !explicitFeed)
        {
            return new UpdateCheckResult
            {
                Decision = UpdateDecision.NoFeedConfigured,
                CurrentVersion = currentVersion,
                LatestVersion = manifest.LatestVersion,
                Reason = "No update feed is configured."
            };
        }

        // An unparsable current version also lands here, so this decision does not prove that the
        // manifest itself is at fault.
        if (string.IsNullOrWhiteSpace(manifest.LatestVersion) ||
            !TryParseVersion(currentVersion, out var current) ||
            !TryParseVersion(manifest.LatestVersion, out var latest))
        {
            return new UpdateCheckResult
            {
                Decision = UpdateDecision.InvalidManifest,
                CurrentVersion = currentVersion,
                LatestVersion = manifest.LatestVersion,
                ReleaseNotes = manifest.ReleaseNotes,
                Mandatory = manifest.Mandatory,
                Reason = "Update manifest or current version is invalid."
            };
        }

        // Comparison works component by component, and missing components count lower than zero,
        // so a current "1.2.0" against a latest "1.2" is reported as a newer local candidate.
        if (latest < current)
        {
            return new UpdateCheckResult
            {
                Decision = UpdateDecision.LocalCandidateNewer,
                CurrentVersion = currentVersion,
                LatestVersion = manifest.LatestVersion,
                ReleaseNotes = manifest.ReleaseNotes,
                Mandatory = manifest.Mandatory,
                Reason = "Local candidate is newer than the public update feed."
            };
        }

        if (latest == current)
        {
            return new UpdateCheckResult
            {
                Decision = UpdateDecision.NoUpdate,
                CurrentVersion = currentVersion,
                LatestVersion = manifest.LatestVersion,
                ReleaseNotes = manifest.ReleaseNotes,
                Mandatory = manifest.Mandatory,
                Reason = "Current version is up to date."
            };
        }

        // Matching uses the raw manifest string, ignoring case but not the "v" prefix, so an
        // ignored entry "v1.3" does not suppress a manifest "1.3".
        if (config.IgnoredVersions.Contains(manifest.LatestVersion, StringComparer.OrdinalIgnoreCase))
        {
            return new UpdateCheckResult
            {
                Decision = UpdateDecision.Ignored,
                Ignored = true,
                CurrentVersion = currentVersion,
                LatestVersion = manifest.LatestVersion,
                ReleaseNotes = manifest.ReleaseNotes,
                Mandatory = manifest.Mandatory,
                Reason = "Owner ignored this update version."
            };
        }

        // Platform names match without regard to case, and when several assets share a platform
        // the first one listed is used.
        var asset = manifest.Assets.FirstOrDefault(candidate => string.Equals(candidate.Platform, platform, StringComparison.OrdinalIgnoreCase));
        if (asset is null)
        {
            return new UpdateCheckResult
            {
                Decision = UpdateDecision.UnsupportedPlatform,
                CurrentVersion = currentVersion,
                LatestVersion = manifest.LatestVersion,
                ReleaseNotes = manifest.ReleaseNotes,
                Mandatory = manifest.Mandatory,
                Reason = "No update asset is available for this platform."
            };
        }

        // This is the only outcome that sets UpdateAvailable and attaches an asset.
        return new UpdateCheckResult
        {
            Decision = UpdateDecision.UpdateAvailable,
            UpdateAvailable = true,
            CurrentVersion = currentVersion,
            LatestVersion = manifest.LatestVersion,
            ReleaseNotes = manifest.ReleaseNotes,
            Mandatory = manifest.Mandatory,
            Asset = asset,
            Reason = "A newer verified update can be prepared after owner confirmation."
        };
    }

    private static bool TryParseVersion(string value, out Version version)
    {
        // Whitespace is trimmed first, then every leading v or V, so "  v1.4 " parses as 1.4. A
        // single number such as "2" fails because at least two components are needed.
        return Version.TryParse(value.Trim().TrimStart('v', 'V'), out version!);
    }
}
