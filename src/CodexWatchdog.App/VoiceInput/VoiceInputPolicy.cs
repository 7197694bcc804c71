/*
 * Holds the voice-input run result type and parses shortcut text such as Ctrl+Shift+F5 into
 * modifier flags, a key name and a virtual-key code, returning the shared Invalid value whenever
 * no usable key results.
 */
namespace CodexWatchdog.App.VoiceInput;

public sealed record VoiceInputRunResult(VoiceInputRunStatus Status, string Message, string Transcript = "")
{
    public static VoiceInputRunResult Disabled { get; } = new(VoiceInputRunStatus.Disabled, "Voice input is disabled.", "");
}

public sealed record VoiceInputHotkey(bool IsValid, bool Control, bool Alt, bool Shift, string Key, int VirtualKey)
{
    public static VoiceInputHotkey Invalid { get; } = new(false, false, false, false, "", 0);

    public static VoiceInputHotkey Parse(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return Invalid;
        var parts = value.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(part => !string.IsNullOrWhiteSpace(part))
            .ToArray();
        // A lone "+" splits into no parts, so it ends up Invalid.
        if (parts.Length == 0) return Invalid;
        bool control = false, alt = false, shift = false;
        string key = "";
        // Modifiers match case-insensitively; any other part becomes the key, and a later one
        // replaces an earlier one, e.g. "A+B" yields B.
        foreach (var part in parts)
        {
            if (IsAny(part, "Ctrl", "Control")) control = true;
            else if (IsAny(part, "Alt")) alt = true;
            else if (IsAny(part, "Shift")) shift = true;
            else key = NormalizeKey(part);
        }
        int vk = ResolveVirtualKey(key);
        // Modifiers alone leave the key empty, which resolves to 0 and so to Invalid; a key with
        // no modifier is still valid.
        return vk == 0 ? Invalid : new(true, control, alt, shift, key, vk);
    }

    private static bool IsAny(string value, params string[] candidates)
        => candidates.Any(candidate => string.Equals(value, candidate, StringComparison.OrdinalIgnoreCase));

    private static string NormalizeKey(string value)
    {
        string trimmed = value.Trim();
        // Single characters are upper-cased, so "a" is stored as "A"; longer names keep their case
        // except Space.
        if (trimmed.Length == 1) return trimmed.ToUpperInvariant();
        return trimmed.Equals("Space", StringComparison.OrdinalIgnoreCase) ? "Space" : trimmed;
    }

    private static int ResolveVirtualKey(string key)
    {
        if (string.IsNullOrWhiteSpace(key)) return 0;
        if (key.Length == 1)
        {
            char value = char.ToUpperInvariant(key[0]);
            // Letters and digits use their character code, e.g. 'A' gives 65.
            if (value is >= 'A' and <= 'Z' or >= '0' and <= '9') return value;
        }
        // F1 to F24 count up from 0x70: "f5" gives 0x70 + 4 = 0x74.
        if (key.Length is 2 or 3 && char.ToUpperInvariant(key[0]) == 'F' && int.TryParse(key[1..], out int fNumber) && fNumber is >= 1 and <= 24)
            return 0x70 + fNumber - 1;
        return key.ToLowerInvariant() switch
        {
            "space" => 0x20,
            "enter" => 0x0D,
            "tab" => 0x09,
            "home" => 0x24,
            "end" => 0x23,
            _ => 0
        };
    }
}
