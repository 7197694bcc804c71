/*
 * The services the two loaders hand on: the CWD console's first-run setup, Codex diagnostic handoff
 * and CND offline lane, and the widget's bounded treatment loop. Their files live beside the
 * program's config: the first-run choices, the bootstrap journal and components, the exported
 * diagnostic packages, and the treatment rounds, audits and recovery records.
 */
using CodexWatchdog.Collectors;
using CodexWatchdog.Core;
using CodexWatchdog.Integrations.BomLight;
using CodexWatchdog.Platform;
using CodexWatchdog.Platform.Windows;
using CodexWatchdog.Storage;

namespace CodexWatchdog.App.ViewModels;

public static class CwdExperienceServices
{
    /// <summary>The relay's target id of the "CWd Diagnostics" conversation.</summary>
    public const string DiagnosticTargetId = "cwd-diagnostics";

    /// <summary>
    /// Setting (environment) that sends the Codex network check to another address, such as a
    /// stand-in on this machine, instead of the public hosts.
    /// </summary>
    public const string NetworkProbeUrlVariable = "CWD_NETWORK_PROBE_URL";

    public static async Task ConfigureAsync(
        CwdConsoleViewModel model,
        CodexWatchdogPlatformProfile profile,
        WatchdogConfig config,
        IProcessSnapshotSource processSource,
        Uri? networkProbeEndpoint = null,
        CancellationToken cancellationToken = default)
    {
        var directory = ConfigDirectory(profile);
        var preferenceStore = new FileCwdFirstRunPreferenceStore(Path.Combine(directory, "first-run-preferences.json"));
        var packageClient = new UnavailableChatGptDesktopPackageClient();
        var chatGpt = new ChatGptDesktopSetupCoordinator(
            new WindowsChatGptDesktopHostEnvironment(),
            packageClient,
            new LocalChatGptDesktopCodexCapabilityProbe(packageClient, async ct =>
                (await new CodexProcessCollector(processSource).CollectAsync(ct)).Evidence.ToChatGptDesktopHostEvidence()));
        var bootstrap = new CwdBootstrapCoordinator(
            new FileSystemCwdBootstrapRuntime(Path.Combine(directory, "bootstrap")),
            new FileCwdBootstrapStateStore(Path.Combine(directory, "bootstrap-state.json")));
        var elevated = Environment.IsPrivilegedProcess;
        var setup = new CwdFirstRunSetupCoordinator(
            chatGpt.AssessAsync,
            chatGpt.InstallAsync,
            (manifest, ct) => bootstrap.InitializeAsync(manifest, elevated, ct),
            bootstrap.RollbackAsync,
            bootstrap.UninstallAsync);
        var relay = new HttpClient { BaseAddress = new Uri(config.BomLight.BaseUrl), Timeout = TimeSpan.FromSeconds(5) };
        var diagnostic = new CwdDiagnosticExperienceService(
            new CodexDiagnosticHandoffCoordinator(
                new CodexDiagnosticArtifactStore(Path.Combine(directory, "diagnostics")),
                new BomCodexDiagnosticChannel(new HttpBomLightTransport(relay)),
                new HealthCheckCodexDiagnosticVerifier(profile.CodexHomePath, AppDataPath(profile), processSource, profile)),
            new HttpCodexNetworkHealthProbe(networkProbeEndpoint
                ?? (Uri.TryCreate(Environment.GetEnvironmentVariable(NetworkProbeUrlVariable), UriKind.Absolute, out var url) ? url : null)));
        model.ConfigureExperience(
            await preferenceStore.LoadAsync(cancellationToken),
            preferenceStore,
            setup,
            diagnostic,
            new CndOfflineToolkit(Path.Combine(AppContext.BaseDirectory, CndOfflineToolkit.RelativeBundlePath)),
            DiagnosticTargetId);
    }

    public static IBoundedTreatmentLoopOrchestrator CreateTreatmentLoop(
        CodexWatchdogPlatformProfile profile,
        IProcessSnapshotSource processSource)
    {
        var directory = Path.Combine(ConfigDirectory(profile), "treatment");
        var sender = new HttpUiBomRepairSender();
        var recoveryStore = new ConversationRecoveryStore(
            Path.Combine(directory, "recovery-state.json"),
            Path.Combine(directory, "recovery-audit.jsonl"));
        return new BoundedTreatmentLoopOrchestrator(
            new SingleRoundTreatmentOrchestrator(
                sender,
                new HealthCheckSingleRoundTreatmentVerifier(profile.CodexHomePath, AppDataPath(profile), processSource, profile)),
            new TreatmentLoopAuditStore(Path.Combine(directory, "loop-audit.jsonl")),
            new TreatmentRoundPackageStore(Path.Combine(directory, "rounds"), profile.ActionHistoryPath, Path.Combine(directory, "restore")),
            recovery: new StalledConversationRecoveryCoordinator(
                sender,
                new CodexConversationActivitySource(profile.CodexHomePath, processSource),
                recoveryStore,
                new UnavailableChatGptDesktopStopOperator(),
                Path.Combine(directory, "continue")),
            recoveryStore: recoveryStore,
            experienceStore: new TreatmentExperienceStore(Path.Combine(directory, "experience.jsonl")));
    }

    private static string ConfigDirectory(CodexWatchdogPlatformProfile profile)
        => Path.GetDirectoryName(profile.ConfigPath) ?? Environment.CurrentDirectory;

    private static string AppDataPath(CodexWatchdogPlatformProfile profile)
        => CodexAppDataDiscovery.Discover(profile.CodexAppDataCandidates).Path;
}
