/*
 * Matches diagnostic evidence facts against the built-in fault catalog and returns candidate
 * cases, not diagnoses. Input is validated first: a null sequence, a null fact, a malformed
 * relevant signal or one signal with two different values makes the whole result invalid, with an
 * empty match list. The remaining signals are reduced to the newest fact per field id. Each
 * eligible catalog case is then tested by a local evaluator that checks each rule's value and age
 * against that map.
 */
namespace CodexWatchdog.Core;

public static class BuiltinFaultLibraryMatcher
{
    /// <summary>
    /// Facts stamped slightly after now are accepted: with now at T, a fact at T+4s passes, while
    /// one at T+6s makes the evidence invalid.
    /// </summary>
    private static readonly TimeSpan FutureTolerance = TimeSpan.FromSeconds(5);

    public static BuiltinFaultMatchResult Match(IEnumerable<CodexDiagnosticEvidenceFact> evidence, DateTimeOffset now)
    {
        if (evidence is null)
        {
            return Invalid("builtin_fault_evidence_invalid");
        }

        CodexDiagnosticEvidenceFact[] facts = evidence.ToArray();
        if (facts.Any(item => item is null))
        {
            return Invalid("builtin_fault_evidence_invalid");
        }

        // Only ids named by match-eligible cases count, so facts from other sources or with
        // unknown field ids are dropped without being validated.
        HashSet<string> knownSignalIds = BuiltinFaultLibraryCatalog.Current.Cases
            .Where(item => item.MatchEligible)
            .SelectMany(item => item.RequiredSignals.Concat(item.CorroboratingSignals).Concat(item.ExclusionSignals))
            .Select(rule => rule.SignalId)
            .ToHashSet(StringComparer.Ordinal);
        CodexDiagnosticEvidenceFact[] relevant = facts
            .Where(item => string.Equals(item.SourceId, "cwd.builtin-fault-signal", StringComparison.Ordinal))
            .Where(item => knownSignalIds.Contains(item.FieldId))
            .ToArray();

        if (relevant.Any(item =>
            !CodexDiagnosticPackageFactory.IsSafeId(item.EvidenceId)
            || item.Value is not ("present" or "absent")
            || item.ObservedAt == default
            || item.ObservedAt > now + FutureTolerance
            || item.Tier == ProblemEvidenceTier.Unavailable
            || !string.Equals(item.PrivacyBoundary, "metadata_only", StringComparison.Ordinal)))
        {
            return Invalid("builtin_fault_evidence_invalid");
        }

        // A field reported both present and absent is a conflict even when the facts were observed
        // at different times.
        IGrouping<string, CodexDiagnosticEvidenceFact>[] conflicts = relevant
            .GroupBy(item => item.FieldId, StringComparer.Ordinal)
            .Where(group => group.Select(item => item.Value).Distinct(StringComparer.Ordinal).Count() > 1)
            .ToArray();
        if (conflicts.Length > 0)
        {
            return Invalid("builtin_fault_signal_conflict");
        }

        // Conflicts were already rejected, so every fact in a group has the same value, and taking
        // the newest one only affects the age check.
        Dictionary<string, CodexDiagnosticEvidenceFact> signals = relevant
            .GroupBy(item => item.FieldId, StringComparer.Ordinal)
            .ToDictionary(
                group => group.Key,
                group => group.OrderByDescending(item => item.ObservedAt).First(),
                StringComparer.Ordinal);

        List<BuiltinFaultCaseMatch> matches = new();
        foreach (BuiltinFaultCase faultCase in BuiltinFaultLibraryCatalog.Current.Cases)
        {
            // A missing signal fails a required rule but never triggers an exclusion, because the
            // evaluator returns false when it finds nothing.
            if (!faultCase.MatchEligible
                || !faultCase.RequiredSignals.All(Evaluate)
                || faultCase.ExclusionSignals.Any(Evaluate))
            {
                continue;
            }
            BuiltinFaultSignalRule[] matchedCorroborating = faultCase.CorroboratingSignals.Where(Evaluate).ToArray();
            // For example, with three corroborating rules, a minimum of 2 and only one holding,
            // the case is skipped.
            if (matchedCorroborating.Length < faultCase.MinimumCorroboratingSignals)
            {
                continue;
            }
            // Exclusion rules are left out of the list, and ordinal sorting makes the ids
            // independent of catalog order.
            string[] matchedSignalIds = faultCase.RequiredSignals
                .Concat(matchedCorroborating)
                .Select(rule => rule.SignalId)
                .Distinct(StringComparer.Ordinal)
                .Order(StringComparer.Ordinal)
                .ToArray();
            matches.Add(new BuiltinFaultCaseMatch(
                faultCase,
                "0.3.3.3",
                "candidate_not_diagnosis",
                Array.AsReadOnly(matchedSignalIds)));

            bool Evaluate(BuiltinFaultSignalRule rule)
            {
                if (!signals.TryGetValue(rule.SignalId, out CodexDiagnosticEvidenceFact? signal)
                    || !string.Equals(signal.Value, rule.ExpectedValue, StringComparison.Ordinal))
                {
                    return false;
                }
                // The age limit is set per case: with MaxSignalAgeSeconds 300, a fact 200s old
                // passes and one 400s old fails, while a slightly future fact has a negative age
                // and passes.
                return now - signal.ObservedAt <= TimeSpan.FromSeconds(faultCase.MaxSignalAgeSeconds);
            }
        }

        // A valid result with zero matches still reports success, so only Invalid yields false.
        return new BuiltinFaultMatchResult(
            true,
            matches.Count == 0 ? "builtin_fault_no_match" : "builtin_fault_candidates_found",
            Array.AsReadOnly(matches.ToArray()));
    }

    private static BuiltinFaultMatchResult Invalid(string reason)
        => new(false, reason, Array.Empty<BuiltinFaultCaseMatch>());
}
