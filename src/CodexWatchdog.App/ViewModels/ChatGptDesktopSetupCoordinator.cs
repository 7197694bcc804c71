/*
 * Decides whether the desktop ChatGPT app can host Codex, and can install and launch it.
 * AssessAsync and InstallAsync run the same gates in the same order: host support, package
 * observation, then installed identity, ending in a capability probe. InstallAsync adds source
 * verification, user confirmation, the install, a fresh detection and a launch before it probes.
 * Every outcome is built through Result, and FromCapability turns a probe into Ready, sign-in,
 * unavailable or Unknown. No state is kept between calls apart from the three injected
 * collaborators.
 */
using CodexWatchdog.Core;

namespace CodexWatchdog.App.ViewModels;

public sealed class ChatGptDesktopSetupCoordinator
{
    private readonly IChatGptDesktopHostEnvironment _hostEnvironment;
    private readonly IChatGptDesktopPackageClient _packageClient;
    private readonly IChatGptDesktopCapabilityProbe _capabilityProbe;

    public ChatGptDesktopSetupCoordinator(
        IChatGptDesktopHostEnvironment hostEnvironment,
        IChatGptDesktopPackageClient packageClient,
        IChatGptDesktopCapabilityProbe capabilityProbe)
    {
        // Each collaborator is null-checked once here, so the methods below call them without
        // further checks.
        _hostEnvironment = hostEnvironment ?? throw new ArgumentNullException(nameof(hostEnvironment));
        _packageClient = packageClient ?? throw new ArgumentNullException(nameof(packageClient));
        _capabilityProbe = capabilityProbe ?? throw new ArgumentNullException(nameof(capabilityProbe));
    }

    /// <summary>
    /// Read-only check: it never installs or launches, and it returns at the first gate that fails.
    /// Example: supported host, package observed but not installed, source verified gives Absent
    /// with requiresConfirmation true, which is the case InstallAsync then acts on.
    /// </summary>
    public async Task<ChatGptDesktopSetupResult> AssessAsync(CancellationToken cancellationToken)
    {
        var host = _hostEnvironment.Observe();
        // An unsupported host returns before any package query, so both package and capability are
        // null in this result.
        if (!ChatGptDesktopOfficialPolicy.IsSupportedHost(host))
        {
            return Result(
                ChatGptDesktopSetupState.UnsupportedHost,
                "chatgpt_host_unsupported",
                package: null,
                capability: null,
                requiresConfirmation: false,
                canInitializeCwd: false,
                blocker: ChatGptDesktopInstallBlocker.Compatibility);
        }

        var package = await _packageClient.DetectInstalledAsync(cancellationToken).ConfigureAwait(false);
        // An inconclusive detection yields Unknown rather than Absent, so the install path is
        // offered only when absence was actually observed.
        if (!package.Observed)
        {
            return Result(
                ChatGptDesktopSetupState.Unknown,
                BlankTo(package.Reason, "chatgpt_package_observation_unknown"),
                package,
                null,
                false,
                false,
                ChatGptDesktopInstallBlocker.Unknown);
        }

        if (!package.Installed)
        {
            // The source is inspected only when the package is missing; an installed package never
            // reaches this call.
            var source = await _packageClient.InspectSourceAsync(cancellationToken).ConfigureAwait(false);
            if (!source.Verified)
            {
                // An unverified source that still reports blocker None is turned into
                // PolicyBlocked, so a SourceUnavailable result never carries None.
                return Result(
                    ChatGptDesktopSetupState.SourceUnavailable,
                    BlankTo(source.Reason, "chatgpt_official_source_unknown"),
                    package,
                    null,
                    false,
                    false,
                    source.Blocker == ChatGptDesktopInstallBlocker.None
                        ? ChatGptDesktopInstallBlocker.PolicyBlocked
                        : source.Blocker);
            }

            // Absent is the only AssessAsync outcome with requiresConfirmation set;
            // canInitializeCwd stays false until Codex is ready.
            return Result(
                ChatGptDesktopSetupState.Absent,
                "new_chatgpt_not_installed",
                package,
                null,
                true,
                false,
                ChatGptDesktopInstallBlocker.None);
        }

        // An installed package that fails the exact-identity check is never probed and is reported
        // as Unknown.
        if (!ChatGptDesktopOfficialPolicy.IsExactInstalledPackage(package))
        {
            return Result(
                ChatGptDesktopSetupState.Unknown,
                "chatgpt_installed_identity_unknown",
                package,
                null,
                false,
                false,
                ChatGptDesktopInstallBlocker.Unknown);
        }

        // The probe runs only after the host, the observation and the identity have all passed.
        var capability = await _capabilityProbe.ProbeAsync(cancellationToken).ConfigureAwait(false);
        return FromCapability(package, capability);
    }

    /// <summary>
    /// When the exact package is already installed, this returns the probe result without
    /// installing, so repeated calls on an installed app only re-probe.
    /// </summary>
    public async Task<ChatGptDesktopSetupResult> InstallAsync(bool userConfirmed, CancellationToken cancellationToken)
    {
        if (!ChatGptDesktopOfficialPolicy.IsSupportedHost(_hostEnvironment.Observe()))
        {
            return Result(
                ChatGptDesktopSetupState.UnsupportedHost,
                "chatgpt_host_unsupported",
                package: null,
                capability: null,
                requiresConfirmation: false,
                canInitializeCwd: false,
                blocker: ChatGptDesktopInstallBlocker.Compatibility);
        }

        var before = await _packageClient.DetectInstalledAsync(cancellationToken).ConfigureAwait(false);
        if (!before.Observed)
        {
            return Result(
                ChatGptDesktopSetupState.Unknown,
                BlankTo(before.Reason, "chatgpt_package_observation_unknown"),
                before,
                null,
                false,
                false,
                ChatGptDesktopInstallBlocker.Unknown);
        }

        if (before.Installed)
        {
            if (!ChatGptDesktopOfficialPolicy.IsExactInstalledPackage(before))
            {
                return Result(
                    ChatGptDesktopSetupState.Unknown,
                    "chatgpt_installed_identity_unknown",
                    before,
                    null,
                    false,
                    false,
                    ChatGptDesktopInstallBlocker.Unknown);
            }

            var currentCapability = await _capabilityProbe.ProbeAsync(cancellationToken).ConfigureAwait(false);
            return FromCapability(before, currentCapability);
        }

        var source = await _packageClient.InspectSourceAsync(cancellationToken).ConfigureAwait(false);
        // Same coercion as in AssessAsync: an unverified source with blocker None is reported as
        // PolicyBlocked.
        if (!source.Verified)
        {
            return Result(
                ChatGptDesktopSetupState.SourceUnavailable,
                BlankTo(source.Reason, "chatgpt_official_source_unknown"),
                before,
                null,
                false,
                false,
                source.Blocker == ChatGptDesktopInstallBlocker.None
                    ? ChatGptDesktopInstallBlocker.PolicyBlocked
                    : source.Blocker);
        }

        // Confirmation is asked for only after the source is verified; without it the result is
        // NeedsConfirmation with blocker UserDeclined, and no install is attempted.
        if (!userConfirmed)
        {
            return Result(
                ChatGptDesktopSetupState.NeedsConfirmation,
                "chatgpt_install_confirmation_required",
                before,
                null,
                true,
                false,
                ChatGptDesktopInstallBlocker.UserDeclined);
        }

        // true is passed only because userConfirmed was checked just above.
        var installAttempt = await _packageClient.InstallAsync(true, cancellationToken).ConfigureAwait(false);
        if (!installAttempt.Succeeded)
        {
            // The client's blocker is passed through unchanged here, unlike the source path, which
            // replaces None.
            return Result(
                ChatGptDesktopSetupState.InstallBlocked,
                BlankTo(installAttempt.Reason, "chatgpt_install_failed_unknown"),
                before,
                null,
                false,
                false,
                installAttempt.Blocker);
        }

        // The package is detected again instead of trusting the install attempt; this fresh
        // observation must pass the identity check and is the one carried into every later result.
        var installed = await _packageClient.DetectInstalledAsync(cancellationToken).ConfigureAwait(false);
        if (!ChatGptDesktopOfficialPolicy.IsExactInstalledPackage(installed))
        {
            return Result(
                ChatGptDesktopSetupState.Unknown,
                "chatgpt_post_install_identity_unknown",
                installed,
                null,
                false,
                false,
                ChatGptDesktopInstallBlocker.Unknown);
        }

        // A failed launch maps to InstalledCodexUnavailable rather than InstallBlocked, because the
        // package is already installed at this point.
        var launch = await _packageClient.LaunchAsync(true, cancellationToken).ConfigureAwait(false);
        if (!launch.Launched)
        {
            return Result(
                ChatGptDesktopSetupState.InstalledCodexUnavailable,
                BlankTo(launch.Reason, "chatgpt_launch_failed"),
                installed,
                null,
                false,
                false,
                ChatGptDesktopInstallBlocker.Unknown);
        }

        // The capability is probed only after a successful launch.
        var installedCapability = await _capabilityProbe.ProbeAsync(cancellationToken).ConfigureAwait(false);
        return FromCapability(installed, installedCapability);
    }

    /// <summary>
    /// CodexReady is the only result that allows initializing the working directory. Capability
    /// states other than NeedsSignIn and CodexUnavailable that are not ready fall to Unknown with a
    /// package-state blocker.
    /// </summary>
    private static ChatGptDesktopSetupResult FromCapability(
        ChatGptDesktopPackageObservation package,
        ChatGptDesktopCapabilityObservation capability)
    {
        // Readiness is judged from the package and the capability together, before the switch, so
        // the switch only sees combinations that are not ready.
        if (ChatGptDesktopOfficialPolicy.IsCodexReady(package, capability))
        {
            return Result(
                ChatGptDesktopSetupState.Ready,
                "chatgpt_codex_ready",
                package,
                capability,
                false,
                canInitializeCwd: true,
                ChatGptDesktopInstallBlocker.None);
        }

        // The NeedsSignIn and CodexUnavailable arms carry blocker None, while the default arm
        // marks Unknown.
        return capability.State switch
        {
            ChatGptDesktopCapabilityState.NeedsSignIn => Result(
                ChatGptDesktopSetupState.InstalledNeedsSignIn,
                "chatgpt_sign_in_required",
                package,
                capability,
                false,
                false,
                ChatGptDesktopInstallBlocker.None),
            ChatGptDesktopCapabilityState.CodexUnavailable => Result(
                ChatGptDesktopSetupState.InstalledCodexUnavailable,
                "chatgpt_codex_surface_unavailable",
                package,
                capability,
                false,
                false,
                ChatGptDesktopInstallBlocker.None),
            _ => Result(
                ChatGptDesktopSetupState.Unknown,
                "chatgpt_codex_capability_unknown",
                package,
                capability,
                false,
                false,
                ChatGptDesktopInstallBlocker.Unknown),
        };
    }

    /// <summary>
    /// Every result from this class passes through here, so each one, early host failures included,
    /// carries ChatGptDesktopOfficialPolicy.Source.
    /// </summary>
    private static ChatGptDesktopSetupResult Result(
        ChatGptDesktopSetupState state,
        string reason,
        ChatGptDesktopPackageObservation? package,
        ChatGptDesktopCapabilityObservation? capability,
        bool requiresConfirmation,
        bool canInitializeCwd,
        ChatGptDesktopInstallBlocker blocker) => new(
            state,
            reason,
            ChatGptDesktopOfficialPolicy.Source,
            package,
            capability,
            requiresConfirmation,
            canInitializeCwd,
            blocker);

    /// <summary>
    /// Null, empty and whitespace-only values all count as blank; for example "  " becomes the
    /// fallback.
    /// </summary>
    private static string BlankTo(string value, string fallback) =>
        string.IsNullOrWhiteSpace(value) ? fallback : value;
}
