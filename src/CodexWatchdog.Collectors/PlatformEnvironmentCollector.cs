/*
 * Packages the fixed platform profile as evidence: it copies the profile's kind, monitoring mode,
 * capability flags, guidance and assistant paths into one evidence record and wraps that in a
 * collector result. Nothing is probed, and the task completes synchronously.
 */
using CodexWatchdog.Core;
using CodexWatchdog.Platform;

namespace CodexWatchdog.Collectors;

public sealed class PlatformEnvironmentCollector(CodexWatchdogPlatformProfile profile)
{
    public Task<CollectorOutput<PlatformEnvironmentEvidence>> CollectAsync(CancellationToken cancellationToken)
    {
        // Cancellation is checked only once, before any work.
        cancellationToken.ThrowIfCancellationRequested();
        var startedAt = DateTimeOffset.Now;
        var evidence = new PlatformEnvironmentEvidence(
            Kind: profile.Kind.ToString(),
            MonitoringMode: profile.MonitoringMode.ToString(),
            DisplayName: profile.DisplayName,
            IsWsl: profile.IsWsl,
            SupportsCodexDesktopHost: profile.SupportsCodexDesktopHost,
            SupportsProcessEnumeration: profile.SupportsProcessEnumeration,
            SupportsRepairExecution: profile.SupportsRepairExecution,
            OperatorGuidance: profile.OperatorGuidance,
            CodexHomePath: profile.CodexHomePath,
            CodexSessionsPath: profile.CodexSessionsPath,
            CodexAppDataCandidates: profile.CodexAppDataCandidates,
            ConfigPath: profile.ConfigPath,
            SnapshotHistoryPath: profile.SnapshotHistoryPath,
            BomLightPath: profile.BomLightPath);

        // An Unknown monitoring mode marks the collector Partial, but the evidence is still
        // returned with EvidenceCount 1.
        var status = profile.MonitoringMode == PlatformMonitoringMode.Unknown
            ? CollectorStatus.Partial
            : CollectorStatus.Ok;

        // Non-blank operator guidance becomes the result's single warning; blank or null guidance
        // gives an empty warning list.
        var result = new CollectorResult(
            CollectorId: "platform.environment",
            Status: status,
            StartedAt: startedAt,
            FinishedAt: DateTimeOffset.Now,
            EvidenceCount: 1,
            Warnings: string.IsNullOrWhiteSpace(profile.OperatorGuidance)
                ? Array.Empty<string>()
                : [profile.OperatorGuidance]);

        return Task.FromResult(new CollectorOutput<PlatformEnvironmentEvidence>(result, evidence));
    }
}
