/*
 * Starts recording into a directory and later stops it; both calls return a string. IsRecording
 * reports whether a recording is in progress.
 */
using System.Threading;
using System.Threading.Tasks;

namespace CodexWatchdog.App.VoiceInput
{
    public interface IVoiceInputRecorder
    {
        bool IsRecording { get; }
        Task<string> StartAsync(string directory, CancellationToken cancellationToken);
        Task<string> StopAsync(CancellationToken cancellationToken);
    }
}
