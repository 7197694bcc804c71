/*
 * Reports the built-in probe catalogue as evidence, always with Ok status and a fixed warning that
 * the registry is metadata only.
 */
using CodexWatchdog.Core;

namespace CodexWatchdog.Collectors;

public sealed class ProbeRegistryCollector
{
    public Task<CollectorOutput<ProbeRegistryEvidence>> CollectAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var startedAt = DateTimeOffset.Now;
        // EvidenceCount below is the catalogue's probe count; cancellation is checked only before
        // the catalogue is built.
        var evidence = ProbeRegistryCatalog.BuildDefault();
        return Task.FromResult(new CollectorOutput<ProbeRegistryEvidence>(
            new CollectorResult(
                CollectorId: "codex.probe_registry",
                Status: CollectorStatus.Ok,
                StartedAt: startedAt,
                FinishedAt: DateTimeOffset.Now,
                EvidenceCount: evidence.Probes.Count,
                Warnings: ["Probe registry is metadata-only; owner-approved probes are described but disabled by default."]),
            evidence));
    }
}
