/*
 * Streams a release archive over HTTP into a new file, bounded by a deadline and by the release's
 * declared size. The caller's token and the deadline feed one linked source, so either one stops
 * both the request and the copy loop.
 */
using CodexWatchdog.Core;

namespace CodexWatchdog.App.Integrations;

public sealed class LcptBundleDownloader : ILcptBundleDownloader
{
    /// <summary>
    /// Shared client used when no client is injected. Redirects are not followed, so a 3xx reply
    /// fails at EnsureSuccessStatusCode instead of fetching another location.
    /// </summary>
    private static readonly HttpClient Client = new(new HttpClientHandler { AllowAutoRedirect = false })
    {
        Timeout = TimeSpan.FromMinutes(5),
    };

    /// <summary>
    /// When null, the shared static client is used.
    /// </summary>
    private readonly HttpClient? _client;
    /// <summary>
    /// When null, the per-download deadline defaults to five minutes.
    /// </summary>
    private readonly TimeSpan? _downloadDeadline;

    public LcptBundleDownloader(
        HttpClient? httpClient = null,
        TimeSpan? downloadDeadline = null)
    {
        _client = httpClient;
        _downloadDeadline = downloadDeadline;
    }

    public async Task DownloadAsync(
        LcptRelease release,
        string path,
        CancellationToken ct)
    {
        // The release is validated before any network traffic or file creation.
        if (!LcptInstallWorkflow.ValidRelease(release))
        {
            throw new InvalidDataException();
        }
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(
            _downloadDeadline ?? TimeSpan.FromMinutes(5));
        using var request = new HttpRequestMessage(
            HttpMethod.Get, release.ArchiveUrl);
        request.Headers.UserAgent.ParseAdd(
            "LCwd/" + ProductInfo.Version);
        // Returns once the headers arrive, so the body is streamed and never buffered whole in
        // memory.
        using var response = await (_client ?? Client).SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            deadline.Token);
        response.EnsureSuccessStatusCode();
        await using var source = await response.Content
            .ReadAsStreamAsync(deadline.Token);
        // CreateNew throws if the path already exists, so an existing file is never overwritten.
        await using var output = new FileStream(
            path,
            FileMode.CreateNew,
            FileAccess.Write,
            FileShare.None);
        var buffer = new byte[81920];
        long total = 0;
        int n;
        while ((n = await source.ReadAsync(buffer, deadline.Token)) > 0)
        {
            total += n;
            // The size cap is checked before each chunk is written. For example, with ArchiveSize
            // 100000, reads of 81920 and then 20000 give a total of 101920, and the second chunk
            // is rejected unwritten.
            if (total > release.ArchiveSize)
            {
                throw new InvalidDataException();
            }
            await output.WriteAsync(
                buffer.AsMemory(0, n), deadline.Token);
        }
    }
}
