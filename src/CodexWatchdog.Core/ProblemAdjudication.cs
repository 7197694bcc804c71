/*
 * Decides whether a monitored problem is confirmed, suspected, pending, observed, not detected or
 * unknown, from a contract and a set of evidence references. Evaluate first runs Validate, and any
 * failure there becomes an Unknown result carrying Validate's reason code. After that, ordered
 * rules apply: exclusions and contradictions win over conditions, then the baseline, then
 * persistence, then the evidence tier. Every outcome passes through Result, which copies the
 * contract identity, the sorted distinct evidence ids and the evaluation time.
 */
namespace CodexWatchdog.Core;

public static class ProblemAdjudicationPolicy
{
    private const int MaximumIdentifierLength = 128;

    public static ProblemAdjudicationResult Evaluate(ProblemAdjudicationRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Validate returns the first failing reason code, or null when all checks pass, so the
        // order of its checks decides which code is reported.
        var invalid = Validate(request);
        if (invalid is not null)
        {
            return Result(request, ProblemAdjudicationState.Unknown, invalid);
        }

        // Exclusion is checked before contradiction, so a request holding both reports
        // condition_excluded.
        if (request.Evidence.Any(item => item.Role == ProblemEvidenceRole.Exclusion))
        {
            return Result(request, ProblemAdjudicationState.NotDetected, "condition_excluded");
        }

        if (request.Evidence.Any(item => item.Role == ProblemEvidenceRole.Contradiction))
        {
            return Result(request, ProblemAdjudicationState.NotDetected, "condition_contradicted");
        }

        var conditions = request.Evidence
            .Where(item => item.Role == ProblemEvidenceRole.Condition)
            .ToArray();
        if (conditions.Length == 0)
        {
            return Result(request, ProblemAdjudicationState.NotDetected, "condition_not_observed");
        }

        // This comes before the persistence check, so an unready baseline yields Observed even
        // when the persistence window has already elapsed.
        if (request.Contract.BaselineRequired && !request.BaselineReady)
        {
            return Result(request, ProblemAdjudicationState.Observed, "baseline_insufficient");
        }

        if (!PersistenceElapsed(request))
        {
            return Result(request, ProblemAdjudicationState.Pending, "persistence_pending");
        }

        // One OfficialDirect condition confirms on its own, with no impact evidence needed.
        if (conditions.Any(item => item.Tier == ProblemEvidenceTier.OfficialDirect))
        {
            return Result(request, ProblemAdjudicationState.Confirmed, "official_failure_confirmed");
        }

        if (conditions.Any(item => item.Tier == ProblemEvidenceTier.ExactSystemImpact))
        {
            // The impact tier is compared by enum order, so any tier declared at or after
            // ExactSystemImpact counts.
            var hasImpact = request.Evidence.Any(
                item => item.Role == ProblemEvidenceRole.Impact &&
                    item.Tier >= ProblemEvidenceTier.ExactSystemImpact);
            return hasImpact
                ? Result(request, ProblemAdjudicationState.Confirmed, "exact_impact_confirmed")
                : Result(request, ProblemAdjudicationState.Suspected, "system_impact_missing");
        }

        // Conditions of any other tier can reach Suspected at most.
        return Result(request, ProblemAdjudicationState.Suspected, "statistical_only");
    }

    private static string? Validate(ProblemAdjudicationRequest request)
    {
        var contract = request.Contract;
        // Required ids are compared ordinally, so ["a","a"] has one distinct id against a count of
        // two and is rejected.
        if (
            contract is null ||
            !IsValidIdentifier(contract.ProblemId) ||
            !IsValidIdentifier(contract.RuleVersion) ||
            contract.RequiredEvidenceIds is null ||
            contract.RequiredEvidenceIds.Count == 0 ||
            contract.RequiredEvidenceIds.Any(id => !IsValidIdentifier(id)) ||
            contract.RequiredEvidenceIds.Distinct(StringComparer.Ordinal).Count() !=
                contract.RequiredEvidenceIds.Count ||
            contract.MaximumEvidenceAge < TimeSpan.Zero ||
            contract.PersistenceWindow < TimeSpan.Zero ||
            request.EvaluatedAt == default
        )
        {
            return "contract_invalid";
        }

        if (request.Evidence is null)
        {
            return "evidence_missing";
        }

        if (request.Evidence.Any(
                item => item is null ||
                    !IsValidIdentifier(item.EvidenceId) ||
                    !IsValidIdentifier(item.SourceId) ||
                    !string.Equals(item.PrivacyBoundary, "metadata_only", StringComparison.Ordinal)))
        {
            return "evidence_invalid";
        }

        // An EvidenceId may repeat only when every listed field matches. Two "cpu" entries with
        // different SourceIds give evidence_conflict, while exact copies pass.
        var groups = request.Evidence
            .GroupBy(item => item.EvidenceId, StringComparer.Ordinal)
            .ToArray();
        if (groups.Any(
                group => group
                    .Select(item => (
                        item.SourceId,
                        item.Tier,
                        item.Role,
                        item.ObservedAt,
                        item.PrivacyBoundary))
                    .Distinct()
                    .Count() > 1))
        {
            return "evidence_conflict";
        }

        var evidenceIds = groups
            .Select(group => group.Key)
            .ToHashSet(StringComparer.Ordinal);
        if (contract.RequiredEvidenceIds.Any(id => !evidenceIds.Contains(id)))
        {
            return "evidence_missing";
        }

        // Unavailable evidence anywhere in the request makes the whole request Unknown, even if
        // other evidence would confirm.
        if (request.Evidence.Any(
                item => item.Tier == ProblemEvidenceTier.Unavailable || item.ObservedAt is null))
        {
            return "evidence_unavailable";
        }

        // ObservedAt cannot be null here, because the previous check returns on null. A null
        // FirstConditionObservedAt compares as false and passes.
        if (request.Evidence.Any(item => item.ObservedAt > request.EvaluatedAt) ||
            request.FirstConditionObservedAt > request.EvaluatedAt)
        {
            return "evidence_future_dated";
        }

        // Age must be strictly greater than the maximum to count as stale. With a 5-minute
        // maximum, evidence exactly 5 minutes old is accepted.
        if (request.Evidence.Any(
                item => request.EvaluatedAt - item.ObservedAt!.Value >
                    contract.MaximumEvidenceAge))
        {
            return "evidence_stale";
        }

        // An anchor is demanded only when it would be used. Without a condition, or with an
        // exclusion or contradiction present, Evaluate returns NotDetected before persistence is
        // checked.
        if (contract.PersistenceWindow > TimeSpan.Zero &&
            request.FirstConditionObservedAt is null &&
            request.Evidence.Any(item => item.Role == ProblemEvidenceRole.Condition) &&
            !request.Evidence.Any(
                item => item.Role is ProblemEvidenceRole.Exclusion or ProblemEvidenceRole.Contradiction))
        {
            return "persistence_anchor_missing";
        }

        return null;
    }

    private static bool PersistenceElapsed(ProblemAdjudicationRequest request)
    {
        // With a 10-minute window, first observed at 12:00 and evaluated at 12:10, the difference
        // equals the window and counts as elapsed. A zero window needs no anchor.
        return request.Contract.PersistenceWindow == TimeSpan.Zero ||
            request.FirstConditionObservedAt is { } firstObserved &&
            request.EvaluatedAt - firstObserved >= request.Contract.PersistenceWindow;
    }

    private static ProblemAdjudicationResult Result(
        ProblemAdjudicationRequest request,
        ProblemAdjudicationState state,
        string reasonCode)
    {
        // The null-tolerant reads cover the Unknown path, where Validate may have failed because
        // the contract or evidence is null. Null items are skipped and ids are de-duplicated and
        // sorted ordinally.
        return new ProblemAdjudicationResult(
            request.Contract?.ProblemId ?? string.Empty,
            request.Contract?.RuleVersion ?? string.Empty,
            state,
            reasonCode,
            (request.Evidence ?? Array.Empty<ProblemEvidenceReference>())
                .Where(item => item is not null)
                .Select(item => item.EvidenceId)
                .Distinct(StringComparer.Ordinal)
                .OrderBy(id => id, StringComparer.Ordinal)
                .ToArray(),
            request.EvaluatedAt);
    }

    private static bool IsValidIdentifier(string? value)
    {
        // Accepts only non-blank strings of at most 128 ASCII letters, digits, '.', '_' or '-'.
        return !string.IsNullOrWhiteSpace(value) &&
            value.Length <= MaximumIdentifierLength &&
            value.All(
                character => character is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or
                    >= '0' and <= '9' or '.' or '_' or '-');
    }
}
