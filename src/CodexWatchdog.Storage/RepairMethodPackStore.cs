/*
 * Stores a repair method pack manifest as JSON at a cache path and reads it back. Loading falls
 * back to the catalog default when the path is blank or absent, the file cannot be parsed or read,
 * or the manifest lists no methods.
 */
using System.Text.Json;
using CodexWatchdog.Core;

namespace CodexWatchdog.Storage;

public static class RepairMethodPackStore
{
    public static RepairMethodPackManifest LoadOrDefault(string cachePath)
    {
        if (string.IsNullOrWhiteSpace(cachePath) || !File.Exists(cachePath))
        {
            return RepairMethodPackCatalog.BuildDefault();
        }

        // Only JSON and I/O errors fall back to the default; other exceptions, such as denied
        // access, reach the caller.
        try
        {
            var manifest = JsonSerializer.Deserialize<RepairMethodPackManifest>(File.ReadAllText(cachePath), WatchdogJson.Options);
            // A manifest that parses but has null or empty Methods is treated like a missing file.
            return manifest is not null && manifest.Methods is not null && manifest.Methods.Length > 0
                ? manifest
                : RepairMethodPackCatalog.BuildDefault();
        }
        catch (JsonException)
        {
            return RepairMethodPackCatalog.BuildDefault();
        }
        catch (IOException)
        {
            return RepairMethodPackCatalog.BuildDefault();
        }
    }

    public static void Save(string cachePath, RepairMethodPackManifest manifest)
    {
        if (string.IsNullOrWhiteSpace(cachePath))
        {
            throw new InvalidOperationException("Repair method cache path is required.");
        }

        var directory = Path.GetDirectoryName(cachePath);
        // A bare file name has an empty directory part, so nothing is created and the write goes
        // to the working directory.
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        File.WriteAllText(cachePath, JsonSerializer.Serialize(manifest, WatchdogJson.Options));
    }
}
