/*
 * Decides whether a newer repair method library can be offered by running ordered gates over the
 * config and manifest and returning the first one that applies. The gates are disabled, then no
 * feed URL, then unparseable versions or an empty method list, then not newer. When explicitFeed
 * is true, the first two gates are skipped. Only a strictly newer manifest version yields
 * UpdateAvailable with a user notification.
 */
namespace CodexWatchdog.Core;

public static class RepairMethodPackPlanner
{
	public static RepairMethodPackCheckResult Evaluate(
		RepairMethodPackConfig config,
		RepairMethodPackManifest manifest,
		ProductEntitlement entitlement,
		bool explicitFeed = false)
	{
		if (!config.Enabled && !explicitFeed)
		{
			return new RepairMethodPackCheckResult
			{
				Decision = RepairMethodPackDecision.Disabled,
				InstalledVersion = config.InstalledVersion,
				LatestVersion = manifest.LatestVersion,
				Reason = "Repair method updates are disabled.",
			};
		}

		if (string.IsNullOrWhiteSpace(config.FeedUrl) && !explicitFeed)
		{
			return new RepairMethodPackCheckResult
			{
				Decision = RepairMethodPackDecision.NoFeedConfigured,
				InstalledVersion = config.InstalledVersion,
				LatestVersion = manifest.LatestVersion,
				Summary = manifest.Summary,
				Reason = "No repair method feed is configured.",
			};
		}

		// Versions are parsed before any comparison, so a malformed installed or latest version is
		// reported as an invalid manifest rather than treated as older.
		if (!TryParseVersion(config.InstalledVersion, out Version installed) ||
			!TryParseVersion(manifest.LatestVersion, out Version latest) ||
			manifest.Methods.Length == 0)
		{
			return new RepairMethodPackCheckResult
			{
				Decision = RepairMethodPackDecision.InvalidManifest,
				InstalledVersion = config.InstalledVersion,
				LatestVersion = manifest.LatestVersion,
				Summary = manifest.Summary,
				Reason = "Repair method manifest is invalid.",
			};
		}

		// Compared as System.Version by numeric component: installed "2026.06.11.0" against latest
		// "v2026.06.12" gives 2026.6.12 > 2026.6.11.0, so an update is offered, while equal
		// versions stop here.
		if (latest <= installed)
		{
			return new RepairMethodPackCheckResult
			{
				Decision = RepairMethodPackDecision.NoUpdate,
				InstalledVersion = config.InstalledVersion,
				LatestVersion = manifest.LatestVersion,
				Summary = manifest.Summary,
				Reason = "BoM method library is up to date.",
			};
		}

		// This branch alone sets UpdateAvailable and NotifyUser.
		return new RepairMethodPackCheckResult
		{
			Decision = RepairMethodPackDecision.UpdateAvailable,
			UpdateAvailable = true,
			NotifyUser = true,
			InstalledVersion = config.InstalledVersion,
			LatestVersion = manifest.LatestVersion,
			Summary = manifest.Summary,
			Reason = "A newer BoM repair method library is available.",
			UserMessage = "BoM method library updated to " +
				manifest.LatestVersion + ".",
		};
	}

	/// <summary>
	/// Whitespace and any leading v or V are removed, so "v2026.06.11.0" parses as 2026.6.11.0.
	/// </summary>
	private static bool TryParseVersion(string value, out Version version)
	{
		return Version.TryParse(value.Trim().TrimStart('v', 'V'), out version!);
	}
}
