/*
 * Adapts the repair service layer into results the UI can use. Each call on HttpUiBomRepairSender
 * builds a fresh HttpClient rooted at the given base URL and wraps it in an HttpBomLightTransport
 * and a BomLightClient. It then either hands that client to a BomRepairService or queries the
 * client directly. The service's answer is flattened into a UiBomRepairSendResult or
 * UiBomRepairReceiveResult, with target and round identifiers read back from the request the
 * service returns. No state is kept between calls, so they need no particular order.
 */
using CodexWatchdog.Core;
using CodexWatchdog.Integrations.BomLight;

namespace CodexWatchdog.App.ViewModels;

/// <summary>
/// Every method takes the base URL per call rather than at construction, so one implementation can
/// address different service endpoints.
/// </summary>
public interface IUiBomRepairSender
{
    Task<UiBomRepairSendResult> SendDryRunAsync(
        string baseUrl,
        string packagePath,
        DateOnly date,
        string roundId,
        IReadOnlyList<string> findingIds,
        IReadOnlyList<string> recommendedMethodIds,
        CancellationToken cancellationToken);

    Task<UiBomRepairReceiveResult> ReceiveAsync(
        string baseUrl,
        DateOnly date,
        string roundId,
        CancellationToken cancellationToken);

    Task<ChatGptDesktopTargetMetadataResult> GetChatGptDesktopTargetMetadataAsync(
        string baseUrl,
        string targetId,
        CancellationToken cancellationToken);

    /// <summary>
    /// Recovery names its target explicitly, while treatment never receives a target id and reads
    /// it back from the returned request.
    /// </summary>
    Task<UiBomRepairSendResult> SendOwnerApprovedRecoveryAsync(
        string baseUrl,
        string targetId,
        string packagePath,
        string expectedPackageSha256,
        string roundId,
        CancellationToken cancellationToken);

    Task<UiBomRepairSendResult> SendOwnerApprovedTreatmentAsync(
        string baseUrl,
        string packagePath,
        string expectedPackageSha256,
        DateOnly date,
        string roundId,
        IReadOnlyList<string> findingIds,
        IReadOnlyList<string> recommendedMethodIds,
        CwdTreatmentBoxContext context,
        CancellationToken cancellationToken);
}

/// <summary>
/// RoundId, ActionExecuted, Decision and PackageSha256 have defaults so the dry-run path can omit
/// them; a result built without them reports round "001", no executed action, and empty decision
/// and hash.
/// </summary>
public sealed record UiBomRepairSendResult(
    bool Accepted,
    int StatusCode,
    string Reason,
    string TargetId,
    string RoundId = "001",
    bool ActionExecuted = false,
    string Decision = "",
    string PackageSha256 = "");

/// <summary>
/// Result is copied unchanged from the service result and is nullable, so callers must check it
/// before reading treatment details.
/// </summary>
public sealed record UiBomRepairReceiveResult(
    bool Received,
    int StatusCode,
    string Reason,
    string TargetId,
    CwdTreatmentBoxResult? Result);

public sealed class HttpUiBomRepairSender : IUiBomRepairSender
{
    /// <summary>
    /// The HttpClient is disposed when the method returns; a malformed or relative baseUrl makes
    /// the Uri constructor throw before any request is sent.
    /// </summary>
    public async Task<UiBomRepairSendResult> SendDryRunAsync(
        string baseUrl,
        string packagePath,
        DateOnly date,
        string roundId,
        IReadOnlyList<string> findingIds,
        IReadOnlyList<string> recommendedMethodIds,
        CancellationToken cancellationToken)
    {
        using HttpClient httpClient = new()
        {
            BaseAddress = new Uri(baseUrl)
        };
        // The transport, client and service chain is rebuilt on every call and shares the
        // HttpClient created just above.
        HttpBomLightTransport transport = new(httpClient);
        BomLightClient client = new(transport);
        BomRepairService service = new(client);
        BomRepairSendResult result = await service.SendDryRunAsync(
            packagePath,
            date,
            roundId,
            findingIds,
            recommendedMethodIds,
            cancellationToken);

        // ActionExecuted is forced false and Decision and PackageSha256 fall back to empty
        // strings, so a dry run never reports an executed action whatever the service returned.
        return new UiBomRepairSendResult(
            result.Accepted,
            result.StatusCode,
            result.Reason,
            result.Request.TargetId,
            result.Request.CwdBox.RoundId,
            ActionExecuted: false);
    }

    /// <summary>
    /// Only date and round select what to fetch; the reported target id comes from the request the
    /// service built.
    /// </summary>
    public async Task<UiBomRepairReceiveResult> ReceiveAsync(
        string baseUrl,
        DateOnly date,
        string roundId,
        CancellationToken cancellationToken)
    {
        using HttpClient httpClient = new()
        {
            BaseAddress = new Uri(baseUrl)
        };
        HttpBomLightTransport transport = new(httpClient);
        BomLightClient client = new(transport);
        BomRepairService service = new(client);
        BomRepairReceiveResult result = await service.ReceiveAsync(
            date: date,
            roundId: roundId,
            cancellationToken: cancellationToken);

        return new UiBomRepairReceiveResult(
            result.Received,
            result.StatusCode,
            result.Reason,
            result.Request.TargetId,
            result.Result);
    }

    /// <summary>
    /// Bypasses BomRepairService and returns the client's metadata result unchanged.
    /// </summary>
    public async Task<ChatGptDesktopTargetMetadataResult> GetChatGptDesktopTargetMetadataAsync(
        string baseUrl,
        string targetId,
        CancellationToken cancellationToken)
    {
        using HttpClient httpClient = new()
        {
            BaseAddress = new Uri(baseUrl)
        };
        HttpBomLightTransport transport = new(httpClient);
        BomLightClient client = new(transport);
        return await client.GetChatGptDesktopTargetMetadataAsync(targetId, cancellationToken);
    }

    public async Task<UiBomRepairSendResult> SendOwnerApprovedRecoveryAsync(
        string baseUrl,
        string targetId,
        string packagePath,
        string expectedPackageSha256,
        string roundId,
        CancellationToken cancellationToken)
    {
        using HttpClient httpClient = new()
        {
            BaseAddress = new Uri(baseUrl)
        };
        HttpBomLightTransport transport = new(httpClient);
        BomLightClient client = new(transport);
        BomRepairService service = new(client);
        // Named arguments keep the several string parameters from being passed in the wrong order.
        BomRepairSendResult result = await service.SendOwnerApprovedRecoveryAsync(
            targetId: targetId,
            packagePath: packagePath,
            expectedPackageSha256: expectedPackageSha256,
            roundId: roundId,
            cancellationToken: cancellationToken);

        // Unlike the dry run, the action flag, decision and package hash are copied from the
        // service result.
        return new UiBomRepairSendResult(
            result.Accepted,
            result.StatusCode,
            result.Reason,
            result.Request.TargetId,
            result.Request.CwdBox.RoundId,
            result.ActionExecuted,
            result.Decision,
            result.PackageSha256);
    }

    public async Task<UiBomRepairSendResult> SendOwnerApprovedTreatmentAsync(
        string baseUrl,
        string packagePath,
        string expectedPackageSha256,
        DateOnly date,
        string roundId,
        IReadOnlyList<string> findingIds,
        IReadOnlyList<string> recommendedMethodIds,
        CwdTreatmentBoxContext context,
        CancellationToken cancellationToken)
    {
        using HttpClient httpClient = new()
        {
            BaseAddress = new Uri(baseUrl)
        };
        HttpBomLightTransport transport = new(httpClient);
        BomLightClient client = new(transport);
        BomRepairService service = new(client);
        // Arguments are positional here, so swapping packagePath and expectedPackageSha256, both
        // strings, would still compile.
        BomRepairSendResult result = await service.SendOwnerApprovedTreatmentAsync(
            packagePath,
            expectedPackageSha256,
            date,
            roundId,
            findingIds,
            recommendedMethodIds,
            context,
            cancellationToken);

        return new UiBomRepairSendResult(
            result.Accepted,
            result.StatusCode,
            result.Reason,
            result.Request.TargetId,
            result.Request.CwdBox.RoundId,
            result.ActionExecuted,
            result.Decision,
            result.PackageSha256);
    }
}
