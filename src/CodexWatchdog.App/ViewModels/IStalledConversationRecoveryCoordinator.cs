/*
 * Monitors the conversation described by a ConversationRecoveryContext and returns one recovery
 * result when the call completes.
 */
using CodexWatchdog.Core;
using System.Threading;
using System.Threading.Tasks;

namespace CodexWatchdog.App.ViewModels
{
    public interface IStalledConversationRecoveryCoordinator
    {
        Task<StalledConversationRecoveryResult> MonitorAndRecoverAsync(
            ConversationRecoveryContext context,
            CancellationToken cancellationToken);
    }
}
