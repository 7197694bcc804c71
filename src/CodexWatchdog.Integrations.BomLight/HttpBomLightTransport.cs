/*
 * Adapts HttpClient to IBomLightTransport: GET and JSON POST both return the numeric status and
 * the body text. Request failures and cancellations are caught and reported as status 0 with the
 * exception message as the body, so callers always receive a response instead of an exception.
 */
using System.Text;

namespace CodexWatchdog.Integrations.BomLight;

public sealed class HttpBomLightTransport : IBomLightTransport
{
    private readonly HttpClient _httpClient;

    public HttpBomLightTransport(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    public async Task<BomLightHttpResponse> GetAsync(string path, CancellationToken cancellationToken)
    {
        try
        {
            // Nothing here rejects non-success statuses, so 4xx and 5xx replies return normally
            // with their body for the caller to classify.
            var response = await _httpClient.GetAsync(path, cancellationToken);
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            return new BomLightHttpResponse((int)response.StatusCode, body);
        }
        catch (HttpRequestException exception)
        {
            return new BomLightHttpResponse(0, exception.Message);
        }
        catch (TaskCanceledException exception)
        {
            // HttpClient raises TaskCanceledException for both timeouts and token cancellation, so
            // both arrive as status 0.
            return new BomLightHttpResponse(0, exception.Message);
        }
    }

    public async Task<BomLightHttpResponse> PostJsonAsync(string path, string json, CancellationToken cancellationToken)
    {
        try
        {
            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            var response = await _httpClient.PostAsync(path, content, cancellationToken);
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            return new BomLightHttpResponse((int)response.StatusCode, body);
        }
        catch (HttpRequestException exception)
        {
            return new BomLightHttpResponse(0, exception.Message);
        }
        catch (TaskCanceledException exception)
        {
            return new BomLightHttpResponse(0, exception.Message);
        }
    }
}
