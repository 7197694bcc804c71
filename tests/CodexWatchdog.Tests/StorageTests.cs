using System.Security.Cryptography;
using CodexWatchdog.Core;
using CodexWatchdog.Platform;
using CodexWatchdog.Storage;

namespace CodexWatchdog.Tests;

public sealed class StorageTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("cwd-storage-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private string PathOf(string name) => Path.Combine(_dir, name);

    private static SnapshotHistoryEntry Entry(string id, DateTimeOffset at, string status, long totalTokens) =>
        new(id, at, "quick", status, FindingCount: 2, CollectorCount: 5, "CWd-20260611")
        {
            TokenUsageAvailable = true,
            TokenVerificationState = CrossSourceVerificationState.Verified,
            InputTokens = totalTokens,
            TotalTokens = totalTokens
        };

    [Fact]
    public void SnapshotHistoryRoundTripsAndSkipsMalformedLines()
    {
        var path = PathOf("history.jsonl");
        Assert.False(SnapshotHistoryStore.TryReadLatest(path, out _));
        var at = DateTimeOffset.Parse("2026-06-11T08:00:00Z");
        SnapshotHistoryStore.Append(path, Entry("s1", at, "OK", 100));
        File.AppendAllText(path, "{not json\n\n");
        SnapshotHistoryStore.Append(path, Entry("s2", at.AddHours(1), "WARN", 150));

        Assert.Equal(["s1", "s2"], SnapshotHistoryStore.ReadAll(path).Select(entry => entry.SnapshotId));
        Assert.True(SnapshotHistoryStore.TryReadLatest(path, out var latest));
        Assert.Equal(150, latest!.TotalTokens);
        Assert.Equal(CrossSourceVerificationState.Verified, latest.TokenVerificationState);
        Assert.Equal(["s2"], SnapshotHistoryStore.ReadLatest(path, maxEntries: 1).Select(entry => entry.SnapshotId));
    }

    [Fact]
    public void ExportTotalsCountOnlyThePeriodAndSubtractTheBaseline()
    {
        var now = DateTimeOffset.Parse("2026-06-11T12:00:00Z"); // a Thursday
        SnapshotHistoryEntry[] entries =
        [
            Entry("monday", DateTimeOffset.Parse("2026-06-08T09:00:00Z"), "OK", 40),
            Entry("before", DateTimeOffset.Parse("2026-06-10T23:00:00Z"), "OK", 100),
            Entry("morning", DateTimeOffset.Parse("2026-06-11T08:00:00Z"), "WARN", 150),
            Entry("noon", DateTimeOffset.Parse("2026-06-11T11:00:00Z"), "CRITICAL", 180),
            Entry("next-week", DateTimeOffset.Parse("2026-06-15T01:00:00Z"), "OK", 500)
        ];

        var day = MonitoringDataExportBuilder.Build(entries, MonitoringDataPeriod.Day, now, TimeZoneInfo.Utc);
        Assert.Equal(2, day.EntryCount);
        Assert.Equal((0, 1, 1, 4), (day.OkCount, day.WarnCount, day.CriticalCount, day.TotalFindingCount));
        Assert.Equal(80, day.TotalTokens);
        Assert.Equal(CrossSourceVerificationState.Verified, day.TokenVerificationState);

        // The week has no record before Monday, so its first record is only the baseline.
        var week = MonitoringDataExportBuilder.Build(entries, MonitoringDataPeriod.Week, now, TimeZoneInfo.Utc);
        Assert.Equal(4, week.EntryCount);
        Assert.Equal(140, week.TotalTokens);
        Assert.Equal(CrossSourceVerificationState.Insufficient, week.TokenVerificationState);
    }

    [Fact]
    public void FeedbackQueueRedactsAndSkipsMalformedLines()
    {
        var queue = PathOf("queue.jsonl");
        var report = FeedbackPayloadBuilder.Build(
            FeedbackReportKind.Bug,
            "crash with key sk-abc123 in /home/ada/project/a.txt",
            EvidenceSnapshot.CreateEmpty("quick"),
            "WARN",
            WatchdogConfig.CreateDefault(),
            CodexWatchdogPlatformResolver.Resolve());
        FeedbackQueueStore.Enqueue(queue, report);
        File.AppendAllText(queue, "garbage\n");
        FeedbackQueueStore.Enqueue(queue, report with { ReportId = "second" });

        var all = FeedbackQueueStore.ReadAll(queue);
        Assert.Equal(2, all.Count);
        Assert.Equal(2, FeedbackQueueStore.ReadPending(queue).Count);
        Assert.Equal("crash with key <redacted:secret> in <redacted:path>", all[0].Report.Message);
        Assert.Equal("WARN", all[0].Report.Status);
    }

    [Fact]
    public void CodexErrorReportKeepsKindsExitCodeAndHashesOnly()
    {
        var runbook = PathOf("runbook.md");
        File.WriteAllText(runbook, "startup ECONNRESET while syncing\ntarget: codex-app-server\nTypeError: token sk-zz9 rejected at /home/ada/x\nprocess exited 0xc0000005\n");

        var summary = CodexErrorFeedbackBuilder.Build("WindowsNative", [runbook]);

        Assert.Equal("TypeError", summary.DirectErrorKind);
        Assert.Equal(["ECONNRESET"], summary.BackgroundErrorKinds);
        Assert.Equal("0xC0000005", summary.ExitHex);
        Assert.Equal("codex-app-server", summary.LatestTarget);
        Assert.DoesNotContain("sk-zz9", summary.SanitizedSummary);
        Assert.Equal(Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(runbook))).ToLowerInvariant(), Assert.Single(summary.SourceHashes));
    }

    [Fact]
    public async Task SenderMarksAcceptedReportsSentAndKeepsRejectedOnesPending()
    {
        var queue = PathOf("queue.jsonl");
        FeedbackQueueStore.Enqueue(queue, new FeedbackReport { ReportId = "ok", Message = "accept" });
        FeedbackQueueStore.Enqueue(queue, new FeedbackReport { ReportId = "bad", Message = "reject" });
        var received = new List<string>();
        using var server = new LocalServer(async context =>
        {
            var body = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
            lock (received) received.Add(body);
            context.Response.StatusCode = body.Contains("\"reject\"") ? 500 : 202;
        });
        using var http = new HttpClient();
        var config = FeedbackConfig.CreateDefault() with { EndpointUrl = server.Url + "feedback" };

        var result = await FeedbackSender.SendPendingAsync(queue, config, http);

        Assert.Equal((2, 1, 1), (result.Attempted, result.Sent, result.Failed));
        Assert.Contains("\"report_id\":\"ok\"", received[0]);
        var entries = FeedbackQueueStore.ReadAll(queue);
        Assert.Equal("sent", entries[0].Status);
        Assert.NotNull(entries[0].SentAt);
        Assert.Equal("pending", entries[1].Status);
        Assert.Contains("500", entries[1].LastError);

        var retry = await FeedbackSender.SendPendingAsync(queue, config, http);
        Assert.Equal((1, 0, 1), (retry.Attempted, retry.Sent, retry.Failed));
    }

    [Fact]
    public async Task PreparerKeepsOnlyAPackageWhoseHashMatches()
    {
        byte[] package = [1, 2, 3, 4, 5];
        using var server = new LocalServer(context => context.Response.OutputStream.WriteAsync(package).AsTask());
        var asset = new UpdateAsset
        {
            Platform = "linux",
            Url = server.Url + "CodexWatchdog-1.0.0.zip",
            Sha256 = Convert.ToHexString(SHA256.HashData(package)),
            SizeBytes = package.Length
        };

        var prepared = await UpdatePackagePreparer.PrepareAsync(asset, "1.0.0", PathOf("good"));
        Assert.True(prepared.Verified);
        Assert.Equal(package, File.ReadAllBytes(prepared.PackagePath));

        var tampered = asset with { Sha256 = new string('0', 64) };
        await Assert.ThrowsAsync<InvalidOperationException>(() => UpdatePackagePreparer.PrepareAsync(tampered, "1.0.0", PathOf("bad")));
        Assert.Empty(Directory.GetFiles(PathOf("bad")));
    }

    [Fact]
    public void ReversibleWriteBacksUpRollsBackAndRestoresOnFailure()
    {
        var target = PathOf("AGENTS.md");
        File.WriteAllText(target, "original");
        var executor = new ReversibleFileActionExecutor(PathOf("actions.jsonl"), PathOf("restore"));
        var request = new ReversibleFileActionRequest("op-1", "A_TEST", target, ToolActionDecision.Ready, ActionSafetyLevel.A3);

        var written = executor.ExecuteWrite(request, "changed");
        Assert.Equal(ReversibleActionState.Succeeded, written.State);
        Assert.Equal("changed", File.ReadAllText(target));
        Assert.Equal(ReversibleActionState.PreconditionsFailed, executor.ExecuteWrite(request, "again").State);

        var rolledBack = executor.Rollback("op-1");
        Assert.Equal(ReversibleActionState.RolledBack, rolledBack.State);
        Assert.Equal("original", File.ReadAllText(target));

        var unconfirmed = request with { OperationId = "op-2", Decision = ToolActionDecision.NeedsConfirmation };
        Assert.Equal(ReversibleActionState.PreconditionsFailed, executor.ExecuteWrite(unconfirmed, "x").State);

        var failing = new ReversibleFileActionExecutor(PathOf("actions.jsonl"), PathOf("restore"), new FailAfterWrite());
        var failed = failing.ExecuteWrite(request with { OperationId = "op-3" }, "broken");
        Assert.Equal(ReversibleActionState.FailedRestored, failed.State);
        Assert.Equal("original", File.ReadAllText(target));
    }

    [Fact]
    public void WslBridgeCarriesStatusRequestsAndResponses()
    {
        var bridge = PathOf("bridge");
        Assert.Equal("not_wsl", WslHostBridgeStore.ReadEvidence(bridge, isWsl: false).State);
        Assert.Equal("bridge_missing", WslHostBridgeStore.ReadEvidence(bridge, isWsl: true).State);

        WslHostBridgeStore.WriteHostStatus(bridge, new WslHostBridgeStatus(
            1, DateTimeOffset.Now, "win-host", "WindowsNative", "NativeHost", "snap-1", "WARN", 9, 2, "CWd-20260611", true, false, ["F1"]));
        var evidence = WslHostBridgeStore.ReadEvidence(bridge, isWsl: true);
        Assert.Equal(("bridge_repair_dry_run", "snap-1", 9), (evidence.State, evidence.HostSnapshotId, evidence.HostCollectorCount));

        var request = WslHostBridgeStore.WriteDryRunRequest(bridge, "A_EXPORT_FORENSIC_REPORT", "why", ownerApproved: true, DateTimeOffset.Now);
        Assert.Equal("bridge_owner_approved", WslHostBridgeStore.ReadEvidence(bridge, isWsl: true).State);
        Assert.Equal(request, Assert.Single(WslHostBridgeStore.ReadPendingRequests(bridge)));

        WslHostBridgeStore.WriteResponse(bridge, new WslHostBridgeRepairResponse(
            request.RequestId, DateTimeOffset.Now, request.ToolId, "Ready", "A1", true, false, "ok", null));
        Assert.Empty(WslHostBridgeStore.ReadPendingRequests(bridge));
    }

    private sealed class FailAfterWrite : IReversibleActionFaultInjector
    {
        public void AfterMutation(string targetPath) => throw new IOException("injected");
    }
}
