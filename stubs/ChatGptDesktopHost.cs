/*
 * Stand-in for the official ChatGPT desktop app (its store package, installer and window), a host
 * program that can't be had here. It lets ChatGptDesktopSetupCoordinator and the stalled
 * conversation recovery run: the package is reported as not observable, its source unverified,
 * and install, launch and stop are refused, each with a reason the console shows. Compiled into
 * the App (see CodexWatchdog.App.csproj), which creates these classes.
 */
using CodexWatchdog.Core;

namespace CodexWatchdog.App.ViewModels;

public sealed class UnavailableChatGptDesktopPackageClient : IChatGptDesktopPackageClient
{
    private const string Reason = "chatgpt_desktop_host_unavailable";

    public Task<ChatGptDesktopSourceInspection> InspectSourceAsync(CancellationToken cancellationToken)
        => Task.FromResult(new ChatGptDesktopSourceInspection(false, Reason) { Blocker = ChatGptDesktopInstallBlocker.StoreUnavailable });

    public Task<ChatGptDesktopPackageObservation> DetectInstalledAsync(CancellationToken cancellationToken)
        => Task.FromResult(new ChatGptDesktopPackageObservation(false, false, null, null, null, null, null,
            System.Runtime.InteropServices.RuntimeInformation.OSArchitecture, "unobserved", Reason));

    public Task<ChatGptDesktopInstallAttempt> InstallAsync(bool userConfirmed, CancellationToken cancellationToken)
        => Task.FromResult(new ChatGptDesktopInstallAttempt(false,
            userConfirmed ? ChatGptDesktopInstallBlocker.StoreUnavailable : ChatGptDesktopInstallBlocker.UserDeclined, Reason));

    public Task<ChatGptDesktopLaunchAttempt> LaunchAsync(bool userConfirmed, CancellationToken cancellationToken)
        => Task.FromResult(new ChatGptDesktopLaunchAttempt(false, Reason));
}

public sealed class UnavailableChatGptDesktopStopOperator : IChatGptDesktopStopOperator
{
    public Task<ChatGptDesktopStopResult> RequestStopAsync(ChatGptDesktopTargetMetadata target, CancellationToken cancellationToken)
        => Task.FromResult(new ChatGptDesktopStopResult(false, false, "chatgpt_desktop_host_unavailable"));
}
