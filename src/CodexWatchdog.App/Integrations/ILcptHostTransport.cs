/*
 * Abstracts a single host call: an operation name goes in, an LcptHostReply comes out, and the
 * call can be cancelled.
 */
using System.Threading;
using System.Threading.Tasks;
using CodexWatchdog.Core;

namespace CodexWatchdog.App.Integrations
{
    public interface ILcptHostTransport
    {
        Task<LcptHostReply> InvokeAsync(
            string operation,
            CancellationToken ct);
    }
}
