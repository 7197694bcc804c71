/*
 * Stops active conversations based on a CodexQuietPrecheckResult, so a precheck result must be
 * obtained before StopAsync can be called.
 */
using System.Threading;
using System.Threading.Tasks;

namespace CodexWatchdog.App.ViewModels
{
    public interface ICodexActiveConversationStopper
    {
        Task<CodexActiveConversationStopResult> StopAsync(
            CodexQuietPrecheckResult precheck,
            CancellationToken cancellationToken);
    }
}
