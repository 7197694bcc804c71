/*
 * Turns a row's State text into a display symbol and colour, both worked out anew on each read.
 */
using Avalonia.Media;

namespace CodexWatchdog.App.ViewModels;

public sealed record UpgradeCenterRowViewModel(string Label, string State, string Value)
{
    /// <summary>
    /// Matching is exact and case-sensitive, so "ok", null or any other value falls to the neutral
    /// default.
    /// </summary>
    public string StateGlyph => State switch
    {
        "OK" => "✓",
        "WARN" => "!",
        _ => "•"
    };

    public string StateBrush => State switch
    {
        "OK" => "#087443",
        "WARN" => "#B86B00",
        _ => "#344054"
    };
}
