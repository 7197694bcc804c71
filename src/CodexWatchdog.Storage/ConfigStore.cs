using CodexWatchdog.Core;
using System.IO;
using System.Text.Json;

namespace CodexWatchdog.Storage;

public static class ConfigStore
{
    public static WatchdogConfig LoadOrCreate(string configPath)
    {
        if (File.Exists(configPath))
        {
            var text = File.ReadAllText(configPath);
            var loaded = JsonSerializer.Deserialize<WatchdogConfig>(text, WatchdogJson.Options);
            // A file that deserializes to null falls back to defaults in memory only and is not
            // rewritten. A missing voice-input section is filled with defaults before ForVallelia is
            // applied.
            return loaded is null
                ? WatchdogConfig.CreateDefault()
                : loaded with { VoiceInput = (loaded.VoiceInput ?? VoiceInputConfig.CreateDefault()).ForVallelia() };
        }

        var config = WatchdogConfig.CreateDefault();
        var dir = Path.GetDirectoryName(configPath);
        // A bare file name has no directory part, so directory creation is skipped and the file is
        // written relative to the working directory.
        if (!string.IsNullOrWhiteSpace(dir))
        {
            Directory.CreateDirectory(dir);
        }

        File.WriteAllText(configPath, JsonSerializer.Serialize(config, WatchdogJson.Options));
        return config;
    }

    public static void Save(string configPath, WatchdogConfig config)
    {
        // Saving applies the same ForVallelia normalization as loading, so the stored file matches
        // what LoadOrCreate returns.
        config = config with { VoiceInput = config.VoiceInput.ForVallelia() };
        var dir = Path.GetDirectoryName(configPath);
        if (!string.IsNullOrWhiteSpace(dir))
        {
            Directory.CreateDirectory(dir);
        }
        File.WriteAllText(configPath, JsonSerializer.Serialize(config, WatchdogJson.Options));
    }
}
