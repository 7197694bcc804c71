/*
 * Exposes the product name and version details read from the first usable VERSION.json. The search
 * starts in the application base directory and walks up through its parents. If no usable file is
 * found, a manifest holding only the fallback version is used. Every version property reads the
 * same lazily loaded manifest, so the files are searched once, on first access.
 */
namespace CodexWatchdog.Core;

public static class ProductInfo
{
    public const string Name = "LCwd";

    private const string FallbackVersion = "0.3.5";

    /// <summary>
    /// The first read of any version property triggers the search, and the result is cached for the
    /// process lifetime.
    /// </summary>
    private static readonly Lazy<ProductVersionManifest> CurrentManifest =
        new(LoadCurrentManifest);

    public static string Version => CurrentManifest.Value.Version;

    public static string NextVersion => CurrentManifest.Value.NextVersion;

    public static string Channel => CurrentManifest.Value.Channel;

    public static int Build => CurrentManifest.Value.Build;

    public static string Status => CurrentManifest.Value.Status;

    public static string DisplayVersion => "v" + Version;

    public static ProductVersionManifest Manifest => CurrentManifest.Value;

    private static ProductVersionManifest LoadCurrentManifest()
    {
        foreach (var candidate in VersionFileCandidates())
        {
            try
            {
                // Missing files, IO, access or JSON errors, and manifests without a Version all
                // fall through to the next candidate. Other exception types propagate.
                if (!File.Exists(candidate))
                {
                    continue;
                }

                var manifest = System.Text.Json.JsonSerializer
                    .Deserialize<ProductVersionManifest>(
                        File.ReadAllText(candidate),
                        WatchdogJson.Options);
                if (manifest is not null && !string.IsNullOrWhiteSpace(manifest.Version))
                {
                    return manifest;
                }
            }
            catch (Exception exception) when (
                exception is IOException or
                UnauthorizedAccessException or
                System.Text.Json.JsonException)
            {
            }
        }

        // Only Version is set, and the other fields keep the manifest type's defaults.
        return new ProductVersionManifest
        {
            Version = FallbackVersion
        };
    }

    private static IEnumerable<string> VersionFileCandidates()
    {
        yield return Path.Combine(AppContext.BaseDirectory, "VERSION.json");

        // The walk begins at the base directory itself, then probes at most eight directories (the
        // base and seven ancestors), stopping early at the filesystem root.
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        var depth = 0;
        while (directory is not null && depth < 8)
        {
            yield return Path.Combine(directory.FullName, "VERSION.json");
            depth += 1;
            directory = directory.Parent;
        }
    }
}
