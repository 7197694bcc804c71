using System.Text.Json;
using CodexWatchdog.Core;

namespace CodexWatchdog.Storage;

/// <summary>
/// Reads the update feed: an http(s) URL is fetched with GET; any other value is read as a local
/// file path or file: URI. Asset URLs that are relative in the manifest are resolved against the
/// feed URL, so a package published beside its manifest is found.
/// </summary>
public static class UpdateFeedClient
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    public static async Task<UpdateManifest> ReadManifestAsync(string feedUrl, CancellationToken cancellationToken = default)
    {
        var text = await ReadTextAsync(feedUrl, cancellationToken);
        var manifest = JsonSerializer.Deserialize<UpdateManifest>(text, WatchdogJson.Options)
            ?? throw new InvalidOperationException("Update manifest is empty.");
        var baseUri = ToUri(feedUrl);
        return manifest with
        {
            Assets = manifest.Assets
                .Select(asset => Uri.TryCreate(asset.Url, UriKind.Absolute, out _) || string.IsNullOrWhiteSpace(asset.Url)
                    ? asset
                    : asset with { Url = ToLocation(new Uri(baseUri, asset.Url)) })
                .ToArray()
        };
    }

    public static async Task<string> ReadTextAsync(string url, CancellationToken cancellationToken)
    {
        var uri = ToUri(url);
        return uri.IsFile
            ? await File.ReadAllTextAsync(uri.LocalPath, cancellationToken)
            : await Http.GetStringAsync(uri, cancellationToken);
    }

    internal static async Task<Stream> OpenReadAsync(string url, CancellationToken cancellationToken)
    {
        var uri = ToUri(url);
        return uri.IsFile
            ? File.OpenRead(uri.LocalPath)
            : await Http.GetStreamAsync(uri, cancellationToken);
    }

    private static Uri ToUri(string url)
    {
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri) && (uri.IsFile || uri.Scheme is "http" or "https"))
        {
            return uri;
        }

        return new Uri(Path.GetFullPath(url));
    }

    private static string ToLocation(Uri uri) => uri.IsFile ? uri.LocalPath : uri.AbsoluteUri;
}
