using System.Net.Http.Json;
using CodexWatchdog.Core;

namespace CodexWatchdog.Storage;

public sealed class ToolStoreManifestClient
{
    private readonly HttpClient _httpClient;

    public ToolStoreManifestClient(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    /// <summary>
    /// Refuses any manifest not served over HTTPS from the store host, before sending a request.
    /// </summary>
    public async Task<ToolStoreManifest> FetchAsync(Uri manifestUri, CancellationToken cancellationToken)
    {
        if (!string.Equals(manifestUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(manifestUri.Host, "tools.store.example", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Tool Store manifest must come from the CWd verified Store host.");
        }

        using var response = await _httpClient.GetAsync(manifestUri, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();

        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        var manifest = await System.Text.Json.JsonSerializer
            .DeserializeAsync<ToolStoreManifest>(
                stream,
                WatchdogJson.Options,
                cancellationToken)
            .ConfigureAwait(false);

        if (manifest is null)
        {
            // A JSON null body becomes an empty manifest rather than a null result.
            return new ToolStoreManifest("", []);
        }

        // ProRequired is forced off on every tool, whatever the manifest says.
        return manifest with
        {
            Tools = manifest.Tools
                .Select(tool => tool with { ProRequired = false })
                .ToArray()
        };
    }
}
