/*
 * Drives first-run setup through constructor-supplied delegates: assessing the ChatGPT desktop
 * app, optionally installing it, and initializing, rolling back or uninstalling Cwd components
 * against one bootstrap manifest. ExecuteSelectedAsync re-assesses first, then walks a fixed
 * ladder: confirmation, install, readiness, preference, initialize. Every public method returns a
 * CwdFirstRunSetupResult. FromAssessment and FromBootstrap turn delegate results into setup
 * states. Result sets the last flag from the ChatGPT result's CanInitializeCwd, or false when
 * there is none.
 */
using CodexWatchdog.Core;
using CodexWatchdog.Storage;

namespace CodexWatchdog.App.ViewModels;

/// <summary>
/// Runs first-run setup through injected delegates. Every step that installs, initializes, rolls
/// back or uninstalls returns NeedsConfirmation unless userConfirmed is true.
/// </summary>
public sealed class CwdFirstRunSetupCoordinator
{
    /// <summary>
    /// Called afresh by both AssessAsync and ExecuteSelectedAsync, so decisions never rest on a
    /// stale assessment.
    /// </summary>
    private readonly Func<CancellationToken, Task<ChatGptDesktopSetupResult>> _assessChatGpt;
    /// <summary>
    /// The only call passes true, and it happens only after confirmation has been checked.
    /// </summary>
    private readonly Func<bool, CancellationToken, Task<ChatGptDesktopSetupResult>> _installChatGpt;
    private readonly Func<
        CwdBootstrapManifestEnvelope,
        CancellationToken,
        Task<CwdBootstrapRunResult>> _initializeCwd;
    private readonly Func<
        CwdBootstrapManifestEnvelope,
        CancellationToken,
        Task<CwdBootstrapRunResult>> _rollbackCwd;
    /// <summary>
    /// The only call passes false for the bool.
    /// </summary>
    private readonly Func<
        CwdBootstrapManifestEnvelope,
        bool,
        CancellationToken,
        Task<CwdBootstrapRunResult>> _uninstallCwd;
    /// <summary>
    /// Fixed at construction, so rollback and uninstall act on the same manifest initialize used.
    /// </summary>
    private readonly CwdBootstrapManifestEnvelope _manifest;

    public CwdFirstRunSetupCoordinator(
        Func<CancellationToken, Task<ChatGptDesktopSetupResult>> assessChatGpt,
        Func<bool, CancellationToken, Task<ChatGptDesktopSetupResult>> installChatGpt,
        Func<
            CwdBootstrapManifestEnvelope,
            CancellationToken,
            Task<CwdBootstrapRunResult>> initializeCwd,
        Func<
            CwdBootstrapManifestEnvelope,
            CancellationToken,
            Task<CwdBootstrapRunResult>> rollbackCwd,
        Func<
            CwdBootstrapManifestEnvelope,
            bool,
            CancellationToken,
            Task<CwdBootstrapRunResult>> uninstallCwd,
        CwdBootstrapManifestEnvelope? manifest = null)
    {
        _assessChatGpt = assessChatGpt
            ?? throw new ArgumentNullException(nameof(assessChatGpt));
        _installChatGpt = installChatGpt
            ?? throw new ArgumentNullException(nameof(installChatGpt));
        _initializeCwd = initializeCwd
            ?? throw new ArgumentNullException(nameof(initializeCwd));
        _rollbackCwd = rollbackCwd
            ?? throw new ArgumentNullException(nameof(rollbackCwd));
        _uninstallCwd = uninstallCwd
            ?? throw new ArgumentNullException(nameof(uninstallCwd));
        // Falls back to the catalog's default manifest when none is given.
        _manifest = manifest ?? CwdBootstrapCatalog.CreateDefault();
    }

    /// <summary>
    /// Read-only: only the assessment delegate runs, and nothing is installed or initialized.
    /// </summary>
    public async Task<CwdFirstRunSetupResult> AssessAsync(CancellationToken cancellationToken)
    {
        var chatGpt = await _assessChatGpt(cancellationToken);
        return FromAssessment(chatGpt);
    }

    public async Task<CwdFirstRunSetupResult> ExecuteSelectedAsync(
        CwdFirstRunPreferences preferences,
        bool userConfirmed,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(preferences);
        var chatGpt = await _assessChatGpt(cancellationToken);
        // Decided from the pre-install assessment. Example: app absent, install offered,
        // userConfirmed false gives NeedsConfirmation with requiresConfirmation true, and the
        // install delegate is never called.
        var hasMutatingWork = (
            preferences.OfferOfficialChatGptInstallWhenMissing
            && chatGpt.State == ChatGptDesktopSetupState.Absent)
            || (preferences.InitializeCwdComponents && chatGpt.CanInitializeCwd);
        if (hasMutatingWork && !userConfirmed)
            return Result(
                CwdFirstRunSetupState.NeedsConfirmation,
                "cwd_setup_confirmation_required",
                chatGpt,
                null,
                true);

        if (chatGpt.State == ChatGptDesktopSetupState.Absent)
        {
            // Absent with installs not offered stops here without confirmation, because nothing
            // would change.
            if (!preferences.OfferOfficialChatGptInstallWhenMissing)
                return Result(
                    CwdFirstRunSetupState.ChatGptActionRequired,
                    "chatgpt_install_choice_disabled",
                    chatGpt,
                    null,
                    false);
            if (!userConfirmed)
                return Result(
                    CwdFirstRunSetupState.NeedsConfirmation,
                    "cwd_setup_confirmation_required",
                    chatGpt,
                    null,
                    true);
            // The install result replaces the assessment, so the readiness checks below see the
            // post-install state; an install that leaves CanInitializeCwd false ends as
            // CodexNotReady with its reason.
            chatGpt = await _installChatGpt(true, cancellationToken);
        }

        if (!chatGpt.CanInitializeCwd)
            return Result(
                CwdFirstRunSetupState.CodexNotReady,
                Blank(chatGpt.Reason, "chatgpt_codex_not_ready"),
                chatGpt,
                null,
                false);
        // Readiness alone counts as Ready when the user opted out of initialization; no bootstrap
        // runs.
        if (!preferences.InitializeCwdComponents)
            return Result(
                CwdFirstRunSetupState.Ready,
                "cwd_initialization_choice_disabled",
                chatGpt,
                null,
                false);
        if (!userConfirmed)
            return Result(
                CwdFirstRunSetupState.NeedsConfirmation,
                "cwd_setup_confirmation_required",
                chatGpt,
                null,
                true);

        // Only a bootstrap state of exactly Completed yields Initialized.
        var bootstrap = await _initializeCwd(_manifest, cancellationToken);
        return FromBootstrap(
            chatGpt,
            bootstrap,
            CwdBootstrapRunState.Completed,
            CwdFirstRunSetupState.Initialized,
            "cwd_setup_initialized");
    }

    public async Task<CwdFirstRunSetupResult> RollbackAsync(
        bool userConfirmed,
        CancellationToken cancellationToken)
    {
        // Without confirmation no delegate runs, and ChatGPT is not assessed at all.
        if (!userConfirmed)
            return ConfirmationRequired("cwd_rollback_confirmation_required");
        // ChatGPT is not assessed for rollback, so null is passed and the result's last flag is
        // false.
        var bootstrap = await _rollbackCwd(_manifest, cancellationToken);
        return FromBootstrap(
            null,
            bootstrap,
            CwdBootstrapRunState.RolledBack,
            CwdFirstRunSetupState.RolledBack,
            "cwd_setup_rolled_back");
    }

    public async Task<CwdFirstRunSetupResult> UninstallAsync(
        bool userConfirmed,
        CancellationToken cancellationToken)
    {
        if (!userConfirmed)
            return ConfirmationRequired("cwd_uninstall_confirmation_required");
        var bootstrap = await _uninstallCwd(_manifest, false, cancellationToken);
        return FromBootstrap(
            null,
            bootstrap,
            CwdBootstrapRunState.Uninstalled,
            CwdFirstRunSetupState.Uninstalled,
            "cwd_setup_uninstalled");
    }

    private static CwdFirstRunSetupResult FromAssessment(ChatGptDesktopSetupResult chatGpt)
    {
        // Readiness is checked before Absent, so an app that can already initialize is never
        // offered an install.
        if (chatGpt.CanInitializeCwd)
            return Result(
                CwdFirstRunSetupState.Ready,
                "cwd_setup_ready",
                chatGpt,
                null,
                false);
        // Absent offers the install action and flags that confirmation will be needed to act on
        // it.
        if (chatGpt.State == ChatGptDesktopSetupState.Absent)
            return Result(
                CwdFirstRunSetupState.ChatGptActionRequired,
                "chatgpt_install_action_available",
                chatGpt,
                null,
                true);
        // UnsupportedHost maps to Unsupported; any other not-ready state maps to CodexNotReady.
        return Result(
            chatGpt.State == ChatGptDesktopSetupState.UnsupportedHost
                ? CwdFirstRunSetupState.Unsupported
                : CwdFirstRunSetupState.CodexNotReady,
            Blank(chatGpt.Reason, "chatgpt_codex_not_ready"),
            chatGpt,
            null,
            false);
    }

    private static CwdFirstRunSetupResult FromBootstrap(
        ChatGptDesktopSetupResult? chatGpt,
        CwdBootstrapRunResult bootstrap,
        CwdBootstrapRunState expected,
        CwdFirstRunSetupState successState,
        string successReason)
    {
        // Success means the bootstrap reached exactly the expected state; any other state, even a
        // success state of another operation, gives Failed.
        var succeeded = bootstrap.State == expected;
        // Example: if rollback returns Completed instead of RolledBack, the result is Failed with
        // the bootstrap's reason, or "cwd_bootstrap_failed" when that reason is blank.
        return Result(
            succeeded ? successState : CwdFirstRunSetupState.Failed,
            succeeded ? successReason : Blank(bootstrap.Reason, "cwd_bootstrap_failed"),
            chatGpt,
            bootstrap,
            false);
    }

    private static CwdFirstRunSetupResult ConfirmationRequired(string reason)
        => Result(CwdFirstRunSetupState.NeedsConfirmation, reason, null, null, true);

    /// <summary>
    /// Keeps the constructor order and the derived last argument in one place for every outcome.
    /// </summary>
    private static CwdFirstRunSetupResult Result(
        CwdFirstRunSetupState state,
        string reason,
        ChatGptDesktopSetupResult? chatGpt,
        CwdBootstrapRunResult? bootstrap,
        bool requiresConfirmation)
        => new(
            state,
            reason,
            chatGpt,
            bootstrap,
            requiresConfirmation,
            chatGpt?.CanInitializeCwd ?? false);

    /// <summary>
    /// A null, empty or whitespace-only value such as "  " is replaced by the fallback.
    /// </summary>
    private static string Blank(string value, string fallback)
        => string.IsNullOrWhiteSpace(value) ? fallback : value;
}
