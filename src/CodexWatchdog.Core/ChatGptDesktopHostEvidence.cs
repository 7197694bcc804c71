/*
 * Bundles the observed host kind, activity surface and verification state, and Unknown shares one
 * instance with all three set to Unknown.
 */
namespace CodexWatchdog.Core;

public sealed record ChatGptDesktopHostEvidence(
    ChatGptDesktopHostKind Host,
    ChatGptDesktopActivitySurface Surface,
    HostEvidenceVerificationState VerificationState)
{
    public static ChatGptDesktopHostEvidence Unknown { get; } = new(
        ChatGptDesktopHostKind.Unknown,
        ChatGptDesktopActivitySurface.Unknown,
        HostEvidenceVerificationState.Unknown);
}
