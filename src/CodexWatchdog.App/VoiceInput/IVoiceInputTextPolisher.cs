/*
 * Polishes a transcript through an API, given a key, base URL and model, and returns a
 * VoiceInputPolishResult.
 */
using System.Threading;
using System.Threading.Tasks;

namespace CodexWatchdog.App.VoiceInput
{
    public interface IVoiceInputTextPolisher
    {
        Task<VoiceInputPolishResult> PolishAsync(string transcript, string apiKey, string apiBaseUrl, string model, CancellationToken cancellationToken);
    }
}
