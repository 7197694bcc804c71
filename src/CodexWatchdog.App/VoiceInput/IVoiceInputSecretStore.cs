/*
 * Saves and reads a secret by credential name. The read returns a nullable string, so callers must
 * handle null.
 */
using System.Threading;
using System.Threading.Tasks;

namespace CodexWatchdog.App.VoiceInput
{
    public interface IVoiceInputSecretStore
    {
        Task SaveAsync(string credentialName, string secret, CancellationToken cancellationToken);
        Task<string?> ReadAsync(string credentialName, CancellationToken cancellationToken);
    }
}
