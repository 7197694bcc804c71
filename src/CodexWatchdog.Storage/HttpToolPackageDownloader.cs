namespace CodexWatchdog.Storage;

/// <summary>
/// Fetches a whole package into memory so the installer can hash the exact bytes it later extracts.
/// </summary>
public sealed class HttpToolPackageDownloader : IToolPackageDownloader
{
    private readonly HttpClient _httpClient;

    public HttpToolPackageDownloader(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    public async Task<byte[]> DownloadAsync(Uri packageUri, CancellationToken cancellationToken)
    {
        return await _httpClient
            .GetByteArrayAsync(packageUri, cancellationToken)
            .ConfigureAwait(false);
    }
}
