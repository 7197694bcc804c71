/*
 * Starts an executable with a read-only argument list and reports through a bool whether it
 * started.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace CodexWatchdog.App.ViewModels
{
    public interface ICndProcessLauncher
    {
        Task<bool> StartAsync(
            string executablePath,
            IReadOnlyList<string> arguments,
            CancellationToken cancellationToken);
    }
}
