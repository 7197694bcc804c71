using CodexWatchdog.App.Integrations;
using CodexWatchdog.App.ViewModels;

namespace CodexWatchdog.Tests;

/// <summary>
/// The LCpt host control and workspace sections through their view models and the real clients,
/// over the stand-in host in stubs/LcptHost installed into a temporary folder.
/// </summary>
public sealed class AppLcptTests : IAsyncLifetime
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "lcpt-" + Guid.NewGuid().ToString("N"));
    private LcptRegistration _registration = null!;
    private LcptPanelRpc _rpc = null!;
    private LcptSettingsClient _settings = null!;
    private LcptHostTransport _host = null!;

    public Task InitializeAsync()
    {
        var path = LcptHost.Installer.Install(_root);
        _registration = LcptInstallationDiscovery.ReadRegistration(path)!;
        _rpc = new LcptPanelRpc(() => _registration);
        _settings = new LcptSettingsClient(() => _registration);
        _host = new LcptHostTransport(() => _registration);
        return Task.CompletedTask;
    }

    public async Task DisposeAsync()
    {
        await _rpc.DisposeAsync();
        Directory.Delete(_root, true);
    }

    private async Task Host(string operation) => Assert.True((await _host.InvokeAsync(operation, default)).Success);

    [Fact]
    public async Task HostControl_EnablesStartsPausesAndExits_AndAMissingInstallGoesToTheInstallWorkflow()
    {
        var saved = false;
        var lcpt = new LcptHostViewModel(_host, () => false, value => saved = value);
        await lcpt.SetEnabledAsync(true);
        Assert.True(saved && lcpt.CanControl);
        Assert.Equal("running", (await _host.InvokeAsync("status", default)).Snapshot!.State);
        await lcpt.PauseOrResumeAsync();
        Assert.True((await _host.InvokeAsync("status", default)).Snapshot!.Paused);
        Assert.True(await lcpt.TryExitAsync(default));
        Assert.Equal("stopped", (await _host.InvokeAsync("status", default)).Snapshot!.State);

        var missing = new LcptHostViewModel(new LcptHostTransport(() => null), () => false, _ => { });
        var dir = Path.Combine(_root, "cache");
        var install = new LcptInstallWorkflow(() => LcptInstallWorkflow.ApprovedPanelRelease,
            (_, _) => Task.FromResult(true), new LcptBundleDownloader(), new LcptBundleInstaller(dir), dir);
        LcptInstallResult? result = null;
        missing.InstallRequested = async ct => result = await install.InstallAsync(ct);
        await missing.SetEnabledAsync(true);
        Assert.Equal("install_failed", result!.Reason);
        Assert.False(missing.Enabled);
        Assert.True(await missing.TryExitAsync(default));
    }

    [Fact]
    public async Task HostControl_RefusesExitWhenTheHostGivesNoConfirmation()
    {
        var broken = new LcptHostViewModel(new LcptHostTransport(() => _registration with { LauncherPath = "/bin/false" }), () => true, _ => { });
        Assert.False(await broken.TryExitAsync(default));
        Assert.True(broken.ExitWarningVisible);
    }

    private LcptWorkspaceViewModel Workspace() =>
        new(new LcptPanelClient(_rpc), new LcptInlineSettingsViewModel(_settings, "en"), "en");

    [Fact]
    public async Task Overview_ShowsTheHostsAccountsAndCounts()
    {
        await Host("start");
        var workspace = Workspace();
        await workspace.SelectSectionAsync(LcptWorkspaceSection.Overview);
        Assert.Equal("running", workspace.Overview!.State);
        Assert.Equal(2, workspace.OverviewAccounts.Count);
        Assert.Contains(workspace.OverviewFacts, f => f.Value == "48");
    }

    [Fact]
    public async Task Capture_SavesTheIntervalAndRetriesRecovery()
    {
        var workspace = Workspace();
        await workspace.SelectSectionAsync(LcptWorkspaceSection.Capture);
        workspace.IntervalInput = "120";
        await workspace.SaveIntervalAsync();
        Assert.Equal(120, workspace.Capture!.IntervalSeconds);
        await workspace.RetryReadAsync();
        Assert.Equal("completed", workspace.Recovery!.State);
        Assert.Equal(3, workspace.RecoverySteps.Count);
    }

    [Fact]
    public async Task ScopeEditor_SavesTheChosenScopeOnlyWhilePaused()
    {
        var scope = new LcptInlineSettingsViewModel(_settings, "en");
        await scope.OpenAsync();
        Assert.Equal(3, scope.Accounts.Count);
        Assert.Equal(100, scope.Contacts.Count);
        scope.Contacts[9].IsChosen = true;
        Assert.False(scope.CanSave);
        await Host("pause");
        await scope.ReloadAsync();
        scope.Contacts[9].IsChosen = true;
        await scope.SaveAsync();
        Assert.True(scope.LastSaveConfirmed);
        Assert.Equal(4, (await _settings.ReadScopeAsync("wxid_alice", default)).ConversationIds.Count);
        await scope.SearchAsync(next: true);
        Assert.Equal("c-101", scope.Contacts[0].Id);
    }

    [Fact]
    public async Task Archive_NeedsConsentBeforeDetailAndOpensAnArchivedAsset()
    {
        var archive = new LcptArchiveViewModel(new LcptArchiveClient(_rpc), _settings);
        // A filter that the loaded scope no longer holds is dropped, and the events still load.
        archive.ConversationFilter = new LcptContact("c-999", "gone", "contact");
        await archive.OpenAsync();
        Assert.Null(archive.ConversationFilter);
        Assert.Equal(25, archive.Events.Count);
        Assert.True(archive.NeedsViewConsent && archive.CanNext);
        archive.ViewConsent = true;
        await archive.EnableViewAsync();
        archive.SelectedEvent = archive.Events[1];
        await archive.ReadEventAsync();
        Assert.Contains("image message 01", archive.PrivateText);
        await archive.ReadAssetsAsync();
        archive.SelectedAsset = archive.Assets.First(a => a.Archived);
        await archive.ReadAssetAsync();
        Assert.True(archive.CanOpenFolder);
        archive.OpenFolderConsent = true;
        await archive.OpenFolderAsync();
        Assert.StartsWith("已打开", archive.Notice);
    }

    [Fact]
    public async Task Assistant_RunsTheOwnerInboxAndAWorkFromDraftToConfirmedSend()
    {
        var assistant = new LcptAssistantViewModel(new LcptAssistantClient(_rpc));
        await assistant.OpenAsync();
        await assistant.SelectOwnerAsync(assistant.Owners.Single());
        Assert.Equal(20, assistant.Inbox.Count);
        assistant.SelectedInbox = assistant.Inbox[0];
        await assistant.ReadInboxOriginalAsync();
        Assert.StartsWith("FileHelper text 000", assistant.PrivateText);
        await assistant.RunOwnerStageAsync(LcptOwnerTaskStage.Ingest);
        Assert.Equal("collecting", assistant.OwnerTasks!.Records.Turn.State);

        assistant.SelectedWork = assistant.Works.Single();
        assistant.SelectedTarget = assistant.Targets.Single();
        await assistant.ReadWorkAsync();
        foreach (var stage in new[] { LcptWorkStage.Ingest, LcptWorkStage.Settle, LcptWorkStage.Context, LcptWorkStage.Request, LcptWorkStage.Generate, LcptWorkStage.Draft })
            await assistant.RunWorkStageAsync(stage);
        await assistant.ReadPrivateDraftAsync();
        Assert.StartsWith("Thanks, noted", assistant.PrivateText);
        assistant.EditText = "Edited reply";
        await assistant.SaveEditAsync();
        Assert.Equal(2, assistant.Work!.Records.Draft.Revision);
        await assistant.RunWorkStageAsync(LcptWorkStage.Approve);
        await assistant.RunWorkStageAsync(LcptWorkStage.Verify);
        assistant.AuthorizationConsent = true;
        await assistant.AuthorizeAsync();
        await assistant.PreviewSendAsync();
        assistant.FinalSendConsent = true;
        await assistant.SendAsync();
        Assert.Equal("transport_accepted", assistant.Work!.Records.Receipt.State);
        await assistant.RunWorkStageAsync(LcptWorkStage.Reconcile);
        Assert.Equal("readback_confirmed", assistant.Work!.Records.Receipt.State);
        await Host("status");
    }

    [Fact]
    public async Task Connections_RefusePreviewWhileRunning_ThenApplyAnOwnerAndReadValleliaModels()
    {
        await Host("pause");
        var connections = new LcptConnectionsViewModel(new LcptConnectionsClient(_rpc), new LcptPanelClient(_rpc), _settings, "en");
        await connections.OpenAsync();
        await connections.SelectAccountAsync(connections.Accounts.Single(a => a.AccountId == "wxid_bob"));
        await connections.DiscoverOwnerAsync();
        connections.OwnerCandidate = connections.OwnerCandidates.Single();
        connections.OwnerAccountAcknowledged = true;
        await Host("resume");
        await connections.PreviewOwnerAsync();
        Assert.False(connections.HasPreview);
        Assert.StartsWith("Pause WholeAgent", connections.Notice);

        await Host("pause");
        await connections.OpenAsync();
        await connections.DiscoverOwnerAsync();
        connections.OwnerCandidate = connections.OwnerCandidates.Single();
        connections.OwnerAccountAcknowledged = true;
        await connections.PreviewOwnerAsync();
        connections.SetupConsent = true;
        await connections.ApplyAsync();
        Assert.Equal("configured", connections.Connections!.Owner.State);
        connections.ApiKey = "vl-stand-in-key-0002";
        await connections.ReadModelsAsync();
        Assert.Contains("vallelia-chat-2", connections.Models);
    }

    [Fact]
    public async Task Peers_PreviewAndApplyAnAuthorization()
    {
        var peers = new LcptPeersViewModel(new LcptPeersClient(_rpc));
        await peers.OpenForAccountAsync("wxid_alice");
        Assert.False(peers.View!.Authorized);
        peers.SelectedAction = peers.Actions.Single(a => a.Action == LcptPeerAction.Authorize);
        await peers.PreviewAsync();
        peers.Consent = true;
        await peers.ApplyAsync();
        Assert.True(peers.View!.Authorized);
        Assert.Equal(2, peers.View.PeerRevision);
    }

    [Fact]
    public async Task Advanced_ReadsNetworkVoiceAndGovernance()
    {
        var advanced = new LcptAdvancedViewModel(new LcptAdvancedClient(_rpc));
        await advanced.OpenAsync();
        Assert.StartsWith("A2A：可用", advanced.NetworkText);
        Assert.Contains("数据治理：可用", advanced.GovernanceText);
    }

    [Fact]
    public async Task Bridge_ReconnectsUnderANewEpochAfterSessionChanged()
    {
        await _rpc.RequestAsync("overview.read", new { }, default);
        var epoch = _rpc.SessionEpoch;
        await Host("start");
        var error = await Assert.ThrowsAsync<LcptPanelException>(() => _rpc.RequestAsync("overview.read", new { }, default));
        Assert.Equal("session_changed", error.Reason);
        await _rpc.RequestAsync("overview.read", new { }, default);
        Assert.Equal(epoch + 1, _rpc.SessionEpoch);

        // A read that fails after the user has moved to another section stays silent.
        var workspace = Workspace();
        await Host("exit");
        await Host("start");
        var superseded = workspace.RefreshAsync();
        var current = workspace.SelectSectionAsync(LcptWorkspaceSection.Capture);
        await superseded;
        await current;
    }
}
