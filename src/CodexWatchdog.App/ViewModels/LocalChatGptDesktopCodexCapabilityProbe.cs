/*
 * Decides whether the installed ChatGPT desktop package and its host evidence show a ready Codex
 * surface, checking in a fixed order: package identity, then host evidence, then the active
 * surface. The first failed check returns at once with a reason code. Host evidence is fetched
 * through the injected delegate only after the package check passes. Any failure other than the
 * caller's own cancellation becomes an Unknown observation instead of an exception.
 */
using CodexWatchdog.Core;

namespace CodexWatchdog.App.ViewModels;

public sealed class LocalChatGptDesktopCodexCapabilityProbe(
    IChatGptDesktopPackageClient packageClient,
    Func<CancellationToken, Task<ChatGptDesktopHostEvidence>> collectHostEvidence) : IChatGptDesktopCapabilityProbe
{
    /// <summary>
    /// Both dependencies are required; a null argument throws at construction, so ProbeAsync never
    /// has to check them.
    /// </summary>
    private readonly IChatGptDesktopPackageClient _packageClient =
        packageClient ?? throw new ArgumentNullException(nameof(packageClient));
    private readonly Func<CancellationToken, Task<ChatGptDesktopHostEvidence>> _collectHostEvidence =
        collectHostEvidence ?? throw new ArgumentNullException(nameof(collectHostEvidence));

    public async Task<ChatGptDesktopCapabilityObservation> ProbeAsync(CancellationToken cancellationToken)
    {
        try
        {
            var package = await _packageClient.DetectInstalledAsync(cancellationToken);
            if (!ChatGptDesktopOfficialPolicy.IsExactInstalledPackage(package))
                return Unknown("chatgpt_installed_identity_unknown");

            var evidence = await _collectHostEvidence(cancellationToken);
            // Both the host kind and the signature verification state must match; either alone
            // yields Unknown rather than CodexUnavailable.
            if (evidence.Host != ChatGptDesktopHostKind.ChatGptDesktop
                || evidence.VerificationState != HostEvidenceVerificationState.Verified)
                return Unknown("chatgpt_codex_host_evidence_unknown");
            // A verified host on a non-Codex surface is reported as CodexUnavailable, not Unknown,
            // and still carries the package version.
            if (evidence.Surface != ChatGptDesktopActivitySurface.Codex)
                return new ChatGptDesktopCapabilityObservation(
                    ChatGptDesktopCapabilityState.CodexUnavailable,
                    "chatgpt_desktop_win",
                    package.Version,
                    "chatgpt_surface_not_codex");

            return new ChatGptDesktopCapabilityObservation(
                ChatGptDesktopCapabilityState.CodexReady,
                "chatgpt_desktop_win",
                package.Version,
                "chatgpt_codex_ready");
        }
        catch(OperationCanceledException) when(cancellationToken.IsCancellationRequested) { throw; }
        catch { return Unknown("chatgpt_codex_capability_probe_failed"); }
    }

    /// <summary>
    /// Unknown observations carry empty host and version strings, so only the reason code tells
    /// these failures apart.
    /// </summary>
    private static ChatGptDesktopCapabilityObservation Unknown(string reason) => new(
        ChatGptDesktopCapabilityState.Unknown,
        "",
        "",
        reason);
}
