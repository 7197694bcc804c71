/*
 * Holds display preferences; foreground data covers a day unless changed.
 */
namespace CodexWatchdog.Core;

public sealed record UiPreferencesConfig
{
    public string ForegroundDataPeriod { get; init; } = "day";

    public static UiPreferencesConfig CreateDefault() => new();
}
