using CodexWatchdog.Core;
using CodexWatchdog.Storage;

namespace CodexWatchdog.Collectors;

/// <summary>
/// Reports the host bridge state read from the store as collector status and evidence.
/// </summary>
public sealed class WslHostBridgeCollector
{
    private readonly string _bridgeDirectory;
    private readonly bool _isWsl;

    public WslHostBridgeCollector(string bridgeDirectory, bool isWsl)
    {
        _bridgeDirectory = bridgeDirectory;
        _isWsl = isWsl;
    }

    public Task<CollectorOutput<WslHostBridgeEvidence>> CollectAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var startedAt = DateTimeOffset.Now;
        var evidence = WslHostBridgeStore.ReadEvidence(_bridgeDirectory, _isWsl);
        var result = new CollectorResult(
            "wsl.host_bridge",
            ResolveStatus(evidence.State),
            startedAt,
            DateTimeOffset.Now,
            ResolveEvidenceCount(evidence.State),
            evidence.Warnings);

        return Task.FromResult(new CollectorOutput<WslHostBridgeEvidence>(result, evidence));
    }

    /// <summary>
    /// Known healthy states map to Ok and a missing bridge to Missing; any unknown
    /// state is Partial.
    /// </summary>
    private static CollectorStatus ResolveStatus(string state)
    {
        return state switch
        {
            "not_wsl" => CollectorStatus.Ok,
            "bridge_readonly" => CollectorStatus.Ok,
            "bridge_repair_dry_run" => CollectorStatus.Ok,
            "bridge_owner_approved" => CollectorStatus.Ok,
            "bridge_missing" => CollectorStatus.Missing,
            _ => CollectorStatus.Partial
        };
    }

    private static int ResolveEvidenceCount(string state)
    {
        // not_wsl is Ok but has evidence count 0, since there is no bridge to report on.
        return state is "bridge_readonly" or "bridge_repair_dry_run" or "bridge_owner_approved" ? 1 : 0;
    }
}
