/*
 * Outcome of a bootstrap run: final state, reason, journal and elevated component IDs.
 */
namespace CodexWatchdog.Core;

public sealed record CwdBootstrapRunResult(
    CwdBootstrapRunState State,
    string Reason,
    CwdBootstrapJournal Journal,
    IReadOnlyList<string> ElevatedComponentIds);
