/*
 * Runs every evidence collector once, in a fixed sequential order, and folds their results and
 * evidence into one immutable snapshot. Each step returns a new snapshot. Data confidence is
 * computed from the gathered evidence. Evaluators then add findings, and each finding is turned
 * into a problem adjudication. A health summary and repair suggestions are derived from the
 * result. The status returned comes from the summary's problem state, not from the raw finding
 * severities.
 */
using CodexWatchdog.Core;
using CodexWatchdog.Platform;

namespace CodexWatchdog.Collectors;

/// <summary>
/// When UseIncrementalSessionLedger is true, sessions are read through a cache and the full session
/// event scan is skipped. An empty ProjectPath then also disables the project scan.
/// </summary>
public sealed record HealthCheckOptions(
    string CollectMode,
    string CodexHomePath,
    string CodexAppDataPath,
    string ProjectPath = "",
    CodexWatchdogPlatformProfile? PlatformProfile = null,
    string WslBridgeDirectory = "",
    bool UseIncrementalSessionLedger = false);

/// <summary>
/// OverallStatus holds the compatibility string ("OK", "WARN", "CRITICAL" or "UNKNOWN") derived
/// from the health summary's problem state.
/// </summary>
public sealed record HealthCheckResult(
    EvidenceSnapshot Snapshot,
    string OverallStatus);

public sealed class HealthCheckRunner
{
    /// <summary>
    /// Injected so that the process collector reads process snapshots from whatever source the
    /// caller supplies.
    /// </summary>
    private readonly IProcessSnapshotSource _processSource;

    public HealthCheckRunner(IProcessSnapshotSource processSource)
    {
        _processSource = processSource;
    }

    /// <summary>
    /// Collectors are awaited one after another, not in parallel, and all share the same
    /// cancellation token, so a cancellation stops the run at the next collector.
    /// </summary>
    public async Task<HealthCheckResult> RunAsync(HealthCheckOptions options, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(options);

        var snapshot = EvidenceSnapshot.CreateEmpty(options.CollectMode);
        // An explicit profile lets callers pin the platform; otherwise it is resolved from the
        // running environment.
        var platformProfile = options.PlatformProfile ?? CodexWatchdogPlatformResolver.Resolve();
        var platformOutput = await new PlatformEnvironmentCollector(platformProfile).CollectAsync(cancellationToken);
        var wslHostBridgeOutput = await new WslHostBridgeCollector(options.WslBridgeDirectory, platformProfile.IsWsl).CollectAsync(cancellationToken);
        var homeOutput = await new CodexHomeCollector(options.CodexHomePath).CollectAsync(cancellationToken);
        var configurationOutput = await new CodexConfigurationCollector(options.CodexHomePath).CollectAsync(cancellationToken);
        CollectorOutput<CodexSessionLedgerEvidence> sessionLedgerOutput;
        CollectorOutput<CodexSessionEventEvidence> sessionEventOutput;

        if (options.UseIncrementalSessionLedger)
        {
            // The token cache sits beside the configuration file; if that path has no directory
            // part, the current directory is used instead.
            var cacheDirectory = Path.GetDirectoryName(platformProfile.ConfigPath) ?? Environment.CurrentDirectory;
            var cachedOutput = await new CachedCodexSessionLedgerCollector(
                    Path.Combine(options.CodexHomePath, "sessions"),
                    Path.Combine(cacheDirectory, "performance-token-cache.json"))
                .CollectCachedAsync(cancellationToken);
            // The cached collector's result is renamed to the same id the full ledger collector
            // reports, so both modes appear under one collector entry.
            sessionLedgerOutput = cachedOutput with { Result = cachedOutput.Result with { CollectorId = "codex.session_ledger" } };
            // Incremental mode produces no event evidence, so a Missing placeholder keeps the
            // session events entry present in the snapshot.
            sessionEventOutput = MissingSessionEventOutput(Path.Combine(options.CodexHomePath, "sessions"));
        }
        else
        {
            sessionLedgerOutput = await new CodexSessionLedgerCollector(Path.Combine(options.CodexHomePath, "sessions")).CollectAsync(cancellationToken);
            sessionEventOutput = await new CodexSessionEventCollector(Path.Combine(options.CodexHomePath, "sessions")).CollectAsync(cancellationToken);
        }

        var sessionResumeOutput = await new CodexSessionResumeCollector(options.CodexHomePath).CollectAsync(cancellationToken);
        var processOutput = await new CodexProcessCollector(_processSource).CollectAsync(cancellationToken);
        var storageOutput = await new AppDataStorageCollector(options.CodexAppDataPath).CollectAsync(cancellationToken);
        var diagnosticsOutput = await new CodexOperationalDiagnosticsCollector(options.CodexAppDataPath).CollectAsync(cancellationToken);
        var probeRegistryOutput = await new ProbeRegistryCollector().CollectAsync(cancellationToken);
        // In incremental mode with no project given, a fixed temp subpath is passed instead of the
        // current directory, so the working directory is not scanned.
        var projectPressureOutput = await new ProjectPressureCollector(
                options.UseIncrementalSessionLedger && string.IsNullOrWhiteSpace(options.ProjectPath)
                    ? Path.Combine(Path.GetTempPath(), "cwd-project-pressure-not-requested")
                    : ResolveProjectPath(options.ProjectPath))
            .CollectAsync(cancellationToken);
        // Token events from the ledger can confirm the host surface suggested by process evidence.
        var hostEvidence = CrossCheckHostSurface(
            processOutput.Evidence.ToChatGptDesktopHostEvidence(),
            sessionLedgerOutput.Evidence.TokenEvents);

        snapshot = snapshot
            .WithCollectorResult(platformOutput.Result)
            .WithCollectorResult(wslHostBridgeOutput.Result)
            .WithCollectorResult(homeOutput.Result)
            .WithCollectorResult(configurationOutput.Result)
            .WithCollectorResult(sessionLedgerOutput.Result)
            .WithCollectorResult(sessionEventOutput.Result)
            .WithCollectorResult(sessionResumeOutput.Result)
            .WithCollectorResult(processOutput.Result)
            .WithCollectorResult(storageOutput.Result)
            .WithCollectorResult(diagnosticsOutput.Result)
            .WithCollectorResult(probeRegistryOutput.Result)
            .WithCollectorResult(projectPressureOutput.Result)
            .WithPlatformEnvironment(platformOutput.Evidence)
            .WithWslHostBridge(wslHostBridgeOutput.Evidence)
            .WithCodexConfiguration(configurationOutput.Evidence)
            .WithSessionEvents(sessionEventOutput.Evidence)
            .WithSessionResume(sessionResumeOutput.Evidence)
            .WithOperationalDiagnostics(diagnosticsOutput.Evidence)
            .WithProbeRegistry(probeRegistryOutput.Evidence)
            .WithProjectPressure(projectPressureOutput.Evidence)
            .WithChatGptDesktopHost(hostEvidence)
            .WithSessionLedger(sessionLedgerOutput.Evidence.Sessions, sessionLedgerOutput.Evidence.RecentTokenEvents)
            .WithTokenTrend(sessionLedgerOutput.Evidence.TokenTrend);
        // Confidence is evaluated after all evidence is attached but before any finding exists, so
        // it cannot depend on findings.
        snapshot = snapshot.WithDataConfidence(DataConfidenceEvaluator.Evaluate(snapshot));

        foreach (var finding in PlatformEnvironmentEvaluator.Evaluate(platformOutput.Evidence, wslHostBridgeOutput.Evidence))
        {
            snapshot = snapshot.WithFinding(finding);
        }

        foreach (var finding in SessionPressureEvaluator.Evaluate(homeOutput.Evidence))
        {
            snapshot = snapshot.WithFinding(finding);
        }

        foreach (var finding in ProcessHygieneEvaluator.Evaluate(processOutput.Evidence))
        {
            snapshot = snapshot.WithFinding(finding);
        }

        foreach (var finding in StorageHygieneEvaluator.Evaluate(storageOutput.Evidence))
        {
            snapshot = snapshot.WithFinding(finding);
        }

        foreach (var finding in SessionResumeEvaluator.Evaluate(
                     sessionResumeOutput.Evidence,
                     configurationOutput.Evidence,
                     diagnosticsOutput.Evidence))
        {
            snapshot = snapshot.WithFinding(finding);
        }

        foreach (var finding in OperationalDiagnosticsEvaluator.Evaluate(diagnosticsOutput.Evidence))
        {
            snapshot = snapshot.WithFinding(finding);
        }

        // The findings sequence is read once when the loop starts, so reassigning snapshot inside
        // the loop does not change what is iterated. Every adjudication is stamped with the
        // snapshot's creation time.
        foreach (var finding in snapshot.Findings)
        {
            snapshot = snapshot.WithProblemAdjudication(LegacyFindingProblemAdapter.Adapt(finding, snapshot.CreatedAt));
        }

        // This severity-based status feeds only the health summary; the returned status is
        // recomputed from the summary below.
        var overallStatus = ResolveOverallStatus(homeOutput.Result.Status, snapshot.Findings);
        var healthSummary = HealthSummaryEvaluator.Evaluate(snapshot, overallStatus);
        snapshot = snapshot.WithHealthSummary(healthSummary);
        var suggestions = RepairSuggestionEvaluator.Evaluate(snapshot);
        snapshot = snapshot.WithRepairSuggestions(suggestions);
        // The status returned overrides the severity-based one. For example, findings with a
        // Critical severity give "CRITICAL" there, but a Resolved problem state would still yield
        // "OK".
        var compatibilityStatus = ToCompatibilityStatus(healthSummary.ProblemState);
        return new HealthCheckResult(
            snapshot with { OverallStatus = ToHealthStatus(compatibilityStatus) },
            compatibilityStatus);
    }

    /// <summary>
    /// Blank or whitespace-only input falls back to the process's current directory.
    /// </summary>
    private static string ResolveProjectPath(string projectPath)
    {
        return string.IsNullOrWhiteSpace(projectPath)
            ? Directory.GetCurrentDirectory()
            : projectPath;
    }

    /// <summary>
    /// Builds a Missing result with zero duration; start and end are the same instant. The same
    /// note text is attached to both the result and the evidence.
    /// </summary>
    private static CollectorOutput<CodexSessionEventEvidence> MissingSessionEventOutput(string sessionsPath)
    {
        var now = DateTimeOffset.Now;
        var notes = new[] { "incremental quick mode skips full session event scan" };
        var evidence = new CodexSessionEventEvidence(
            sessionsPath,
            Exists: false,
            SessionCount: 0,
            TotalLineCount: 0,
            ParsedEventCount: 0,
            InvalidJsonLineCount: 0,
            ToolQuality: ToolQualityEvidence.Empty,
            EventTypeCounts: Array.Empty<EventTypeCount>(),
            TopSessions: Array.Empty<SessionEventSummaryEntry>(),
            Warnings: notes);
        return new CollectorOutput<CodexSessionEventEvidence>(
            new CollectorResult("codex.session_events", CollectorStatus.Missing, now, now, 0, notes),
            evidence);
    }

    /// <summary>
    /// Process evidence for an official host is upgraded to Verified with a surface only when the token ledger
    /// points to exactly one surface. Fallback-sourced events and Unknown surfaces are ignored. For
    /// example, surfaces A, A and Unknown give one distinct surface, A, which is adopted; A and B,
    /// or no usable events at all, leave the evidence unchanged.
    /// </summary>
    private static ChatGptDesktopHostEvidence CrossCheckHostSurface(
        ChatGptDesktopHostEvidence processEvidence,
        IReadOnlyList<TokenLedgerEntry> tokenEvents)
    {
        if (processEvidence.Host != ChatGptDesktopHostKind.ChatGptDesktop)
        {
            return processEvidence;
        }

        var observedSurfaces = tokenEvents
            .Where(entry => entry.Source != TokenUsageSource.Fallback)
            .Select(entry => entry.Surface)
            .Where(surface => surface != ChatGptDesktopActivitySurface.Unknown)
            .Distinct()
            .ToArray();
        if (observedSurfaces.Length != 1)
        {
            return processEvidence;
        }

        return new ChatGptDesktopHostEvidence(
            ChatGptDesktopHostKind.ChatGptDesktop,
            observedSurfaces[0],
            HostEvidenceVerificationState.Verified);
    }

    /// <summary>
    /// Severity takes precedence over collector status: any Critical gives "CRITICAL", otherwise any
    /// Warning gives "WARN". With no such findings, the result is "OK" only if the primary
    /// collector reported Ok; for example, a Missing home collector yields "UNKNOWN".
    /// </summary>
    public static string ResolveOverallStatus(
        CollectorStatus primaryCollectorStatus,
        IReadOnlyList<Finding> findings)
    {
        if (findings.Any(finding => finding.Severity == FindingSeverity.Critical))
        {
            return "CRITICAL";
        }

        if (findings.Any(finding => finding.Severity == FindingSeverity.Warning))
        {
            return "WARN";
        }

        return primaryCollectorStatus == CollectorStatus.Ok ? "OK" : "UNKNOWN";
    }

    /// <summary>
    /// Matching is exact and case-sensitive; any unrecognised string maps to Unknown.
    /// </summary>
    private static HealthStatus ToHealthStatus(string overallStatus)
    {
        return overallStatus switch
        {
            "OK" => HealthStatus.Ok,
            "WARN" => HealthStatus.Warning,
            "DEGRADED" => HealthStatus.Degraded,
            "CRITICAL" => HealthStatus.Critical,
            _ => HealthStatus.Unknown,
        };
    }

    /// <summary>
    /// Confirmed and Unresolved problems are critical; states that are still being observed,
    /// suspected or checked warn. Unknown, the state for too little evidence, maps to "UNKNOWN".
    /// </summary>
    private static string ToCompatibilityStatus(ProblemAdjudicationState state) =>
        state switch
        {
            ProblemAdjudicationState.NotDetected or ProblemAdjudicationState.Resolved => "OK",
            ProblemAdjudicationState.Observed
                or ProblemAdjudicationState.Pending
                or ProblemAdjudicationState.Suspected
                or ProblemAdjudicationState.Diagnosing
                or ProblemAdjudicationState.Verifying => "WARN",
            ProblemAdjudicationState.Confirmed or ProblemAdjudicationState.Unresolved => "CRITICAL",
            _ => "UNKNOWN",
        };
}
