/*
 * Pairs a matched built-in fault case with its library version, authority and matched signal ids,
 * and collects such matches in a result with a validity flag and optional reason.
 */
using System.Collections.Generic;
using System.Collections.Immutable;

namespace CodexWatchdog.Core;

public sealed record BuiltinFaultCaseMatch(
    BuiltinFaultCase Case,
    string LibraryVersion,
    string Authority,
    IReadOnlyList<string> MatchedSignalIds)
{
    /// <summary>
    /// Takes the case id, revision and source hash from Case, and the library version, authority
    /// and signal ids from this match.
    /// </summary>
    public CodexFaultCaseReference ToReference()
    {
        return new CodexFaultCaseReference(
            Case.CaseId,
            Case.Revision,
            LibraryVersion,
            Case.SourceSha256,
            Authority,
            MatchedSignalIds);
    }
}

public sealed record BuiltinFaultMatchResult(
    bool Valid,
    string? Reason,
    IReadOnlyList<BuiltinFaultCaseMatch> Matches);
