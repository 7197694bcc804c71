/*
 * Transcribes the audio file at a path, using an API key, base URL and model.
 */
using System.Threading;
using System.Threading.Tasks;

namespace CodexWatchdog.App.VoiceInput
{
    public interface IVoiceInputTranscriber
    {
        Task<VoiceInputTranscriptionResult> TranscribeAsync(string audioPath, string apiKey, string apiBaseUrl, string model, CancellationToken cancellationToken);
    }
}
