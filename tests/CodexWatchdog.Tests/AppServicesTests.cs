using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using CodexWatchdog.App.ViewModels;
using CodexWatchdog.Core;
using CodexWatchdog.Integrations.BomLight;
using CodexWatchdog.Platform;
using CodexWatchdog.Platform.Windows;
using CodexWatchdog.Storage;
using CodexWatchdog.Stubs;

namespace CodexWatchdog.Tests;

/// <summary>
/// The console's first-run setup, Codex diagnostic handoff and CND offline lane, with the services
/// CwdExperienceServices builds for the loader, over a made-up agent home and the BomLight
/// stand-in on 127.0.0.1.
/// </summary>
public sealed class AppServicesTests : IDisposable
{
    private const string ProblemId = "problem.codex.session_pressure";
    private const string RuleVersion = "2026.07.30.1";
    private readonly string _dir = Directory.CreateTempSubdirectory("cwd-services-").FullName;
    private readonly LocalServer _relay;
    private readonly string _relayUrl;
    private readonly CodexWatchdogPlatformProfile _profile;

    public AppServicesTests()
    {
        _profile = CodexWatchdogPlatformResolver.Resolve(new PlatformProbeInput(
            PlatformOsKind.Linux, Path.Combine(_dir, "home"), "", "", new Dictionary<string, string>()));
        Directory.CreateDirectory(Path.Combine(_profile.CodexHomePath, "sessions"));
        Directory.CreateDirectory(Path.Combine(_dir, "relay", "bomlight"));
        File.WriteAllText(Path.Combine(_dir, "relay", "bomlight", "targets.json"), """
            [{"target_id":"cwd-diagnostics","target_kind":"chatgpt_desktop_win","thread_id":"8a9b0c1d-2e3f-4a5b-8c7d-9e0f1a2b3c4d","conversation_name":"CWd Diagnostics"}]
            """);
        var data = Path.Combine(_dir, "relay");
        _relay = new LocalServer(context =>
        {
            var body = context.Request.HasEntityBody ? JsonNode.Parse(Http.ReadBody(context)) as JsonObject : null;
            switch (context.Request.Url!.AbsolutePath)
            {
                case "/api/health": BomLightRelay.Health(context, data); break;
                case "/api/services/codex/targets": BomLightRelay.Targets(context, data); break;
                case "/api/services/codex/send": BomLightRelay.Send(context, data, body!); break;
                case "/api/services/codex/receive": BomLightRelay.Receive(context, data, body!); break;
            }
            return Task.CompletedTask;
        });
        _relayUrl = _relay.Url;
    }

    public void Dispose()
    {
        _relay.Dispose();
        Directory.Delete(_dir, recursive: true);
    }

    [Fact]
    public async Task SendToCodexExportsSendsOnConfirmationAndShowsTheVerifiedReceipt()
    {
        var model = await ConsoleAsync(OneFreshProblem());
        Assert.Contains("cwd_diagnostic_package_ready", model.DiagnosticActionStatusText);

        await model.StartCodexDiagnosticAsync(userConfirmed: true);

        Assert.StartsWith("cwd_diagnostic_send_accepted_awaiting_receipt · ", model.DiagnosticActionStatusText);
        var package = model.DiagnosticActionStatusText.Split(" · ")[1];
        Assert.True(File.Exists(package));
        Assert.Single(Directory.GetFiles(Path.Combine(_dir, "relay", "bomlight", "sent")));
        Assert.True(model.CanCheckDiagnosticReceipt);

        await model.CheckCodexDiagnosticReceiptAsync();

        // The receipt parsed and a fresh scan of the made-up home ran; it does not evaluate this
        // problem, so recovery is not established.
        Assert.Equal("cwd_diagnostic_recovery_not_established", model.DiagnosticActionStatusText);
        Assert.False(model.CanCheckDiagnosticReceipt);
    }

    [Fact]
    public async Task SendToCodexRefusesWithoutAProblemOrConfirmationAndAChangedPackageIsNotVerified()
    {
        var none = await ConsoleAsync(EvidenceSnapshot.CreateEmpty("quick"));
        Assert.Equal("No dispatch · cwd_diagnostic_no_fresh_problem", none.DiagnosticActionStatusText);
        await none.StartCodexDiagnosticAsync(userConfirmed: true);
        Assert.Equal("cwd_diagnostic_no_fresh_problem", none.DiagnosticActionStatusText);

        var model = await ConsoleAsync(OneFreshProblem());
        await model.StartCodexDiagnosticAsync(userConfirmed: false);
        Assert.Equal("cwd_diagnostic_user_confirmation_required", model.DiagnosticActionStatusText);
        Assert.False(model.CanCheckDiagnosticReceipt);
        Assert.False(Directory.Exists(Path.Combine(_dir, "relay", "bomlight", "sent")));
        // The package was exported before confirmation was asked; a new one under its id is refused.
        await model.StartCodexDiagnosticAsync(userConfirmed: true);
        Assert.Equal("A different diagnostic artifact already exists for this package ID.", model.DiagnosticActionStatusText);

        var changed = await ConsoleAsync(OneFreshProblem(ProblemId + ".changed"));
        await changed.StartCodexDiagnosticAsync(userConfirmed: true);
        File.AppendAllText(changed.DiagnosticActionStatusText.Split(" · ")[1], "changed");
        await changed.CheckCodexDiagnosticReceiptAsync();
        Assert.Equal("cwd_diagnostic_receipt_not_terminal", changed.DiagnosticActionStatusText);
    }

    [Fact]
    public async Task AReceiptForAnotherPackageIsRefused()
    {
        var relay = new HttpClient { BaseAddress = new Uri(_relayUrl) };
        var channel = new BomCodexDiagnosticChannel(new HttpBomLightTransport(relay));
        var earlier = new ReceiptOfFirstPackage(channel);
        var coordinator = new CodexDiagnosticHandoffCoordinator(
            new CodexDiagnosticArtifactStore(Path.Combine(_dir, "packages") + Path.DirectorySeparatorChar), earlier, new NeverCalledVerifier());
        var service = new CwdDiagnosticExperienceService(coordinator, new HttpCodexNetworkHealthProbe(new Uri(_relayUrl + "api/health")));
        var first = await service.StartAsync(OneFreshProblem(), CwdExperienceServices.DiagnosticTargetId, 1, true, default);
        var second = await service.StartAsync(OneFreshProblem(ProblemId + ".other"), CwdExperienceServices.DiagnosticTargetId, 1, true, default);
        earlier.First = first.Handoff!.Session!.Request;

        var check = await service.CheckAsync(second.Handoff!.Session!, default);

        Assert.Equal(CodexDiagnosticHandoffState.ReceiptInvalid, check.State);
        Assert.Equal("cwd_diagnostic_package_mismatch", check.Reason);
    }

    [Fact]
    public async Task CndOfflineLaneOpensWhenTheCodexRouteIsDownAndGivesTheToolkitsBlockedAnswer()
    {
        var model = await ConsoleAsync(OneFreshProblem(), new Uri($"http://127.0.0.1:{FreePort()}/"));

        await model.StartCodexDiagnosticAsync(userConfirmed: true);

        Assert.True(model.IsNetworkRecoveryVisible);
        Assert.EndsWith("codex_network_route_unavailable", model.DiagnosticActionStatusText);
        Assert.False(Directory.Exists(Path.Combine(_dir, "relay", "bomlight", "sent")));
        foreach (var action in new[] { CndOfflineAction.Inspect, CndOfflineAction.Collect, CndOfflineAction.Speed, CndOfflineAction.Repair, CndOfflineAction.Rollback })
        {
            await model.RunCndOfflineActionAsync(action, userConfirmed: true);
            Assert.StartsWith("Blocked · This action is documented by CND offline 0.4.0", model.CndActionStatusText);
        }
    }

    [Fact]
    public async Task FirstRunSetupShowsTheUnsupportedHostAndRollsBackAndUninstallsTheComponents()
    {
        var model = await ConsoleAsync(EvidenceSnapshot.CreateEmpty("quick"));
        model.InitializeCwdComponents = false;
        await model.SaveFirstRunPreferencesAsync();
        Assert.False((await ConsoleAsync(EvidenceSnapshot.CreateEmpty("quick"))).InitializeCwdComponents);

        await model.AssessSetupAsync();
        Assert.Equal("Unsupported · chatgpt_host_unsupported", model.SetupStatusText);
        await model.RunSelectedSetupAsync(userConfirmed: true);
        Assert.Equal("CodexNotReady · chatgpt_host_unsupported", model.SetupStatusText);
        await model.RollbackSetupAsync(userConfirmed: false);
        Assert.Equal("NeedsConfirmation · cwd_rollback_confirmation_required", model.SetupStatusText);
        await model.RollbackSetupAsync(userConfirmed: true);
        Assert.Equal("Failed · cwd_bootstrap_state_absent", model.SetupStatusText);

        // The components installed by an earlier run in the same folder and journal.
        var configDirectory = Path.GetDirectoryName(_profile.ConfigPath)!;
        var bootstrap = new CwdBootstrapCoordinator(
            new FileSystemCwdBootstrapRuntime(Path.Combine(configDirectory, "bootstrap")),
            new FileCwdBootstrapStateStore(Path.Combine(configDirectory, "bootstrap-state.json")));
        Assert.Equal(CwdBootstrapRunState.Completed, (await bootstrap.InitializeAsync(CwdBootstrapCatalog.CreateDefault(), false, default)).State);
        Assert.NotEmpty(Directory.GetFiles(Path.Combine(configDirectory, "bootstrap", "components"), "component.json", SearchOption.AllDirectories));

        await model.RollbackSetupAsync(userConfirmed: true);
        Assert.Equal("RolledBack · cwd_setup_rolled_back", model.SetupStatusText);
        Assert.Empty(Directory.GetFiles(Path.Combine(configDirectory, "bootstrap", "components"), "component.json", SearchOption.AllDirectories));
        await model.UninstallSetupAsync(userConfirmed: true);
        Assert.Equal("Uninstalled · cwd_setup_uninstalled", model.SetupStatusText);
    }

    [Fact]
    public async Task TreatmentLoopRollbackUndoesItsOwnRoundPackagesOnce()
    {
        var store = new TreatmentRoundPackageStore(Path.Combine(_dir, "rounds"), Path.Combine(_dir, "actions.jsonl"), Path.Combine(_dir, "restore"));
        var loop = new BoundedTreatmentLoopOrchestrator(new StillPresentRounds(), new TreatmentLoopAuditStore(Path.Combine(_dir, "audit.jsonl")), store, () => "loop-1");
        File.WriteAllText(Path.Combine(_dir, "base.md"), "# base");
        var method = new RepairMethodDefinition { MethodId = "method-1", SafetyLevel = "A1", RequiresOwnerConfirmation = false };
        var result = await loop.RunAsync(new TreatmentLoopRequest(
            _relayUrl, Path.Combine(_dir, "base.md"), new DateOnly(2026, 6, 11), ["finding-1"], [method], 1)
        {
            Situations = [new TreatmentSituationAssessment("situation-1", "rule-1", "Situation", "ready", ["finding-1"], ["evidence-1"], [], ["method-1"], true)]
        }, default);
        Assert.Equal(TreatmentLoopState.Exhausted, result.State);
        Assert.Single(Directory.GetFiles(Path.Combine(_dir, "rounds")));

        var rollback = await loop.RollbackAsync("loop-1", default);
        var again = await loop.RollbackAsync("loop-1", default);

        Assert.Equal(TreatmentLoopRollbackState.RolledBack, rollback.State);
        Assert.Empty(Directory.GetFiles(Path.Combine(_dir, "rounds")));
        Assert.Equal(TreatmentLoopRollbackState.NoChange, again.State);
    }

    private async Task<CwdConsoleViewModel> ConsoleAsync(EvidenceSnapshot snapshot, Uri? networkRoute = null)
    {
        var model = CwdConsoleViewModel.FromSnapshot(snapshot, 0, DateTimeOffset.Now, "en");
        var config = WatchdogConfig.CreateDefault() with { BomLight = new BomLightConfig { BaseUrl = _relayUrl } };
        await CwdExperienceServices.ConfigureAsync(model, _profile, config, PlatformProcessSnapshotSourceFactory.Create(_profile),
            networkRoute ?? new Uri(_relayUrl + "api/health"));
        return model;
    }

    /// <summary>One suspected problem, adjudicated now, with its contract and its one fact.</summary>
    private static EvidenceSnapshot OneFreshProblem(string problemId = ProblemId)
    {
        var now = DateTimeOffset.Now;
        return EvidenceSnapshot.CreateEmpty("quick")
            .WithProblemAdjudication(new ProblemAdjudicationResult(problemId, RuleVersion, ProblemAdjudicationState.Suspected, "statistical_only", ["ev.session.count"], now))
            .WithProblemEvidenceContract(new ProblemEvidenceContract(problemId, RuleVersion, ["ev.session.count"], TimeSpan.FromMinutes(5), TimeSpan.Zero, false))
            .WithDiagnosticEvidenceFact(new CodexDiagnosticEvidenceFact("ev.session.count", "codex.home", "session_count", "412", "count",
                ProblemEvidenceTier.StatisticalDeviation, ProblemEvidenceRole.Condition, now));
    }

    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>The real channel, except that receipts are asked for the first package sent.</summary>
    private sealed class ReceiptOfFirstPackage(ICodexDiagnosticChannel inner) : ICodexDiagnosticChannel
    {
        public CwdDiagnosticBoxRequest? First { get; set; }
        public Task<CodexDiagnosticRouteResolution> ResolveTargetAsync(string targetId, CancellationToken cancellationToken) => inner.ResolveTargetAsync(targetId, cancellationToken);
        public Task<CodexDiagnosticDispatchResult> DispatchAsync(CodexDiagnosticRouteTarget target, CodexDiagnosticArtifact artifact, CwdDiagnosticBoxRequest request, bool userInitiated, CancellationToken cancellationToken)
            => inner.DispatchAsync(target, artifact, request, userInitiated, cancellationToken);
        public Task<CodexDiagnosticReceiveResult> ReceiveAsync(CodexDiagnosticRouteTarget target, CwdDiagnosticBoxRequest request, CancellationToken cancellationToken)
            => inner.ReceiveAsync(target, First ?? request, cancellationToken);
    }

    private sealed class NeverCalledVerifier : ICodexDiagnosticVerifier
    {
        public Task<ProblemAdjudicationResult> VerifyAsync(CodexDiagnosticVerificationRequest request, CancellationToken cancellationToken)
            => throw new InvalidOperationException("A refused receipt is never verified.");
    }

    private sealed class StillPresentRounds : ISingleRoundTreatmentOrchestrator
    {
        public Task<SingleRoundTreatmentResult> RunAsync(SingleRoundTreatmentRequest request, CancellationToken cancellationToken)
            => Task.FromResult(new SingleRoundTreatmentResult(SingleRoundTreatmentState.StillPresent, "finding_still_present"));
    }
}
