/*
 * Performs one cancellable check and yields the CodexQuietPrecheckResult that
 * ICodexActiveConversationStopper.StopAsync requires.
 */
using System.Threading;
using System.Threading.Tasks;

namespace CodexWatchdog.App.ViewModels
{
    public interface ICodexQuietPrecheck
    {
        Task<CodexQuietPrecheckResult> CheckAsync(CancellationToken cancellationToken);
    }
}
