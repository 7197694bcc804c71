using System.Text.Json;
using CodexWatchdog.Core;

namespace CodexWatchdog.App.ViewModels;

/// <summary>
/// Keeps the bootstrap journal in one JSON file beside the program's config. No file means no run
/// yet (valid, with no journal); a file that cannot be read is reported invalid, never guessed.
/// </summary>
public sealed class FileCwdBootstrapStateStore(string path) : ICwdBootstrapStateStore
{
    private readonly string _path = Path.GetFullPath(path);

    public async Task<CwdBootstrapStateLoadResult> LoadAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(_path))
            return new(true, "cwd_bootstrap_state_absent", null!);
        try
        {
            await using var stream = File.OpenRead(_path);
            var journal = await JsonSerializer.DeserializeAsync<CwdBootstrapJournal>(
                stream, WatchdogJson.Options, cancellationToken);
            if (journal is { Entries: not null } && !string.IsNullOrWhiteSpace(journal.RunId))
                return new(true, "cwd_bootstrap_state_loaded", journal);
        }
        catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException)
        {
        }
        return new(false, "cwd_bootstrap_state_invalid", null!);
    }

    public async Task SaveAsync(CwdBootstrapJournal journal, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(journal);
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var temporary = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(journal, WatchdogJson.Options), cancellationToken);
        File.Move(temporary, _path, overwrite: true);
    }
}
