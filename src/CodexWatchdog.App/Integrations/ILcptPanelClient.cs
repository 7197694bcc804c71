/*
 * Declares two disposable panel abstractions. The first is a typed client with reads and writes
 * for overview, capture interval, recovery and the Vallelia connection. The second is a
 * lower-level RPC that sends an operation name with an object payload and returns an
 * LcptPanelFrame. Both expose SessionEpoch and pair an async QuiesceAsync with a synchronous
 * ResumeAccepting.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace CodexWatchdog.App.Integrations
{
    public interface ILcptPanelClient : System.IAsyncDisposable
    {
        long SessionEpoch { get; }
        Task<LcptPanelOverview> ReadOverviewAsync(CancellationToken ct);
        Task<LcptCaptureView> ReadCaptureAsync(CancellationToken ct);
        /// <summary>
        /// Takes the interval in whole seconds together with an expectedRevision, and returns an
        /// LcptCaptureUpdate rather than a fresh LcptCaptureView.
        /// </summary>
        Task<LcptCaptureUpdate> SaveIntervalAsync(
            int seconds,
            long expectedRevision,
            CancellationToken ct);
        Task<LcptRecoveryView> ReadRecoveryAsync(
            string account,
            CancellationToken ct);
        Task<LcptRecoveryView> RetryReadAsync(
            string account,
            long scopeRevision,
            CancellationToken ct);
        Task<LcptValleliaView> ReadValleliaAsync(
            CancellationToken ct);

        Task<IReadOnlyList<string>> ReadModelsAsync(
            string key,
            CancellationToken ct);

        /// <summary>
        /// Connecting takes two revisions, its own and the accounts revision, alongside the key and
        /// model. ReadModelsAsync takes the same key string, so models can be listed before
        /// choosing one.
        /// </summary>
        Task<LcptValleliaView> ConnectValleliaAsync(
            string key,
            string model,
            long revision,
            long accountsRevision,
            CancellationToken ct);

        Task<LcptValleliaView> CheckValleliaAsync(
            CancellationToken ct);

        Task QuiesceAsync(
            CancellationToken ct);

        void ResumeAccepting();
    }

    public interface ILcptPanelRpc : System.IAsyncDisposable
    {
        long SessionEpoch { get; }
        Task<LcptPanelFrame> RequestAsync(
            string operation,
            object payload,
            CancellationToken ct);
        Task QuiesceAsync(
            CancellationToken ct);
        void ResumeAccepting();
    }

}
