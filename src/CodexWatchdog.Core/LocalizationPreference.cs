/*
 * Maps a free-form language preference to one of three codes. It can then resolve Auto to a
 * concrete language from a culture or produce a label for display.
 */
using System.Globalization;

namespace CodexWatchdog.Core;

public static class LocalizationPreference
{
    public const string Auto = "auto";
    public const string English = "en";
    public const string Chinese = "zh";

    /// <summary>
    /// Input is trimmed and lowercased first, so " EN-US " maps to en. Null and unlisted values
    /// such as "fr" fall back to Auto.
    /// </summary>
    public static string Normalize(string? preference) => preference?.Trim().ToLowerInvariant() switch
    {
        English or "en-us" or "en-gb" => English,
        Chinese or "zh-cn" or "zh-tw" or "zh-hans" or "zh-hant" => Chinese,
        _ => Auto
    };

    public static string Resolve(string? preference, CultureInfo? culture = null)
    {
        var normalized = Normalize(preference);
        if (normalized != Auto)
            return normalized;
        var current = culture ?? CultureInfo.CurrentUICulture;
        // A culture named "zh-HK" resolves to zh. Any other name, including the invariant
        // culture's empty name, resolves to en.
        return current.Name.StartsWith(Chinese, StringComparison.OrdinalIgnoreCase) ? Chinese : English;
    }

    public static string DisplayName(string? preference) => Normalize(preference) switch
    {
        English => "English",
        Chinese => "中文",
        _ => "Auto (device)"
    };
}
