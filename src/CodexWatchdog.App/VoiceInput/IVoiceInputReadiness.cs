/*
 * Checks voice input readiness for a config and API key, and returns a VoiceInputRunResult.
 */
using CodexWatchdog.Core;
using System.Threading;
using System.Threading.Tasks;

namespace CodexWatchdog.App.VoiceInput
{
    public interface IVoiceInputReadiness
    {
        Task<VoiceInputRunResult> CheckAsync(VoiceInputConfig config, string apiKey, CancellationToken cancellationToken);
    }
}
