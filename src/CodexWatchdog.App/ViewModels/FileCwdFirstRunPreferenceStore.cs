using System.Text.Json;
using CodexWatchdog.Core;

namespace CodexWatchdog.App.ViewModels;

/// <summary>
/// Keeps the two first-run choices in one JSON file beside the program's config. A missing file
/// gives the product defaults; an unreadable one gives both choices off (fail-closed) and says so.
/// </summary>
public sealed class FileCwdFirstRunPreferenceStore(string path) : ICwdFirstRunPreferenceStore
{
    private readonly string _path = Path.GetFullPath(path);

    public async Task<CwdFirstRunPreferenceLoadResult> LoadAsync(CancellationToken cancellationToken = default)
    {
        if (!File.Exists(_path))
            return new(true, "cwd_first_run_preferences_default",
                CwdProductExperiencePolicy.DefaultFirstRunPreferences, CwdFirstRunPreferenceSource.Default);
        try
        {
            await using var stream = File.OpenRead(_path);
            var stored = await JsonSerializer.DeserializeAsync<CwdFirstRunPreferences>(
                stream, WatchdogJson.Options, cancellationToken);
            if (stored is not null)
                return new(true, "cwd_first_run_preferences_loaded", stored, CwdFirstRunPreferenceSource.ExistingState);
        }
        catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException)
        {
        }
        return new(false, "cwd_first_run_preferences_invalid", new CwdFirstRunPreferences(false, false),
            CwdFirstRunPreferenceSource.Unknown);
    }

    public async Task SaveAsync(CwdFirstRunPreferences preferences, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(preferences);
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        // Written to its own temporary file first, so a crash never leaves half a file behind and
        // two saves at once never share one.
        var temporary = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(preferences, WatchdogJson.Options), cancellationToken);
        File.Move(temporary, _path, overwrite: true);
    }
}
