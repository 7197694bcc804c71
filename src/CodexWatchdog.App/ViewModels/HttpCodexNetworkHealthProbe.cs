using System.Net.Http;
using CodexWatchdog.Core;

namespace CodexWatchdog.App.ViewModels;

/// <summary>
/// Checks the Codex route the assessment policy names: each endpoint host over the system proxy
/// and directly, one HTTP GET each (headers only) with the program's 5-second bound, then lets
/// CodexNetworkAssessmentPolicy judge the four observations. An endpoint override (a setting,
/// e.g. a stand-in on this machine) sends every check there instead of to the public host.
/// </summary>
public sealed class HttpCodexNetworkHealthProbe(Uri? endpointOverride = null, TimeProvider? timeProvider = null)
    : ICodexNetworkHealthProbe
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);
    private static readonly (string EndpointId, string Host)[] Endpoints =
        [("chatgpt", "chatgpt.com"), ("openai_api", "api.openai.com")];
    private readonly TimeProvider _timeProvider = timeProvider ?? TimeProvider.System;

    public async Task<CodexNetworkHealthAssessment> CheckAsync(CancellationToken cancellationToken = default)
    {
        var collectedAt = _timeProvider.GetUtcNow();
        var items = await Task.WhenAll(Endpoints.SelectMany(endpoint => Enum.GetValues<CodexNetworkRouteKind>()
            .Select(route => ObserveAsync(endpoint.EndpointId, endpoint.Host, route, cancellationToken))));
        return CodexNetworkAssessmentPolicy.Evaluate(
            new CodexNetworkObservationSet(CodexNetworkAssessmentPolicy.SchemaVersion, collectedAt, items),
            _timeProvider.GetUtcNow());
    }

    private async Task<CodexNetworkObservation> ObserveAsync(
        string endpointId,
        string host,
        CodexNetworkRouteKind route,
        CancellationToken cancellationToken)
    {
        // SystemProxy leaves the proxy to the system settings; Direct never uses one.
        using var handler = new SocketsHttpHandler
        {
            UseProxy = route == CodexNetworkRouteKind.SystemProxy,
            AllowAutoRedirect = false,
            ConnectTimeout = Timeout
        };
        using var client = new HttpClient(handler) { Timeout = Timeout };
        using var request = new HttpRequestMessage(HttpMethod.Get, endpointOverride ?? new Uri($"https://{host}/"));
        CodexNetworkProbeOutcome outcome;
        int? status = null;
        try
        {
            using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            outcome = CodexNetworkProbeOutcome.HttpResponse;
            status = (int)response.StatusCode;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            outcome = CodexNetworkProbeOutcome.Timeout;
        }
        catch (HttpRequestException exception)
        {
            outcome = exception.HttpRequestError switch
            {
                HttpRequestError.NameResolutionError => CodexNetworkProbeOutcome.DnsFailure,
                HttpRequestError.SecureConnectionError => CodexNetworkProbeOutcome.TlsFailure,
                _ => CodexNetworkProbeOutcome.ConnectionFailure
            };
        }
        return new CodexNetworkObservation(endpointId, host, route, outcome, status, _timeProvider.GetUtcNow());
    }
}
