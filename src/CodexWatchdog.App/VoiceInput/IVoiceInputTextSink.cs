/*
 * Accepts a piece of text to insert, asynchronously and with cancellation.
 */
using System.Threading;
using System.Threading.Tasks;

namespace CodexWatchdog.App.VoiceInput
{
    public interface IVoiceInputTextSink
    {
        Task InsertTextAsync(string text, CancellationToken cancellationToken);
    }
}
