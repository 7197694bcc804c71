/*
 * Bundles process counts and reduces them to desktop host evidence.
 */
using CodexWatchdog.Core;

namespace CodexWatchdog.Collectors;

public sealed record CodexProcessEvidence(int ProcessCount, int AppServerCount, int OrphanAppServerCount, long MaxWorkingSetBytes)
{
    /// <summary>
    /// Defaults to zero when not initialised, which makes the host Unknown.
    /// </summary>
    public int SupportedHostCount { get; init; }
    public int SupportedAppServerCount { get; init; }
    public int LegacyStandaloneProcessCount { get; init; }

    /// <summary>
    /// Any positive count gives a verified modern-app host with an unverified activity surface;
    /// other counts don't affect it.
    /// </summary>
    public ChatGptDesktopHostEvidence ToChatGptDesktopHostEvidence() =>
        SupportedHostCount <= 0
            ? ChatGptDesktopHostEvidence.Unknown
            : new ChatGptDesktopHostEvidence(
                ChatGptDesktopHostKind.ChatGptDesktop,
                ChatGptDesktopActivitySurface.Unknown,
                HostEvidenceVerificationState.Verified);
}
