/*
 * Splits repair methods into ones that may run automatically and ones that need owner
 * confirmation, and defines the request, result and per-round package records for an automatic
 * treatment loop. Create drops methods whose id is not a valid correlation id and keeps one method
 * per id, ignoring case. It then classes as safe those methods that need no owner confirmation and
 * have safety level A1 or A2.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;

namespace CodexWatchdog.Core;

/// <summary>
/// MaxRounds falls back to TreatmentLoopLimits.MaxAutomaticRounds when omitted.
/// </summary>
public sealed record TreatmentLoopRequest(
    string BaseUrl,
    string BasePackagePath,
    DateOnly Date,
    IReadOnlyList<string> FindingIds,
    IReadOnlyList<RepairMethodDefinition> ApplicableMethods,
    int MaxRounds = TreatmentLoopLimits.MaxAutomaticRounds)
{
    public IReadOnlyList<TreatmentSituationAssessment> Situations { get; init; } = [];
}

public static class TreatmentLoopSafetyPlanner
{
    public static TreatmentLoopSafetyPlan Create(IEnumerable<RepairMethodDefinition> methods)
    {
        ArgumentNullException.ThrowIfNull(methods);

        // Ids that differ only in case collapse to the first occurrence, so a later duplicate's
        // safety settings are ignored.
        var distinct = methods
            .Where(method => CwdTreatmentBoxProtocol.IsValidCorrelationId(method.MethodId))
            .GroupBy(method => method.MethodId, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToArray();

        var safe = distinct
            .Where(method => !method.RequiresOwnerConfirmation)
            .Where(method => method.SafetyLevel is "A1" or "A2")
            .Select(method => method.MethodId)
            .ToArray();

        var safeSet = safe.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Confirmation is the complement of safe within distinct, so each kept id lands in exactly
        // one list, in input order.
        var confirmation = distinct
            .Where(method => !safeSet.Contains(method.MethodId))
            .Select(method => method.MethodId)
            .ToArray();

        return new TreatmentLoopSafetyPlan(safe, confirmation);
    }
}

public sealed record TreatmentLoopResult(
    TreatmentLoopState State,
    string LoopId,
    int Attempts,
    string Reason,
    IReadOnlyList<TreatmentRoundAuditEntry> Rounds);

public sealed record TreatmentRoundPackageRequest(
    string LoopId,
    string RoundId,
    int Attempt,
    string EscalationLevel,
    string BasePackagePath,
    IReadOnlyList<string> FindingIds,
    IReadOnlyList<string> MethodIds,
    string? PreviousRoundId,
    string? PreviousOutcome,
    IReadOnlyList<string> PriorActionIds)
{
    public IReadOnlyList<string> SituationIds { get; init; } = [];
    public IReadOnlyList<string> EvidenceIds { get; init; } = [];
}
