/*
 * Declares assistant calls in two groups. Owner calls are keyed by account and instance: options,
 * a paged inbox, one inbox item, a task view, and stepping a task through LcptOwnerTaskStage. Work
 * calls are keyed by work and target: options, metadata, stepping through LcptWorkStage, a private
 * read, and a text edit. The step, private and edit calls also carry a snapshot string.
 */
using System.Threading;
using System.Threading.Tasks;

namespace CodexWatchdog.App.Integrations
{
    public interface ILcptAssistantClient
    {
        long SessionEpoch { get; }

        Task<LcptOwnerOptions> ReadOwnerOptionsAsync(CancellationToken ct);

        Task<LcptOwnerInboxPage> ListInboxAsync(
            string account,
            string instance,
            int offset,
            int limit,
            CancellationToken ct);

        Task<LcptOwnerInboxOriginal> ReadInboxAsync(
            string account,
            string instance,
            string inboxEvent,
            CancellationToken ct);

        Task<LcptOwnerTaskView> ReadOwnerTasksAsync(
            string account,
            string instance,
            CancellationToken ct);

        /// <summary>
        /// Returns the same LcptOwnerTaskView type as ReadOwnerTasksAsync, so a step result can
        /// replace a previously read view directly.
        /// </summary>
        Task<LcptOwnerTaskView> StepOwnerTaskAsync(
            string account,
            string instance,
            LcptOwnerTaskStage stage,
            string snapshot,
            CancellationToken ct);

        Task<LcptWorkOptions> ReadWorkOptionsAsync(CancellationToken ct);

        Task<LcptWorkMetadata> ReadWorkAsync(
            string work,
            string target,
            CancellationToken ct);

        Task<LcptWorkMetadata> StepWorkAsync(
            string work,
            string target,
            LcptWorkStage stage,
            string snapshot,
            CancellationToken ct);

        Task<LcptAssistantPrivate> ReadPrivateAsync(
            string work,
            string target,
            string snapshot,
            CancellationToken ct);

        Task<LcptWorkMetadata> EditAsync(
            string work,
            string target,
            string snapshot,
            string text,
            CancellationToken ct);
    }

    /// <summary>
    /// Members take the values 0 (Ingest) through 4 (Generate) in declared order. Inserting or
    /// reordering a member changes the number of every later member.
    /// </summary>
    public enum LcptOwnerTaskStage
    {
        Ingest,
        Settle,
        Context,
        Request,
        Generate,
    }

    /// <summary>
    /// Fifteen members, 0 (Ingest) through 14 (Private). The first five share names and values with
    /// LcptOwnerTaskStage, so an integer cast between the two enums keeps those names. Values 5 to
    /// 14 (Verify onward) have no owner-stage counterpart.
    /// </summary>
    public enum LcptWorkStage
    {
        Ingest,
        Settle,
        Context,
        Request,
        Generate,
        Verify,
        Draft,
        Approve,
        Reject,
        Edit,
        Authorize,
        Send,
        Reconcile,
        Status,
        Private,
    }
}
