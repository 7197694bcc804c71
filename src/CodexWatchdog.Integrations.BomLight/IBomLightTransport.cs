/*
 * Declares a GET and a JSON POST that each resolve to a BomLightHttpResponse holding a status code
 * and a body.
 */
using CodexWatchdog.Core;
using System.Text.Json;

namespace CodexWatchdog.Integrations.BomLight;

public interface IBomLightTransport
{
    Task<BomLightHttpResponse> GetAsync(string path, CancellationToken cancellationToken);
    Task<BomLightHttpResponse> PostJsonAsync(string path, string json, CancellationToken cancellationToken);
}
