/*
 * Voice dictation defaults to push-to-talk, with the ValleLia provider serving both transcription and
 * polishing from one base address and one credential name; ForVallelia moves any config back onto
 * that provider.
 */
namespace CodexWatchdog.Core;

public sealed record VoiceInputConfig
{
    public const string ValleliaBaseUrl = "https://api.voice-relay.example:8443/v1";
    public const string ValleliaCredential = "CodexWatchdog/ValleLia";
    public const string MinimaxPolishModel = "MiniMax-M3.1-Flash";

    public bool Enabled { get; init; }
    public string Provider { get; init; } = "ValleLia";
    public string Mode { get; init; } = "PushToTalk";
    public string Hotkey { get; init; } = "Ctrl+Alt+Space";
    public string ApiBaseUrl { get; init; } = ValleliaBaseUrl;
    public string ApiKeyCredentialName { get; init; } = ValleliaCredential;
    public string TranscriptionModel { get; init; } = "";
    public bool PolishEnabled { get; init; } = true;
    public string PolishApiBaseUrl { get; init; } = ValleliaBaseUrl;
    public string PolishApiKeyCredentialName { get; init; } = ValleliaCredential;
    public string PolishModel { get; init; } = MinimaxPolishModel;

    /// <summary>
    /// Returns a copy pinned to the ValleLia credential names and polish model and to one base
    /// address: a ValleLia config keeps its own (a local stand-in, say), any other gets
    /// ValleliaBaseUrl. Enabled, Mode, Hotkey and PolishEnabled are left untouched.
    /// </summary>
    public VoiceInputConfig ForVallelia()
    {
        string baseUrl = string.Equals(Provider, "ValleLia", StringComparison.Ordinal) && !string.IsNullOrWhiteSpace(ApiBaseUrl) ? ApiBaseUrl.Trim() : ValleliaBaseUrl;
        return this with
        {
            Provider = "ValleLia",
            ApiBaseUrl = baseUrl,
            PolishApiBaseUrl = baseUrl,
            ApiKeyCredentialName = ValleliaCredential,
            PolishApiKeyCredentialName = ValleliaCredential,
            TranscriptionModel = string.Equals(Provider, "ValleLia", StringComparison.Ordinal)
                ? (TranscriptionModel ?? "").Trim()
                : "",
            PolishModel = MinimaxPolishModel
        };
    }

    public static VoiceInputConfig CreateDefault() => new();
}
