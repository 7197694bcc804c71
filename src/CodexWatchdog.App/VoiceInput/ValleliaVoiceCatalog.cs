/*
 * Holds a voice catalog result: success, ASR models, polish availability and status.
 */
namespace CodexWatchdog.App.VoiceInput;

public sealed record ValleliaVoiceCatalog(bool Success, string[] AsrModels, bool PolishAvailable, string Status);
