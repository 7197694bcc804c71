/*
 * Builds a diagnostic package from an evidence snapshot and hands it to a handoff coordinator once
 * a network probe allows it. Prepare keeps only confirmed or suspected adjudications inside the
 * factory's age and future-tolerance window. It then requires exactly one of them to have exactly
 * one matching evidence contract, and every evidence id that contract names to appear once among
 * the facts. Next it runs the built-in fault matcher and the package factory. Refusals come back
 * as a preparation with Eligible false and a reason code rather than as exceptions. StartAsync
 * runs the network probe, then Prepare, and only then the handoff, while CheckAsync forwards to
 * the same coordinator.
 */
using CodexWatchdog.Core;

using System.Security.Cryptography;

using System.Text;



namespace CodexWatchdog.App.ViewModels;



public sealed class CwdDiagnosticExperienceService

{

    private readonly CodexDiagnosticHandoffCoordinator _handoff;

    private readonly ICodexNetworkHealthProbe _networkProbe;

    /// <summary>
    /// Sole clock source: a fixed provider pins "now" for the freshness window, the fault matcher
    /// and the package timestamp.
    /// </summary>
    private readonly TimeProvider _timeProvider;



    public CwdDiagnosticExperienceService(

        CodexDiagnosticHandoffCoordinator handoff,

        ICodexNetworkHealthProbe networkProbe,

        TimeProvider? timeProvider = null)

    {

        _handoff = handoff ?? throw new ArgumentNullException(nameof(handoff));

        _networkProbe = networkProbe ?? throw new ArgumentNullException(nameof(networkProbe));

        _timeProvider = timeProvider ?? TimeProvider.System;

    }



    public CwdDiagnosticPackagePreparation Prepare(

        EvidenceSnapshot snapshot,

        string targetId,

        int attempt = 1)

    {

        ArgumentNullException.ThrowIfNull(snapshot);

        // Read once so every freshness comparison, the matcher and the package share one instant.
        var now = _timeProvider.GetUtcNow();

        // A null snapshot has already thrown; the attempt must be 1 to 100 inclusive, so 0 or 101
        // returns target_invalid before any evidence is read.
        if (!CodexDiagnosticPackageFactory.IsSafeId(targetId)

            || attempt is < 1 or > 100)

            return Ineligible("cwd_diagnostic_target_invalid");



        // Null lists count as empty. With now at 12:00, an adjudication stamped slightly after
        // 12:00 passes if within FutureTolerance, and one older than MaxAdjudicationAge is
        // dropped. Newest first decides which adjudication hits an ambiguous contract first.
        var fresh = (snapshot.ProblemAdjudications ?? [])

            .Where(adjudication => adjudication is not null)

            .Where(adjudication => adjudication.State is ProblemAdjudicationState.Confirmed

                or ProblemAdjudicationState.Suspected)

            .Where(adjudication => adjudication.EvaluatedAt <= now + CodexDiagnosticPackageFactory.FutureTolerance)

            .Where(adjudication => now - adjudication.EvaluatedAt <= CodexDiagnosticPackageFactory.MaxAdjudicationAge)

            .OrderByDescending(adjudication => adjudication.EvaluatedAt)

            .ToArray();

        if (fresh.Length == 0)

            return Ineligible("cwd_diagnostic_no_fresh_problem");



        var candidates = new List<(ProblemAdjudicationResult Adjudication,

            ProblemEvidenceContract Contract)>();

        foreach (var adjudication in fresh)

        {

            // Contracts must match both ProblemId and RuleVersion ordinally; zero matches just
            // skips this adjudication, while two or more stop the whole preparation.
            var matchingContracts = (snapshot.ProblemEvidenceContracts ?? [])

                .Where(contract => contract is not null)

                .Where(contract => string.Equals(contract.ProblemId, adjudication.ProblemId, StringComparison.Ordinal)

                    && string.Equals(contract.RuleVersion, adjudication.RuleVersion, StringComparison.Ordinal))

                .ToArray();

            if (matchingContracts.Length == 1)

                candidates.Add((adjudication, matchingContracts[0]));

            else if (matchingContracts.Length > 1)

                return Ineligible("cwd_diagnostic_contract_ambiguous");

        }

        if (candidates.Count == 0)

            return Ineligible("cwd_diagnostic_contract_missing");

        // Two fresh problems that each have their own contract are still refused, since a package
        // covers exactly one problem.
        if (candidates.Count > 1)

            return Ineligible("cwd_diagnostic_problem_ambiguous");



        var selected = candidates[0];

        // Sorted ordinally so the facts can be compared with it position by position below.
        var required = selected.Contract.RequiredEvidenceIds

            .OrderBy(value => value, StringComparer.Ordinal)

            .ToArray();

        var matchingFacts = (snapshot.DiagnosticEvidenceFacts ?? [])

            .Where(fact => fact is not null && required.Contains(fact.EvidenceId, StringComparer.Ordinal))

            .OrderBy(fact => fact.EvidenceId, StringComparer.Ordinal)

            .ToArray();

        // Facts whose ids are not required were already filtered out and do not fail this check.
        // Required [a,b] with facts [a,a] passes the count test, but only one id is distinct, so
        // it is incomplete. Required [a,b] with facts [a,c] keeps only [a] and fails on count.
        if (matchingFacts.Length != required.Length

            || matchingFacts.Select(fact => fact.EvidenceId).Distinct(StringComparer.Ordinal).Count()

                != matchingFacts.Length

            || !matchingFacts.Select(fact => fact.EvidenceId).SequenceEqual(required, StringComparer.Ordinal))

            return Ineligible("cwd_diagnostic_evidence_incomplete");



        // An ArgumentException from the matcher, the factory or Validate, including
        // ArgumentNullException, becomes evidence_invalid instead of escaping.
        try

        {

            var builtinMatch = BuiltinFaultLibraryMatcher.Match(matchingFacts, now);

            if (!builtinMatch.Valid)

                return Ineligible(builtinMatch.Reason);



            // The factory's record is copied with FaultCaseReferences replaced, ordered by CaseId
            // so identical matches always yield the same order.
            var package = CodexDiagnosticPackageFactory.Create(

                PackageId(targetId, selected.Adjudication),

                targetId,

                attempt,

                now,

                selected.Contract,

                selected.Adjudication,

                matchingFacts,

                CodexDiagnosticCatalog.VerificationQuestions.Keys,

                AdvisoryIds(selected.Adjudication.ProblemId)) with

            {

                FaultCaseReferences = builtinMatch.Matches

                    .Select(match => match.ToReference())

                    .OrderBy(reference => reference.CaseId, StringComparer.Ordinal)

                    .ToArray(),

            };

            // Runs after the copy so the fault references are part of what is validated.
            CodexDiagnosticPackageFactory.Validate(package);

            return new CwdDiagnosticPackagePreparation(

                true,

                "cwd_diagnostic_package_ready",

                package);

        }

        catch (ArgumentException)

        {

            return Ineligible("cwd_diagnostic_evidence_invalid");

        }

    }



    public async Task<CwdDiagnosticExperienceStartResult> StartAsync(

        EvidenceSnapshot snapshot,

        string targetId,

        int attempt,

        bool userConfirmed,

        CancellationToken cancellationToken)

    {

        // Checked before Prepare, so a blocking network reason is reported even when the snapshot
        // would also be ineligible.
        var networkAssessment = await _networkProbe.CheckAsync(cancellationToken)

            .ConfigureAwait(false);

        if (networkAssessment.BlocksDiagnosticHandoff)

            return new CwdDiagnosticExperienceStartResult(

                false,

                networkAssessment.Reason,

                null,

                null,

                networkAssessment);

        var preparation = Prepare(snapshot, targetId, attempt);

        if (!preparation.Eligible || preparation.Package is null)

            return new CwdDiagnosticExperienceStartResult(

                false,

                preparation.Reason,

                null,

                null,

                networkAssessment);

        // Eligible is true from here on because a package was handed off; the handoff's own
        // outcome is carried in result and its reason.
        var result = await _handoff.StartAsync(preparation.Package, userConfirmed, cancellationToken);

        return new CwdDiagnosticExperienceStartResult(

            true,

            result.Reason,

            preparation.Package,

            result,

            networkAssessment);

    }



    /// <summary>
    /// Pure pass-through, taking a session returned by an earlier handoff start.
    /// </summary>
    public Task<CodexDiagnosticCheckResult> CheckAsync(

        CodexDiagnosticHandoffSession session,

        CancellationToken cancellationToken) => _handoff.CheckAsync(session, cancellationToken);



    private static CwdDiagnosticPackagePreparation Ineligible(string reason)

        => new(false, reason, null);



    private static string PackageId(string targetId, ProblemAdjudicationResult adjudication)

    {

        // The package id is a content fingerprint rather than a high-entropy

        // secret, so SHA-256 is sufficient and keeps the contract portable.

        var material = string.Join(

            "|",

            targetId,

            adjudication.ProblemId,

            adjudication.RuleVersion,

            adjudication.EvaluatedAt.ToUniversalTime().ToString("O"));

        // SHA-256 gives 32 bytes, which become 64 hex characters lowercased. Converting to UTC
        // first makes the same instant hash alike whatever its offset.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(material))).ToLowerInvariant();

        // Keeps 24 hex characters. Because the attempt number is not in the material, retries for
        // the same target and adjudication produce the same id.
        return "cwd-diagnostic-" + hash[..24];

    }



    private static IReadOnlyList<string> AdvisoryIds(string problemId)

    {

        // The first substring match wins, so an id containing both "session_pressure" and
        // "channel" gets only the session advisory; no match yields an empty list.
        if (problemId.Contains("resource_pressure", StringComparison.Ordinal))

            return ["advisory.resource_pressure.verify_contention"];

        if (problemId.Contains("session_pressure", StringComparison.Ordinal))

            return ["advisory.session_pressure.lightweight_handoff"];

        if (problemId.Contains("window_hang", StringComparison.Ordinal))

            return ["advisory.window_hang.official_diagnostics"];

        if (problemId.Contains("conversation_progress", StringComparison.Ordinal))

            return ["advisory.conversation_progress.stop_continue"];

        if (problemId.Contains("channel", StringComparison.Ordinal))

            return ["advisory.channel.verify_supported_route"];

        return [];

    }

}



/// <summary>
/// Eligible is false with a stable reason code whenever no package could be built.
/// </summary>
public sealed record CwdDiagnosticPackagePreparation(

    bool Eligible,

    string Reason,

    CodexDiagnosticPackage? Package);



/// <summary>
/// Package and Handoff are null when the network probe or the preparation stopped the start.
/// </summary>
public sealed record CwdDiagnosticExperienceStartResult(

    bool Eligible,

    string Reason,

    CodexDiagnosticPackage? Package,

    CodexDiagnosticStartResult? Handoff,

    CodexNetworkHealthAssessment? Network);
