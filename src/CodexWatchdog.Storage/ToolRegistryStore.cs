using System.Text.Json;
using CodexWatchdog.Core;

namespace CodexWatchdog.Storage;

public static class ToolRegistryStore
{
    /// <summary>
    /// A missing file or malformed JSON yields an empty registry, so a corrupt file is overwritten
    /// on the next save.
    /// </summary>
    public static ToolInstallRegistry Load(string registryPath)
    {
        if (!File.Exists(registryPath))
        {
            return ToolInstallRegistry.Empty;
        }

        try
        {
            return JsonSerializer.Deserialize<ToolInstallRegistry>(
                       File.ReadAllText(registryPath),
                       WatchdogJson.Options)
                   ?? ToolInstallRegistry.Empty;
        }
        catch (JsonException)
        {
            return ToolInstallRegistry.Empty;
        }
    }

    /// <summary>
    /// Writes the whole file in place; concurrent saves can lose each other's records.
    /// </summary>
    public static void Save(string registryPath, ToolInstallRegistry registry)
    {
        var directory = Path.GetDirectoryName(registryPath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        File.WriteAllText(
            registryPath,
            JsonSerializer.Serialize(registry, WatchdogJson.Options));
    }
}
