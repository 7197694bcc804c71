/*
 * Implementations used off Windows. The recorder, the text sink and secret saving throw
 * PlatformNotSupportedException, and the transcriber returns an unsuccessful result with a
 * message. Reading a secret returns empty text, so callers see no saved credential instead of an
 * error. IsRecording is always false.
 */
namespace CodexWatchdog.App.VoiceInput;

internal sealed class UnsupportedVoiceInputRecorder : IVoiceInputRecorder
{
    public bool IsRecording => false;

    public Task<string> StartAsync(string directory, CancellationToken cancellationToken)
    {
        throw new PlatformNotSupportedException("LCwd voice input recording is currently supported on Windows only.");
    }

    public Task<string> StopAsync(CancellationToken cancellationToken)
    {
        throw new PlatformNotSupportedException("LCwd voice input recording is currently supported on Windows only.");
    }
}

internal sealed class UnsupportedVoiceInputTranscriber : IVoiceInputTranscriber
{
    public Task<VoiceInputTranscriptionResult> TranscribeAsync(string audioPath, string apiKey, string apiBaseUrl, string model, CancellationToken cancellationToken)
    {
        return Task.FromResult(new VoiceInputTranscriptionResult(false, "", "LCwd voice input transcription is unavailable on this platform."));
    }
}

internal sealed class UnsupportedVoiceInputTextSink : IVoiceInputTextSink
{
    public Task InsertTextAsync(string text, CancellationToken cancellationToken)
    {
        throw new PlatformNotSupportedException("LCwd voice input insertion is currently supported on Windows only.");
    }
}

internal sealed class UnsupportedVoiceInputSecretStore : IVoiceInputSecretStore
{
    public Task SaveAsync(string credentialName, string secret, CancellationToken cancellationToken)
    {
        throw new PlatformNotSupportedException("LCwd voice input API key storage is currently supported on Windows only.");
    }

    /// <summary>
    /// Empty text matches what the DPAPI store returns for a secret that was never saved.
    /// </summary>
    public Task<string> ReadAsync(string credentialName, CancellationToken cancellationToken)
    {
        return Task.FromResult("");
    }
}
