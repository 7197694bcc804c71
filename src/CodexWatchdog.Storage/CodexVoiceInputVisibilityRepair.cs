/*
 * Restores the global dictation shortcut and keep-visible flag in a Codex home folder. Run
 * resolves the folder and hotkey, copies both JSON files into a timestamped backup folder, and
 * only then rewrites them. Keybindings are repaired before global state because the hotkey settled
 * there is the one written into the global state. A missing file is treated as empty and created.
 * Run sets Success to true whenever it returns; a file holding the wrong JSON kind throws
 * InvalidDataException instead.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CodexWatchdog.Storage;

public sealed record CodexVoiceInputVisibilityRepairResult(
    bool Success,
    string Message,
    string? BackupPath,
    string KeybindingsPath,
    string GlobalStatePath,
    string ConfiguredHotkey,
    string ResetPointStatus);

public static class CodexVoiceInputVisibilityRepair
{
    public const string DefaultHotkey = "Ctrl+Alt+M";

    public static CodexVoiceInputVisibilityRepairResult Run(string? codexHomePath = null, string? preferredHotkey = null)
    {
        // A blank or whitespace path falls back to the .codex folder under the user profile.
        var codexHome = string.IsNullOrWhiteSpace(codexHomePath)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".codex")
            : codexHomePath.Trim();
        var hotkey = string.IsNullOrWhiteSpace(preferredHotkey) ? DefaultHotkey : preferredHotkey.Trim();
        Directory.CreateDirectory(codexHome);

        var keybindingsPath = Path.Combine(codexHome, "keybindings.json");
        var globalStatePath = Path.Combine(codexHome, ".codex-global-state.json");
        // The backup is taken before any write so the earlier contents survive. Files that do not
        // exist are not copied, so the backup folder may be empty.
        var backupPath = CreateBackup(codexHome, keybindingsPath, globalStatePath);
        var configuredHotkey = RepairKeybindings(keybindingsPath, hotkey);
        RepairGlobalState(globalStatePath, configuredHotkey);
        // Both files are written just above, so this reads "Verified" whenever both exist
        // afterwards and "Partial" otherwise.
        var status = File.Exists(keybindingsPath) && File.Exists(globalStatePath) ? "Verified" : "Partial";
        return new CodexVoiceInputVisibilityRepairResult(
            Success: true,
            Message: $"Codex surface voice input visibility settings restored with {configuredHotkey}. Restart ChatGPT Desktop if the dictation entry is not visible yet.",
            BackupPath: backupPath,
            KeybindingsPath: keybindingsPath,
            GlobalStatePath: globalStatePath,
            ConfiguredHotkey: configuredHotkey,
            ResetPointStatus: status);
    }

    private static string CreateBackup(string codexHome, string keybindingsPath, string globalStatePath)
    {
        // The timestamp has one-second resolution, so two runs in the same second share a folder
        // and the second run's copies overwrite the first's.
        var backupPath = Path.Combine(codexHome, $"backup-{DateTimeOffset.Now:yyyyMMdd-HHmmss}-voice-input-visibility-repair");
        Directory.CreateDirectory(backupPath);
        CopyIfExists(keybindingsPath, Path.Combine(backupPath, "keybindings.json"));
        CopyIfExists(globalStatePath, Path.Combine(backupPath, ".codex-global-state.json"));
        return backupPath;
    }

    private static void CopyIfExists(string sourcePath, string destinationPath)
    {
        if (File.Exists(sourcePath))
        {
            File.Copy(sourcePath, destinationPath, overwrite: true);
        }
    }

    private static string RepairKeybindings(string keybindingsPath, string hotkey)
    {
        var root = ReadJsonArray(keybindingsPath);
        var holdCommand = FindCommand(root, "globalDictationHold");
        var toggleCommand = FindCommand(root, "globalDictationToggle");
        // An existing binding wins over the requested hotkey: a hold entry keyed "Ctrl+Shift+D"
        // keeps that key and Ctrl+Alt+M is ignored; the toggle key is used only when hold has
        // none.
        var configuredHotkey = ReadKey(holdCommand) ?? ReadKey(toggleCommand) ?? hotkey;

        // A new hold entry is added only when neither dictation command exists; a toggle-only
        // setup gets no hold entry.
        if (holdCommand is null && toggleCommand is null)
        {
            root.Add(new JsonObject
            {
                ["command"] = "globalDictationHold",
                ["key"] = configuredHotkey
            });
        }
        else if (holdCommand is not null && string.IsNullOrWhiteSpace(ReadKey(holdCommand)))
        {
            // A hold entry with a missing or blank key takes the toggle key or the requested
            // hotkey.
            holdCommand["key"] = configuredHotkey;
        }

        // The file is rewritten indented even when no entry changed.
        File.WriteAllText(keybindingsPath, root.ToJsonString(JsonOptions) + Environment.NewLine);
        return configuredHotkey;
    }

    private static void RepairGlobalState(string globalStatePath, string configuredHotkey)
    {
        var root = ReadJsonObject(globalStatePath);
        // The hotkey is always overwritten, while an existing toggle hotkey is kept and set to
        // null only when the key is absent.
        root["globalDictationHotkey"] = configuredHotkey;
        root["global-dictation-keep-visible"] = true;
        if (!root.ContainsKey("globalDictationToggleHotkey"))
        {
            root["globalDictationToggleHotkey"] = null;
        }

        File.WriteAllText(globalStatePath, root.ToJsonString(JsonOptions) + Environment.NewLine);
    }

    private static JsonArray ReadJsonArray(string path)
    {
        if (!File.Exists(path))
        {
            return [];
        }

        return JsonNode.Parse(File.ReadAllText(path)) as JsonArray
            ?? throw new InvalidDataException($"{path} must contain a JSON array.");
    }

    private static JsonObject ReadJsonObject(string path)
    {
        if (!File.Exists(path))
        {
            return [];
        }

        return JsonNode.Parse(File.ReadAllText(path)) as JsonObject
            ?? throw new InvalidDataException($"{path} must contain a JSON object.");
    }

    private static JsonObject? FindCommand(JsonArray root, string command)
    {
        foreach (var node in root)
        {
            if (node is not JsonObject obj)
            {
                continue;
            }

            // Command names match case-insensitively, and the first matching object wins.
            if (string.Equals(obj["command"]?.GetValue<string>(), command, StringComparison.OrdinalIgnoreCase))
            {
                return obj;
            }
        }

        return null;
    }

    private static string? ReadKey(JsonObject? obj)
    {
        if (obj is null || obj["key"] is null)
        {
            return null;
        }

        var value = obj["key"]?.GetValue<string>();
        // The key is returned trimmed, and a blank key counts as missing.
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };
}
