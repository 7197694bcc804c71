/*
 * The outcome of one update check: the decision, the versions compared, the release notes and,
 * only when an update is available, the asset to prepare.
 */
namespace CodexWatchdog.Core;

public sealed record UpdateCheckResult
{
    public UpdateDecision Decision { get; init; }
    public bool UpdateAvailable { get; init; }
    public bool Ignored { get; init; }
    public string CurrentVersion { get; init; } = "";
    public string LatestVersion { get; init; } = "";
    public string ReleaseNotes { get; init; } = "";
    public bool Mandatory { get; init; }
    public UpdateAsset? Asset { get; init; }
    public string Reason { get; init; } = "";
}
