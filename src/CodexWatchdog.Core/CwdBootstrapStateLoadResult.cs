/*
 * Outcome of loading bootstrap state: a validity flag, a reason and the journal.
 */
namespace CodexWatchdog.Core;

public sealed record CwdBootstrapStateLoadResult(
    bool Valid,
    string Reason,
    CwdBootstrapJournal Journal);
