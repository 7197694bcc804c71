/*
 * Immutable pair of first-run choices: offer the ChatGPT install, and initialize components.
 */
namespace CodexWatchdog.Core;

public sealed record CwdFirstRunPreferences(
    bool OfferOfficialChatGptInstallWhenMissing,
    bool InitializeCwdComponents);
