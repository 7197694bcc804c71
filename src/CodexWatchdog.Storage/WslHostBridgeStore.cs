using System.Text.Json;
using CodexWatchdog.Core;

namespace CodexWatchdog.Storage;

/// <summary>
/// The bridge folder shared by a Windows host and its WSL guest: host-status.json written by the
/// host, requests/{id}.json written by the guest and responses/{id}.json written back by the host.
/// A request is pending while no response with its id exists.
/// </summary>
public static class WslHostBridgeStore
{
    private const string StatusFileName = "host-status.json";
    private const string RequestsFolder = "requests";
    private const string ResponsesFolder = "responses";

    public static string WriteHostStatus(string bridgeDirectory, WslHostBridgeStatus status)
    {
        Directory.CreateDirectory(bridgeDirectory);
        var path = Path.Combine(bridgeDirectory, StatusFileName);
        File.WriteAllText(path, JsonSerializer.Serialize(status, WatchdogJson.Options));
        return path;
    }

    public static WslHostBridgeRepairRequest WriteDryRunRequest(
        string bridgeDirectory,
        string toolId,
        string reason,
        bool ownerApproved,
        DateTimeOffset requestedAt)
    {
        var request = new WslHostBridgeRepairRequest(
            $"wsl-{requestedAt.UtcDateTime:yyyyMMddHHmmss}-{Guid.NewGuid().ToString("N")[..8]}",
            requestedAt,
            toolId,
            reason,
            DryRun: true,
            ownerApproved);
        WriteRecord(Path.Combine(bridgeDirectory, RequestsFolder), request.RequestId, request);
        return request;
    }

    public static IReadOnlyList<WslHostBridgeRepairRequest> ReadPendingRequests(string bridgeDirectory)
    {
        var responses = Path.Combine(bridgeDirectory, ResponsesFolder);
        return ReadRecords<WslHostBridgeRepairRequest>(Path.Combine(bridgeDirectory, RequestsFolder))
            .Where(request => !File.Exists(Path.Combine(responses, request.RequestId + ".json")))
            .OrderBy(request => request.CreatedAt)
            .ToArray();
    }

    public static string WriteResponse(string bridgeDirectory, WslHostBridgeRepairResponse response)
    {
        return WriteRecord(Path.Combine(bridgeDirectory, ResponsesFolder), response.RequestId, response);
    }

    /// <summary>
    /// Outside WSL there is nothing to read. Otherwise the host status decides the state:
    /// bridge_missing without it, bridge_invalid when it cannot be read, bridge_owner_approved when
    /// the host takes dry-run repairs and an owner-approved request is on file, bridge_repair_dry_run
    /// when it takes them, and bridge_readonly when it only reports.
    /// </summary>
    public static WslHostBridgeEvidence ReadEvidence(string bridgeDirectory, bool isWsl)
    {
        if (!isWsl)
        {
            return WslHostBridgeEvidence.NotWsl;
        }

        var statusPath = string.IsNullOrWhiteSpace(bridgeDirectory) ? "" : Path.Combine(bridgeDirectory, StatusFileName);
        if (statusPath.Length == 0 || !File.Exists(statusPath))
        {
            return WslHostBridgeEvidence.Missing(bridgeDirectory);
        }

        WslHostBridgeStatus? status;
        try
        {
            status = JsonSerializer.Deserialize<WslHostBridgeStatus>(File.ReadAllText(statusPath), WatchdogJson.Options);
        }
        catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException)
        {
            status = null;
        }

        if (status is null)
        {
            return WslHostBridgeEvidence.Missing(bridgeDirectory) with
            {
                State = "bridge_invalid",
                Warnings = ["Windows host bridge status could not be read."]
            };
        }

        var ownerApproved = status.SupportsDryRunRepair
            && ReadRecords<WslHostBridgeRepairRequest>(Path.Combine(bridgeDirectory, RequestsFolder))
                .Any(request => request.OwnerApproved);
        var state = ownerApproved
            ? "bridge_owner_approved"
            : status.SupportsDryRunRepair ? "bridge_repair_dry_run" : "bridge_readonly";
        return new WslHostBridgeEvidence(
            state,
            bridgeDirectory,
            status.GeneratedAt,
            status.HostId,
            status.HostPlatformKind,
            status.HostMonitoringMode,
            status.SnapshotId,
            status.OverallStatus,
            status.CollectorCount,
            status.FindingCount,
            status.TargetId,
            status.SupportsDryRunRepair,
            status.SupportsVisibleDelivery,
            status.Warnings ?? []);
    }

    private static string WriteRecord<T>(string directory, string id, T record)
    {
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, id + ".json");
        File.WriteAllText(path, JsonSerializer.Serialize(record, WatchdogJson.Options));
        return path;
    }

    private static IEnumerable<T> ReadRecords<T>(string directory) where T : class
    {
        if (!Directory.Exists(directory))
        {
            yield break;
        }

        foreach (var path in Directory.EnumerateFiles(directory, "*.json"))
        {
            T? record;
            try
            {
                record = JsonSerializer.Deserialize<T>(File.ReadAllText(path), WatchdogJson.Options);
            }
            catch (JsonException)
            {
                record = null;
            }

            if (record is not null)
            {
                yield return record;
            }
        }
    }
}
